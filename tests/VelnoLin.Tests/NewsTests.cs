/*
 * Reading of the game site's news page through NewsService.FetchAsync.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using VelnoLin.News;
using Xunit;

namespace VelnoLin.Tests
{
    public sealed class NewsTests
    {
        /// <summary>
        /// Every request gets the same status and page, whatever its URL, so these tests do not
        /// depend on the value of LauncherConfig.NewsPageUrl.
        /// </summary>
        private static Task<NewsFeed> Fetch(HttpStatusCode status, string page)
        {
            var http = FakeHandler.Client(request => new HttpResponseMessage(status) { Content = new StringContent(page) });
            return new NewsService(http).FetchAsync(CancellationToken.None);
        }

        [Fact]
        public async Task ArticlesAndTickersAreReadInPageOrder()
        {
            // The ticker comes first on the page but goes only into Tickers. The two plain
            // articles keep their page order in Articles.
            var feed = await Fetch(HttpStatusCode.OK,
                "<html><body><article class=\"ticker\"><h3>Servidor online</h3><time>24/12</time></article>" +
                "<article><h2>Nova <b>arena</b></h2><time datetime=\"2026-12-20\">20/12/2026</time>" +
                "<p>Mapas &amp; missões\n   novas.</p><p>Boa <i>sorte</i>!</p></article>" +
                "<article><h1>Manutenção</h1><p>Amanhã.</p></article></body></html>");

            // Text turns inner tags into spaces, so "Boa <i>sorte</i>!" becomes "Boa sorte !". It
            // also decodes &amp; and collapses the newline and the spaces inside a paragraph into
            // one space. Paragraphs are joined with \n. The second article has no time element, so
            // its Date is null rather than empty.
            Assert.Collection(feed.Articles,
                a => { Assert.Equal("Nova arena", a.Title); Assert.Equal("20/12/2026", a.Date); Assert.Equal("Mapas & missões novas.\nBoa sorte !", a.Body); },
                a => { Assert.Equal("Manutenção", a.Title); Assert.Null(a.Date); Assert.Equal("Amanhã.", a.Body); });
            var ticker = Assert.Single(feed.Tickers);
            Assert.Equal("Servidor online", ticker.Title);
            Assert.Equal("24/12", ticker.Date);
        }

        [Fact]
        public async Task PageWithoutArticlesGivesEmptyFeed()
        {
            // A p element outside every article is never looked at, so both lists stay empty.
            var feed = await Fetch(HttpStatusCode.OK, "<html><body><p>Nada</p></body></html>");
            Assert.Empty(feed.Articles);
            Assert.Empty(feed.Tickers);
        }

        [Fact]
        public async Task ErrorStatusThrows()
        {
            // The 500 status is caught by EnsureSuccessStatusCode before the body is read, so the
            // body is never parsed.
            await Assert.ThrowsAsync<HttpRequestException>(() => Fetch(HttpStatusCode.InternalServerError, "oops"));
        }
    }
}
