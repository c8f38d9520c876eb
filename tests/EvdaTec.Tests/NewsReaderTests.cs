/*
 * Tests NewsReader.LoadNews against a loopback HTTP listener that answers one request by hand, and
 * against the same port with nothing listening.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using EvdaTec.VisualStudio;
using Xunit;

namespace EvdaTec.Tests
{
    public class NewsReaderTests
    {
        private readonly string _server;

        public NewsReaderTests()
        {
            EvdaTecSettings.FilePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "settings.xml");
            // Binding port 0 lets the OS choose a free port. It is released at once so an
            // HttpListener can take it, and the NewsServer setting is pointed at it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            _server = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            EvdaTecSettings.NewsServer = _server;
        }

        [Fact]
        public async Task LoadNewsReadsTheItemsServed()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(_server + "/");
            listener.Start();
            try
            {
                // Started before the request is accepted; awaiting it first would hang, since
                // nothing would answer.
                var loading = new NewsReader().LoadNews();
                var context = await listener.GetContextAsync();
                Assert.Equal("/news/xml", context.Request.Url.AbsolutePath);
                // news.xml sits next to the test assembly; the assertions below expect it to hold
                // two items.
                var news = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "news.xml"));
                context.Response.OutputStream.Write(news, 0, news.Length);
                context.Response.Close();

                var items = await loading;

                Assert.Equal(2, items.Length);
                Assert.Equal(new DateTime(2026, 12, 1), items[1].DateTime);
                Assert.Equal("Updates without debugging", items[1].Title);
                Assert.StartsWith("Your application can now be updated", items[1].Content);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public async Task LoadNewsGivesNoItemsWhenNothingListens()
        {
            // Nothing listens on the chosen port, so the request fails and LoadNews is expected to
            // give an empty result rather than throw.
            Assert.Empty(await new NewsReader().LoadNews());
        }
    }
}
