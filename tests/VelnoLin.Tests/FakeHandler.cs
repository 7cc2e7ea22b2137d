/*
 * In-memory HttpMessageHandler for the network classes: each request is answered by a function
 * of the test, so no test needs a server.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace VelnoLin.Tests
{
    internal sealed class FakeHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, HttpResponseMessage> answer;

        public FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer)
        {
            this.answer = answer;
        }

        public static HttpClient Client(Func<HttpRequestMessage, HttpResponseMessage> answer)
        {
            return new HttpClient(new FakeHandler(answer));
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return Task.FromResult(answer(request));
        }
    }
}
