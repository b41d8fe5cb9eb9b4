/*
 * Runs a WebServer on a free loopback port with one controller and tests it against real requests.
 * The tests cover routing, error replies, keep-alive handling, the concurrency limit, logging of
 * failures after a reply, and the RestApiUtils client. Each test gets its own server from the
 * constructor, which Dispose stops and disposes. FetchAsync turns any HTTP reply, error statuses
 * included, into a status and body pair. The class joins the NLogConfiguration collection because
 * one test replaces the process-wide NLog configuration.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NLog.Config;
using NLog.Targets;
using SiteRemoteNG.Framework.Communication.Net;
using SiteRemoteNG.Framework.Communication.Net.WebServer;
using SiteRemoteNG.Framework.Serialization;
using Xunit;

namespace Dralevio.Tests.Framework
{
    [Collection("NLogConfiguration")]
    public class WebServerTests : IDisposable
    {
        private readonly WebServer server;
        private readonly string url;

        public class ItemsController : IController
        {
            public void RegisterRoutes(IRouter router)
            {
                // The path's {id} and {part} values reach the handler as its two string arguments,
                // in that order.
                router.AddHandler("GET", "/items/{id}/parts/{part}", (Func<HttpListenerContext, string, string, Task>)((c, id, part) =>
                    c.RespondJsonAsync(HttpStatusCode.OK, "{\"Id\":\"" + id + "\",\"Part\":\"" + part + "\"}")));
                router.AddHandler("POST", "/echo", (Func<HttpListenerContext, Task>)(async c =>
                {
                    string body;
                    // Reads to the end of the body, so a request whose body never arrives keeps
                    // this handler, and its slot, busy.
                    using (var reader = new StreamReader(c.Request.InputStream)) body = await reader.ReadToEndAsync();
                    await c.RespondJsonAsync(HttpStatusCode.OK, body);
                }));
                // Throws before any reply is written; the theory below expects a 500 carrying the
                // exception message.
                router.AddHandler("GET", "/boom", (Action<HttpListenerContext>)(c => throw new InvalidOperationException("boom")));
                router.AddHandler("GET", "/created", (Func<HttpListenerContext, Task>)(c => c.RespondAsync(HttpStatusCode.Created)));
                router.AddHandler("GET", "/late-boom", (Func<HttpListenerContext, Task>)(async c =>
                {
                    // The client gets 200 "done" before the exception is thrown.
                    await c.RespondAsync(HttpStatusCode.OK, "done");
                    throw new InvalidOperationException("late boom");
                }));
            }
        }

        public class Item
        {
            public string Id { get; set; }
            public string Part { get; set; }
        }

        public WebServerTests()
        {
            // Port 0 lets the operating system pick a free port. The listener is stopped at once
            // so the server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            url = "http://127.0.0.1:" + port + "/";
            server = new WebServer(url);
            server.AddController(new ItemsController());
            server.Start();
        }

        public void Dispose()
        {
            // Waits at most 5 s for the stop before disposing.
            server.StopAsync().Wait(5000);
            server.Dispose();
        }

        private async Task<(HttpStatusCode, string)> FetchAsync(string method, string path)
        {
            var request = WebRequest.CreateHttp(url + path);
            request.Method = method;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)await request.GetResponseAsync();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // HttpWebRequest throws for error statuses. Taking the attached response lets
                // tests read 404, 405, 500 or 503 bodies, while failures with no response still
                // propagate.
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return (response.StatusCode, await reader.ReadToEndAsync());
            }
        }

        /// <summary>
        /// A path matched only in part gives 404, a known path with an unregistered method gives
        /// 405, and a throwing handler gives 500.
        /// </summary>
        [Theory]
        [InlineData("GET", "items/42/parts/7", HttpStatusCode.OK, "{\"Id\":\"42\",\"Part\":\"7\"}")]
        [InlineData("GET", "items/42", HttpStatusCode.NotFound, "not found")]
        [InlineData("DELETE", "items/42/parts/7", HttpStatusCode.MethodNotAllowed, "method not allowed")]
        [InlineData("GET", "boom", HttpStatusCode.InternalServerError, "boom")]
        public async Task RouterAnswersByPathAndMethod(string method, string path, HttpStatusCode status, string body)
        {
            Assert.Equal((status, body), await FetchAsync(method, path));
        }

        [Fact]
        public void KeptAliveConnectionGetsOneReplyPerRequest()
        {
            // ReceiveTimeout makes a stalled read throw after 10 s instead of hanging the test.
            using (var client = new TcpClient("127.0.0.1", new Uri(url).Port) { ReceiveTimeout = 10000 })
            {
                var stream = client.GetStream();
                var replies = new StringBuilder();
                var buffer = new byte[4096];
                // The first request keeps the connection open and the second closes it, so both
                // replies arrive on one socket.
                foreach (var (path, connection) in new[] { ("items/1/parts/2", "keep-alive"), ("items/1", "close") })
                {
                    var request = Encoding.ASCII.GetBytes("GET /" + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: " + connection + "\r\n\r\n");
                    stream.Write(request, 0, request.Length);
                    // The first reply ends with its last, empty chunk; the second with the connection.
                    int read;
                    do
                    {
                        read = stream.Read(buffer, 0, buffer.Length);
                        replies.Append(Encoding.ASCII.GetString(buffer, 0, read));
                    }
                    while (read > 0 && (connection == "close" || !replies.ToString().EndsWith("\r\n0\r\n\r\n")));
                }
                // Counting status lines shows exactly one reply per request: 200 for the full
                // path, then 404 for "items/1".
                var statuses = Regex.Matches(replies.ToString(), @"HTTP/1\.1 (\d+)").Cast<Match>().Select(m => m.Groups[1].Value);
                Assert.Equal(new[] { "200", "404" }, statuses);
                Assert.Contains("not found", replies.ToString());
            }
        }

        [Fact]
        public async Task FailureAfterTheReplyIsLogged()
        {
            // The router's 500 reply to the handler's exception fails on the closed response.
            var memory = new MemoryTarget { Layout = "${logger}|${level}" };
            var cfg = new LoggingConfiguration();
            // Only warnings and above are kept, as logger name and level, so the check can look
            // for a WebServer warning.
            cfg.AddRule(NLog.LogLevel.Warn, NLog.LogLevel.Fatal, memory);
            NLog.LogManager.Configuration = cfg;
            try
            {
                Assert.Equal((HttpStatusCode.OK, "done"), await FetchAsync("GET", "late-boom"));
                // The warning comes after the client already has its reply, so the test polls for
                // up to 5 s.
                Assert.True(SpinWait.SpinUntil(() => memory.Logs.Contains("WebServer|Warn"), 5000));
            }
            finally
            {
                // Resetting to null stops the memory target from capturing events from other
                // tests.
                NLog.LogManager.Configuration = null;
            }
        }

        /// <summary>Restarts the server with one slot and takes it with an echo whose body is held back.</summary>
        private async Task<TcpClient> HoldTheOnlySlotAsync(int concurrencyTimeoutInMs)
        {
            // Stopping first lets the server restart with a single slot and the given wait for a
            // free one.
            await server.StopAsync();
            server.Start(1, concurrencyTimeoutInMs);
            var port = new Uri(url).Port;
            var client = new TcpClient("127.0.0.1", port);
            // Sends Content-Length 4 but no body, so the echo handler blocks reading and holds the
            // only slot until the client is disposed.
            var head = Encoding.ASCII.GetBytes("POST /echo HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\nContent-Length: 4\r\n\r\n");
            await client.GetStream().WriteAsync(head, 0, head.Length);
            // Gives the server time to accept this request and take the slot before the caller
            // sends another.
            await Task.Delay(300);
            return client;
        }

        [Fact]
        public async Task RequestFindingNoFreeSlotInTimeIsRefused()
        {
            using (await HoldTheOnlySlotAsync(200))
            {
                // With a 200 ms wait for a slot, this request must be refused with 503 well within
                // 5 s.
                var refused = FetchAsync("GET", "items/1/parts/2");
                Assert.Same(refused, await Task.WhenAny(refused, Task.Delay(5000)));
                Assert.Equal((HttpStatusCode.ServiceUnavailable, "service unavailable"), await refused);
            }
        }

        [Fact]
        public async Task StopWhileARequestWaitsForASlotEndsTheServer()
        {
            // With -1 the second request keeps waiting for the slot, so stopping must not hang on
            // it.
            using (await HoldTheOnlySlotAsync(-1))
            {
                // A second request waits for the slot when the server is stopped.
                var waiting = FetchAsync("GET", "items/1/parts/2");
                await Task.Delay(300);
                var stop = server.StopAsync();
                // The stop has to finish within 5 s even though the waiting request never got a
                // slot.
                Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(5000)));
                await stop;
            }
        }

        [Fact]
        public async Task RestApiUtilsGetsAndPostsJson()
        {
            var json = JsonTextSerializer.CreateDefault();
            // GET reads the route's JSON into an Item.
            var got = await RestApiUtils.CallAsync<Item>(url + "items/1/parts/2", json);
            Assert.Equal(("1", "2"), (got.Id, got.Part));

            // The echo route returns the posted JSON, so the round trip restores the Item.
            var echoed = await RestApiUtils.CallAsync<Item, Item>(url + "echo", "POST", null, json, new Item { Id = "9", Part = "p" });
            Assert.Equal(("9", "p"), (echoed.Id, echoed.Part));
        }

        [Fact]
        public async Task RestApiUtilsRejectsNon200Reply()
        {
            // The route answers 201 Created; the call must throw, with the status name in its
            // message.
            var ex = await Assert.ThrowsAnyAsync<Exception>(() => RestApiUtils.CallAsync(url + "created", "GET"));
            Assert.Contains("Created", ex.Message);
        }
    }
}
