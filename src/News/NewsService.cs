/*
 * Fetches the game site's news page and reads its <article> elements into the news panel's
 * articles and the scrolling ticker's lines.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VelnoLin.News
{
    internal sealed class NewsItem
    {
        public string Title { get; set; }
        public string Date { get; set; }
        public string Body { get; set; }
    }

    internal sealed class NewsFeed
    {
        public List<NewsItem> Articles { get; } = new List<NewsItem>();
        public List<NewsItem> Tickers { get; } = new List<NewsItem>();
    }

    internal sealed class NewsService
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly Regex Article = new Regex(@"<article\b([^>]*)>(.*?)</article>", Options);
        private static readonly Regex TickerClass = new Regex(@"\bclass\s*=\s*[""'][^""']*\bticker\b", Options);
        private static readonly Regex Heading = new Regex(@"<h([1-3])\b[^>]*>(.*?)</h\1>", Options);
        private static readonly Regex Time = new Regex(@"<time\b[^>]*>(.*?)</time>", Options);
        private static readonly Regex Paragraph = new Regex(@"<p\b[^>]*>(.*?)</p>", Options);
        private static readonly Regex Tag = new Regex(@"<[^>]*>", Options);
        private static readonly Regex Whitespace = new Regex(@"\s+");

        private readonly HttpClient http;

        public NewsService(HttpClient http)
        {
            this.http = http;
        }

        /// <summary>
        /// Reads each &lt;article&gt; of the news page in page order: the first h1–h3 is its title,
        /// the first &lt;time&gt; its optional date and its &lt;p&gt; elements the body, one paragraph
        /// a line. Articles of class "ticker" become ticker lines instead. A non-success status
        /// throws HttpRequestException.
        /// </summary>
        public async Task<NewsFeed> FetchAsync(CancellationToken token)
        {
            using (var response = await http.GetAsync(LauncherConfig.NewsPageUrl, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var html = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var feed = new NewsFeed();
                foreach (Match article in Article.Matches(html))
                {
                    var content = article.Groups[2].Value;
                    var heading = Heading.Match(content);
                    var time = Time.Match(content);
                    var paragraphs = new List<string>();
                    foreach (Match p in Paragraph.Matches(content))
                        paragraphs.Add(Text(p.Groups[1].Value));
                    var item = new NewsItem
                    {
                        Title = heading.Success ? Text(heading.Groups[2].Value) : string.Empty,
                        Date = time.Success ? Text(time.Groups[1].Value) : null,
                        Body = string.Join("\n", paragraphs)
                    };
                    (TickerClass.IsMatch(article.Groups[1].Value) ? feed.Tickers : feed.Articles).Add(item);
                }
                return feed;
            }
        }

        /// <summary>Strips the tags, decodes the entities and collapses the whitespace.</summary>
        private static string Text(string html)
        {
            return Whitespace.Replace(WebUtility.HtmlDecode(Tag.Replace(html, " ")), " ").Trim();
        }
    }
}
