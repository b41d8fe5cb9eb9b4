/*
 * Drives a Hub over a real loopback WebSocket server and checks how it creates, routes to and
 * tears down per-client processors. StartHubAsync builds the server with a policy that turns each
 * client's Basic user name into an integer ClientId. It then wraps the server in the hub and pipes
 * the hub's ConnectionCreated and ConnectionClosed events into two unbounded channels. Tests
 * connect ClientWebSocket clients through Ws, then read those channels with NextAsync and
 * StartedAsync, each bounded by Ws.Timeout. Clients that connect with the same user name share an
 * id, which is how the duplicate-session cases are provoked.
 */
using System;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SiteRemoteNG.Framework.Communication.Messaging;
using SiteRemoteNG.Framework.Communication.Net;
using SiteRemoteNG.Framework.Communication.Net.Security;
using SiteRemoteNG.Framework.Communication.Net.WebSockets;
using SiteRemoteNG.Framework.Communication.Servers;
using SiteRemoteNG.Framework.Communication.Servers.MultiplexedClient;
using SiteRemoteNG.Framework.Communication.Servers.SimpleClient;
using SiteRemoteNG.Framework.Communication.Web;
using SiteRemoteNG.Framework.Serialization;
using Xunit;
using WebSocket = SiteRemoteNG.Framework.Communication.Net.WebSockets.WebSocket;

namespace Dralevio.Tests.WebSockets
{
    /// <summary>A client whose id is its Basic user name.</summary>
    public class IdentifiedContext : NeutralSecurityContext, IIdentifable
    {
        /// <summary>
        /// Filled by the policy in HubTests.StartHubAsync by parsing the user name recovered from
        /// the request's Basic identity, so connecting as "5" yields 5.
        /// </summary>
        public int ClientId { get; set; }
    }

    public class EchoTarget : ITarget<ISecurityContext, MessageContext, string, string>
    {
        /// <summary>
        /// The name TargetSelectorByName matches against the target field of a request.
        /// </summary>
        public string Target => "echo";

        /// <summary>
        /// Receives data already deserialized to a string, so a request carrying the JSON
        /// "\"ping\"" gets "pong:ping", which the test sees come back serialized as
        /// "\"pong:ping\"".
        /// </summary>
        public Task<string> HandleAsync(ISecurityContext context, MessageContext messageContext, string data, CancellationToken cancellationToken)
            => Task.FromResult("pong:" + data);
    }

    /// <summary>Builds each client's processor: a target dispatcher over a message bus over the client's socket.</summary>
    public class BusProcessorFactory : IHubClientProcessorFactory<WebSocketBasedHubClient>
    {
        /// <summary>
        /// Each call builds a fresh stack for one client: a registry and dispatcher, a bus over the
        /// client's socket, and the processor that holds them.
        /// </summary>
        public IHubClientProcessor<WebSocketBasedHubClient> Create(WebSocketBasedHubClient client, ISecurityContext context)
        {
            var json = JsonTextSerializer.CreateDefault();
            var registry = new TargetRegistry();
            registry.Register(new EchoTarget(), s => json.Deserialize<string>(s), 4);
            // One object serves as both the sender and the receiver handed to the bus below.
            var link = new WebSocketBasedSenderAndReceiver(context.LogFactory, client.WebSocket);
            // Uses the same static serializer the tests use to encode requests and decode
            // responses, so both sides agree on the binary format.
            var bus = new MessageBus(context.LogFactory, link, link, HubTests.Serializer);
            var dispatcher = new TargetDispatcher<MessageRequest, MessageResponse>(bus, json, context, new TargetSelectorByName(registry),
                new MessageResponseFactory(), null, TaskScheduler.Default, null);
            return new HubClientProcessorBase(context.LogFactory.Create("Test.Processor"), context, client, dispatcher, bus);
        }

        public Task DestroyAsync(IHubClientProcessor<WebSocketBasedHubClient> processor) => processor.CloseAsync();
    }

    /// <summary>Hands each connection the server accepts on to the hub without waiting for it, so the hub accepts them concurrently.</summary>
    public class ConcurrentRelay : IConnectionServer<WebSocket>
    {
        private readonly WebSocketServer<WebSocket> server;

        public ConcurrentRelay(WebSocketServer<WebSocket> server)
        {
            this.server = server;
            // Runs the relayed event on the thread pool and returns a completed task at once, so
            // the server sees its handler finish and can go on to the next connection while the
            // hub is still handling the previous one.
            server.ConnectionAcceptedAsync += e =>
            {
                _ = Task.Run(() => ConnectionAcceptedAsync(e));
                return Task.CompletedTask;
            };
        }

        /// <summary>
        /// The hub subscribes here; it is raised from the pool task started above, not from the
        /// server's own call.
        /// </summary>
        public event Func<ConnectionAcceptedEventArgs<WebSocket>, Task> ConnectionAcceptedAsync;

        public bool IsRunning => server.IsRunning;

