/*
 * Checks the WebSocketServer and its WebSocket wrapper against real loopback clients. Ws supplies
 * the shared pieces: a free port, and a server on the loopback address under /ws/ with a chosen
 * policy, scheduler and buffer pool. It also supplies a ClientWebSocket that authenticates with
 * Basic network credentials, plus receive and wait helpers bounded by Timeout. TestPolicy lets
 * each test decide what authentication returns or throws. The tests cover a successful upgrade and
 * shutdown, plain HTTP requests, fragment joining, scheduling, pooled buffers, sending, and how
 * the Closed event reports clean and failed closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SiteRemoteNG.Framework.Buffers;
using SiteRemoteNG.Framework.Communication.Net;
using SiteRemoteNG.Framework.Communication.Net.Security;
using SiteRemoteNG.Framework.Communication.Net.WebSockets;
using Xunit;
using WebSocket = SiteRemoteNG.Framework.Communication.Net.WebSockets.WebSocket;

namespace Dralevio.Tests.WebSockets
{
    /// <summary>Servers on 127.0.0.1 free ports, Basic-authenticated clients and bounded waits.</summary>
    internal static class Ws
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Binding port 0 lets the OS choose a free loopback port; the listener is stopped at once
        /// so the server can bind that port.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// A null scheduler falls back to TaskScheduler.Default, while the pool is passed through
        /// as given. The URL ends in a slash, as HttpListener prefixes must.
        /// </summary>
        public static WebSocketServer<WebSocket> Server(int port, ISecurityPolicy<HttpListenerContext> policy,
                                                         TaskScheduler scheduler = null, IArrayPool<byte> pool = null)
        {
            var factory = new WebSocketConnectionFactory(scheduler ?? TaskScheduler.Default, pool);
            return new WebSocketServer<WebSocket>(factory, policy, $"http://127.0.0.1:{port}/ws/");
        }

        public static ICredentials Credentials(string user) => CredentialsHelper.CreateNetworkCredentials(user, "secret");

        /// <summary>
        /// Defaults to user "1", which HubTests parse as client id 1. WaitAsync bounds the wait
        /// with a TimeoutException but does not cancel the connect itself.
        /// </summary>
        public static async Task<ClientWebSocket> ConnectAsync(int port, string user = "1")
        {
            var client = new ClientWebSocket();
            client.Options.Credentials = Credentials(user);
            await client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/ws/"), CancellationToken.None).WaitAsync(Timeout);
            return client;
        }

        public static async Task<(WebSocketMessageType Type, byte[] Data)> ReceiveAsync(ClientWebSocket client)
        {
            // One token bounds the whole message, across all its fragments, to Timeout; running
            // out surfaces as an OperationCanceledException.
            using var cts = new CancellationTokenSource(Timeout);
            var data = new MemoryStream();
            var buffer = new byte[4096];
            WebSocketReceiveResult result;
            do
            {
                // Fragments are appended until EndOfMessage; for a Close frame the loop ends at
                // once and the data comes back empty.
                result = await client.ReceiveAsync(buffer, cts.Token);
                data.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            return (result.MessageType, data.ToArray());
        }

        /// <summary>
        /// Lets a test await a TaskCompletionSource without hanging past Timeout.
        /// </summary>
        public static Task<T> WithinAsync<T>(this TaskCompletionSource<T> tcs) => tcs.Task.WaitAsync(Timeout);
    }

    /// <summary>Answers with the context the function gives, or lets its AuthenticationException out.</summary>
    public class TestPolicy : ISecurityPolicy<HttpListenerContext>
    {
        private readonly Func<HttpListenerContext, ISecurityContext> authenticate;

        public TestPolicy(Func<HttpListenerContext, ISecurityContext> authenticate) => this.authenticate = authenticate;

        /// <summary>
        /// The function runs before Task.FromResult is reached, so an exception it throws leaves
        /// AuthenticateAsync directly instead of as a faulted task.
        /// </summary>
        public Task<ISecurityContext> AuthenticateAsync(HttpListenerContext context, CancellationToken token) => Task.FromResult(authenticate(context));
    }

    public class WebSocketServerTests
    {
        [Fact]
        public async Task AcceptsUpgradeWithWrappedSocketAndPolicyContextThenClosesCleanly()
        {
            int port = Ws.FreePort();
            var context = new NeutralSecurityContext();
            string user = null;
            // The policy records the identity name it was given and returns a fixed context, and
            // both are checked after the client connects.
            var server = Ws.Server(port, new TestPolicy(c => { user = c.User.Identity.Name; return context; }));
            var accepted = new TaskCompletionSource<ConnectionAcceptedEventArgs<WebSocket>>();
            server.ConnectionAcceptedAsync += e => { accepted.TrySetResult(e); return Task.CompletedTask; };
            await server.StartAsync();

            using (var client = await Ws.ConnectAsync(port, "alice"))
            {
                var e = await accepted.WithinAsync();
                Assert.NotNull(e.Connection);
                Assert.Same(context, e.Context);
                // The client connected as "alice", and the server-side identity name reads
                // "user@alice".
                Assert.Equal("user@alice", user);
                Assert.Equal(WebSocketState.Open, client.State);
            }

            await server.CloseAsync();
            Assert.False(server.IsRunning);
            // Once the server is closed, the port no longer accepts upgrades, so connecting fails.
            await Assert.ThrowsAsync<WebSocketException>(() => Ws.ConnectAsync(port));
        }

        [Theory]
        [InlineData(false, HttpStatusCode.NotFound, "not found")]
        [InlineData(true, HttpStatusCode.Forbidden, "no entry")]
        public async Task PlainRequestGets404OrThePolicyRefusal(bool refuse, HttpStatusCode status, string body)
        {
            int port = Ws.FreePort();
            // Without refusal the policy lets the request through, yet a plain GET is not an
            // upgrade and gets 404 "not found"; with refusal, the exception's status and message
            // become the response.
            var server = Ws.Server(port, new TestPolicy(c => refuse
                ? throw new AuthenticationException(HttpStatusCode.Forbidden, "no entry")
                : new NeutralSecurityContext()));
            await server.StartAsync();
            try
            {
                using var http = new HttpClient(new HttpClientHandler { Credentials = Ws.Credentials("1") }) { Timeout = Ws.Timeout };
                var response = await http.GetAsync($"http://127.0.0.1:{port}/ws/");
                Assert.Equal(status, response.StatusCode);
                Assert.Equal(body, await response.Content.ReadAsStringAsync());
            }
            finally
            {
                await server.CloseAsync();
            }
        }

        /// <summary>Records the lengths asked of the pool and hands out plain arrays.</summary>
        private class RecordingPool : IArrayPool<byte>
        {
            /// <summary>
            /// Locked because rents can happen concurrently with each other and with the test
            /// reading the list.
            /// </summary>
            public readonly List<int> Rented = new List<int>();

            public byte[] Rent(int minimumLength)
            {
                lock (Rented) Rented.Add(minimumLength);
                return new byte[minimumLength];
            }

            /// <summary>
            /// Does nothing, so returned arrays are left to the garbage collector.
            /// </summary>
            public void Return(byte[] array, bool clearArray = false)
            {
            }
        }

        [Fact]
        public async Task WrapperJoinsFragmentsOnItsSchedulerSendsAndRaisesClosedOnceOnPeerClose()
        {
            int port = Ws.FreePort();
            // The exclusive scheduler of a pair gives the handlers below a specific scheduler to
            // compare against.
            var scheduler = new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler;
            var pool = new RecordingPool();
            var server = Ws.Server(port, new AllowingAllSecurityPolicy<HttpListenerContext>(), scheduler, pool);
            var accepted = new TaskCompletionSource<WebSocket>();
            server.ConnectionAcceptedAsync += e => { accepted.TrySetResult(e.Connection); return Task.CompletedTask; };
            await server.StartAsync();
            try
            {
                using var client = await Ws.ConnectAsync(port);
                var socket = await accepted.WithinAsync();
                var binary = new TaskCompletionSource<byte[]>();
                var text = new TaskCompletionSource<string>();
                var closed = new TaskCompletionSource<ClosedEventArgs>();
                int closedCount = 0;
                // Every message handler ANDs into this, so a single handler run off the scheduler
                // leaves it false.
                bool onScheduler = true;
                socket.BinaryMessageReceivedAsync += e => { onScheduler &= TaskScheduler.Current == scheduler; binary.TrySetResult(e.Data.ToArray()); return Task.CompletedTask; };
                socket.TextMessageReceivedAsync += e => { onScheduler &= TaskScheduler.Current == scheduler; text.TrySetResult(e.Data); return Task.CompletedTask; };
                // Counted so the test can prove Closed is raised once, even after the server side
                // also closes.
                socket.ClosedAsync += e => { Interlocked.Increment(ref closedCount); closed.TrySetResult(e); return Task.CompletedTask; };
                await socket.StartReceivingAsync();
                await socket.StartSendingAsync();

                // A binary message longer than the first pool buffer, in three fragments, then a text one in two.
                var sent = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
                // Offsets 0, 2000 and 4000 give fragments of 2000, 2000 and 1000 bytes; only the
                // last, where 4000 + 2000 >= 5000, is sent with EndOfMessage.
                for (int offset = 0; offset < sent.Length; offset += 2000)
                {
                    var part = new ArraySegment<byte>(sent, offset, Math.Min(2000, sent.Length - offset));
                    await client.SendAsync(part, WebSocketMessageType.Binary, offset + 2000 >= sent.Length, CancellationToken.None);
                }
                await client.SendAsync(Encoding.UTF8.GetBytes("hel"), WebSocketMessageType.Text, false, CancellationToken.None);
                await client.SendAsync(Encoding.UTF8.GetBytes("lo"), WebSocketMessageType.Text, true, CancellationToken.None);

                Assert.Equal(sent, await binary.WithinAsync());
                Assert.Equal("hello", await text.WithinAsync());
                Assert.True(onScheduler);
                // Some rent asked for 8192 bytes while the 5000-byte message was being joined.
                Assert.Contains(8192, pool.Rented);

                await socket.SendAsync(new ArraySegment<byte>(new byte[] { 1, 2, 3 }));
                var reply = await Ws.ReceiveAsync(client);
                Assert.Equal(new byte[] { 1, 2, 3 }, reply.Data);
                await socket.StopSendingAsync();
                // After StopSendingAsync the wrapper refuses to send.
                await Assert.ThrowsAsync<InvalidOperationException>(() => socket.SendAsync(new ArraySegment<byte>(new byte[] { 4 })));

                await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).WaitAsync(Ws.Timeout);
                var args = await closed.WithinAsync();
                // The peer's close handshake arrives as a clean close carrying its code and
                // reason.
                Assert.True(args.WasClean);
                Assert.Equal((int)WebSocketCloseStatus.NormalClosure, args.Code);
                Assert.Equal("bye", args.Reason);
                // Closing the wrapper after the peer has closed must not raise Closed a second
                // time.
                await socket.CloseAsync();
                Assert.Equal(1, closedCount);
            }
            finally
            {
                await server.CloseAsync();
            }
        }

        [Fact]
        public async Task WrapperRaisesClosedNotCleanWhenTheConnectionFails()
        {
            int port = Ws.FreePort();
            var server = Ws.Server(port, new AllowingAllSecurityPolicy<HttpListenerContext>());
            var closed = new TaskCompletionSource<ClosedEventArgs>();
            server.ConnectionAcceptedAsync += e =>
            {
                // Subscribed before receiving starts so the event cannot be missed; returning the
                // start task makes it part of the accept handler.
                e.Connection.ClosedAsync += a => { closed.TrySetResult(a); return Task.CompletedTask; };
                return e.Connection.StartReceivingAsync();
            };
            await server.StartAsync();
            try
            {
                var client = await Ws.ConnectAsync(port);
                // Abort drops the connection without a close handshake, which the wrapper reports
                // as not clean.
                client.Abort();
                Assert.False((await closed.WithinAsync()).WasClean);
            }
            finally
            {
                await server.CloseAsync();
            }
        }
    }
}
