using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SiteRemoteNG.Framework.Communication.Net;
using SiteRemoteNG.Framework.Communication.Net.WebServer;
using SiteRemoteNG.Framework.Serialization;
using Xunit;

namespace Dralevio.Tests.Framework
{
    public class WebServerTests : IDisposable
    {
        private readonly WebServer server;
        private readonly string url;

        public class ItemsController : IController
        {
            public void RegisterRoutes(IRouter router)
            {
                router.AddHandler("GET", "/items/{id}/parts/{part}", (Func<HttpListenerContext, string, string, Task>)((c, id, part) =>
                    c.RespondJsonAsync(HttpStatusCode.OK, "{\"Id\":\"" + id + "\",\"Part\":\"" + part + "\"}")));
                router.AddHandler("POST", "/echo", (Func<HttpListenerContext, Task>)(async c =>
                {
                    string body;
                    using (var reader = new StreamReader(c.Request.InputStream)) body = await reader.ReadToEndAsync();
                    await c.RespondJsonAsync(HttpStatusCode.OK, body);
                }));
                router.AddHandler("GET", "/boom", (Action<HttpListenerContext>)(c => throw new InvalidOperationException("boom")));
                router.AddHandler("GET", "/created", (Func<HttpListenerContext, Task>)(c => c.RespondAsync(HttpStatusCode.Created)));
            }
        }

        public class Item
        {
            public string Id { get; set; }
            public string Part { get; set; }
        }

        public WebServerTests()
        {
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
            server.StopAsync().Wait(5000);
            server.Dispose();
        }

        private async Task<(HttpStatusCode, string)> FetchAsync(string method, string path)
        {
            var request = WebRequest.CreateHttp(url + path);
            request.Method = method;
            // Mono's listener closes a response twice when the framework disposes it after Close, and then
            // writes a stray empty reply on a kept-alive connection; one connection per request avoids that.
            request.KeepAlive = false;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)await request.GetResponseAsync();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return (response.StatusCode, await reader.ReadToEndAsync());
            }
        }

        [Theory]
        [InlineData("GET", "items/42/parts/7", HttpStatusCode.OK, "{\"Id\":\"42\",\"Part\":\"7\"}")]
        [InlineData("GET", "items/42", HttpStatusCode.NotFound, "not found")]
        [InlineData("DELETE", "items/42/parts/7", HttpStatusCode.MethodNotAllowed, "method not allowed")]
        [InlineData("GET", "boom", HttpStatusCode.InternalServerError, "boom")]
        public async Task RouterAnswersByPathAndMethod(string method, string path, HttpStatusCode status, string body)
        {
            Assert.Equal((status, body), await FetchAsync(method, path));
        }

#if NETCOREAPP
        [Fact]
        public async Task RestApiUtilsGetsAndPostsJson()
        {
            var json = JsonTextSerializer.CreateDefault();
            var got = await RestApiUtils.CallAsync<Item>(url + "items/1/parts/2", json);
            Assert.Equal(("1", "2"), (got.Id, got.Part));

            var echoed = await RestApiUtils.CallAsync<Item, Item>(url + "echo", "POST", null, json, new Item { Id = "9", Part = "p" });
            Assert.Equal(("9", "p"), (echoed.Id, echoed.Part));
        }
#endif

        [Fact]
        public async Task RestApiUtilsRejectsNon200Reply()
        {
            var ex = await Assert.ThrowsAnyAsync<Exception>(() => RestApiUtils.CallAsync(url + "created", "GET"));
            Assert.Contains("Created", ex.Message);
        }
    }
}