        public Task StartAsync() => server.StartAsync();

        public Task StopAsync() => server.StopAsync();
    }

    public class HubTests
    {
        /// <summary>
        /// Shared by BusProcessorFactory and the tests so requests written by the test client and
        /// responses read back use one format.
        /// </summary>
        public static readonly MessageBinarySerializer<MessageRequest, MessageResponse> Serializer =
            new MessageBinarySerializer<MessageRequest, MessageResponse>(JsonTextSerializer.CreateDefault());

        /// <summary>
        /// xUnit creates a new HubTests for each test, so each test gets its own port and its own
        /// pair of channels.
        /// </summary>
        private readonly int port = Ws.FreePort();
        private readonly Channel<object> created = Channel.CreateUnbounded<object>();
        private readonly Channel<object> closed = Channel.CreateUnbounded<object>();
        /// <summary>
        /// Kept so a test can close the server directly after closing a hub that was built over
        /// ConcurrentRelay.
        /// </summary>
        private WebSocketServer<WebSocket> server;

        private async Task<Hub<WebSocket, TClient>> StartHubAsync<TClient>(IHubClientProcessorFactory<TClient> processors, IHubClientFactory<WebSocket, TClient> clients,
                                                                           bool concurrent = false)
            where TClient : IHubClient
        {
            // The name is parsed as an int, so a user name that is not a number makes
            // authentication throw.
            var policy = new TestPolicy(c => new IdentifiedContext
            {
                ClientId = int.Parse(CredentialsHelper.CreateUserCredentials((HttpListenerBasicIdentity)c.User.Identity).Name)
            });
            server = Ws.Server(port, policy);
            // With concurrent set, the hub listens to the relay instead of the server, so
            // acceptances can overlap.
            var hub = new Hub<WebSocket, TClient>(concurrent ? new ConcurrentRelay(server) : server, processors, clients);
            // TryWrite on an unbounded channel does not reject for capacity, so no event is
            // dropped while nothing is reading.
            hub.ConnectionCreated += p => created.Writer.TryWrite(p);
            hub.ConnectionClosed += p => closed.Writer.TryWrite(p);
            await hub.StartAsync();
            return hub;
        }

        private Task<Hub<WebSocket, WebSocketBasedHubClient>> StartHubAsync()
            => StartHubAsync(new BusProcessorFactory(), new WebSocketBasedHubClientFactory());

        /// <summary>
        /// Throws TimeoutException if no event arrives within Ws.Timeout, turning a missing event
        /// into a failed test instead of a hang.
        /// </summary>
        private static Task<object> NextAsync(Channel<object> events) => events.Reader.ReadAsync().AsTask().WaitAsync(Ws.Timeout);

        /// <summary>ConnectionCreated fires before the processor is registered and started; waits for the start too.</summary>
        private async Task<IHubClientProcessor<TClient>> StartedAsync<TClient>() where TClient : IHubClient
        {
            var processor = (IHubClientProcessor<TClient>)await NextAsync(created);
            // SpinUntil returns false once the timeout passes, which fails the assertion.
            Assert.True(SpinWait.SpinUntil(() => processor.IsRunning, Ws.Timeout));
            return processor;
        }

        /// <summary>
        /// Passes only if the next whole message the client reads is a Close frame; a data message
        /// arriving first fails it.
        /// </summary>
        private static async Task AssertClosedByServerAsync(ClientWebSocket client)
        {
            Assert.Equal(WebSocketMessageType.Close, (await Ws.ReceiveAsync(client)).Type);
        }

        [Theory]
        [InlineData("echo", MessageResponseStatus.Ok, "\"pong:ping\"")]
        [InlineData("missing", MessageResponseStatus.NotFound, null)]
        public async Task RequestGetsTheTargetsResponseOrNotFound(string target, MessageResponseStatus status, string content)
        {
            var hub = await StartHubAsync();
            try
            {
                using var client = await Ws.ConnectAsync(port);
                // The request is sent only once the processor is running.
                await StartedAsync<WebSocketBasedHubClient>();
                // Id 7 is checked on the response below to show the reply is matched to this
                // request; the content is the JSON text of the string ping.
                var request = Serializer.Serialize(new MessageRequest(7, "hint", "", target, "\"ping\""));
                await client.SendAsync(request, WebSocketMessageType.Binary, true, CancellationToken.None);

                // Deserialize returns a general message, so IsType both checks that it is a
                // response and casts it.
                var response = Assert.IsType<MessageResponse>(Serializer.Deserialize(new ArraySegment<byte>((await Ws.ReceiveAsync(client)).Data)));
                Assert.Equal(7, response.Id);
                Assert.Equal(status, response.Status);
                Assert.Equal(content, response.Content);
            }
            finally
            {
                await hub.CloseAsync();
            }
        }

        [Fact]
        public async Task DisconnectedClientsProcessorIsStoppedAndRemoved()
        {
            var hub = await StartHubAsync();
            try
            {
                using (var client = await Ws.ConnectAsync(port, "5"))
                {
                    var processor = await StartedAsync<WebSocketBasedHubClient>();
                    await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).WaitAsync(Ws.Timeout);
                    // The closed event carries the same processor object that was created, and
                    // that processor must no longer be running.
                    Assert.Same(processor, await NextAsync(closed));
                    Assert.False(processor.IsRunning);
                }

                // The id is free again: the same client is accepted, not refused as a duplicate.
                using var again = await Ws.ConnectAsync(port, "5");
                await StartedAsync<WebSocketBasedHubClient>();
            }
            finally
            {
                await hub.CloseAsync();
            }
        }

        [Fact]
        public async Task SecondConnectionWithSameIdClosesTheOldSessionAndIsRefused()
        {
            var hub = await StartHubAsync();
            try
            {
                using var first = await Ws.ConnectAsync(port, "3");
                var processor = await StartedAsync<WebSocketBasedHubClient>();
                using var second = await Ws.ConnectAsync(port, "3");

                // Both sockets receive Close: the older session is ended and the newcomer is
                // refused too.
                await AssertClosedByServerAsync(first);
                await AssertClosedByServerAsync(second);
                Assert.Same(processor, await NextAsync(closed));
                // No second created event means the refused connection never got a processor.
                Assert.False(created.Reader.TryRead(out _));
            }
            finally
            {
                await hub.CloseAsync();
            }
        }

        [Fact]
        public async Task ConcurrentConnectionsWithSameIdLeaveTheRegisteredSessionInPlace()
        {
            // Built over ConcurrentRelay so the second connection's acceptance can run while the
            // first one's is blocked in the handler below.
            var hub = await StartHubAsync(new BusProcessorFactory(), new WebSocketBasedHubClientFactory(), concurrent: true);
            // Both connections pass the duplicate check before either registers the id; the second to register is refused.
            using var bothCreated = new CountdownEvent(2);
            // Each of the first two created events blocks until the other arrives, up to
            // Ws.Timeout, holding both sessions between creation and registration; once the
            // countdown is set, later events such as the third connection's pass straight through.
            hub.ConnectionCreated += p =>
            {
                if (!bothCreated.IsSet)
                {
                    bothCreated.Signal();
                    bothCreated.Wait(Ws.Timeout);
                }
            };
            try
            {
                using var first = await Ws.ConnectAsync(port, "6");
                using var second = await Ws.ConnectAsync(port, "6");
                // The first closed event is the refused session's processor.
                var refused = await NextAsync(closed);

                // The id is still the registered session's: a third connection closes it and is refused.
                using var third = await Ws.ConnectAsync(port, "6");
                await AssertClosedByServerAsync(third);
                // The third connection closes the registered session, whose processor differs from
                // the one refused earlier.
                Assert.NotSame(refused, await NextAsync(closed));
            }
            finally
            {
                await hub.CloseAsync();
                // The hub here wraps the relay, so the server underneath is closed explicitly as
                // well.
                await server.CloseAsync();
            }
        }

        [Fact]
        public async Task StoppingTheHubClosesEveryClient()
        {
            var hub = await StartHubAsync();
            using var first = await Ws.ConnectAsync(port, "1");
            using var second = await Ws.ConnectAsync(port, "2");
            // The two processors may start in either order; the test only needs both running
            // before the hub is stopped.
            await StartedAsync<WebSocketBasedHubClient>();
            await StartedAsync<WebSocketBasedHubClient>();

            await hub.StopAsync().WaitAsync(Ws.Timeout);

            await AssertClosedByServerAsync(first);
            await AssertClosedByServerAsync(second);
            // One closed event per client is expected after the stop.
            await NextAsync(closed);
            await NextAsync(closed);
            await hub.CloseAsync();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task MultiplexedHubAcceptsAndClosesClients(bool clientLeaves)
        {
            var hub = await StartHubAsync(new MultiplexedHubClientProcessorFactory(), new MultiplexedHubClientFactory());
            using var client = await Ws.ConnectAsync(port, "4");
            var processor = await StartedAsync<WebSocketBasedMultiplexedHubClient>();

            // When true, the client closes the socket itself; when false, stopping the hub closes
            // it from the server side.
            if (clientLeaves)
            {
                await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).WaitAsync(Ws.Timeout);
            }
            else
            {
                await hub.StopAsync().WaitAsync(Ws.Timeout);
                await AssertClosedByServerAsync(client);
            }

            Assert.Same(processor, await NextAsync(closed));
            Assert.False(processor.IsRunning);
            // Reconnecting is only tried when the client left, while the hub is still started.
            if (clientLeaves)
            {
                // The id is free again: the same client is accepted, not refused as a duplicate.
                using var again = await Ws.ConnectAsync(port, "4");
                await StartedAsync<WebSocketBasedMultiplexedHubClient>();
            }
            await hub.CloseAsync();
        }
    }
}
