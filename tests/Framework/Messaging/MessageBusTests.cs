/*
 * Tests a request/response message bus by wiring two buses back to back through an in-memory pipe
 * pair, so a message the client sends is handed straight to the server's receive handler and the
 * other way round. BusesAsync builds and starts that pair. Each test then attaches handlers to bus
 * events or starts a target dispatcher on the server bus, sends requests from the client, and
 * checks the returned response or the exception raised. The dispatcher tests route requests by
 * target name to EchoTarget instances, whose names select normal, failing or blocking behaviour.
 * The tests share no state beyond the static serializer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SiteRemoteNG.Framework.Communication.Messaging;
using SiteRemoteNG.Framework.Communication.Net.Security;
using SiteRemoteNG.Framework.Communication.Web;
using SiteRemoteNG.Framework.Diagnostic;
using SiteRemoteNG.Framework.Serialization;
using Xunit;

// The tests await tasks they started themselves.
#pragma warning disable VSTHRD003

namespace Dralevio.Tests.Framework
{
    public class MessageBusTests
    {
        /// <summary>In-memory sender and receiver: what one end sends is raised on the other end's ReceivedAsync.</summary>
        public sealed class MemoryPipe : ISender<ArraySegment<byte>>, IReceiver<ArraySegment<byte>>
        {
            /// <summary>
            /// Pair sets this on both ends before either end is returned.
            /// </summary>
            private MemoryPipe peer;

            /// <summary>
            /// SendAsync does not check this. A test clears it and expects the bus to report
            /// NotConnectedException.
            /// </summary>
            public bool IsActive { get; set; } = true;

            /// <summary>
            /// When set, every SendAsync throws it synchronously, before any task is returned. The
            /// test expects the bus to wrap it in SendingFailedException.
            /// </summary>
            public Exception Failure { get; set; }

            public event Func<ArraySegment<byte>, Task> ReceivedAsync;

            /// <summary>
            /// Creates two linked ends, so that sending on one raises the other's ReceivedAsync.
            /// </summary>
            public static (MemoryPipe, MemoryPipe) Pair()
            {
                var a = new MemoryPipe();
                var b = new MemoryPipe { peer = a };
                a.peer = b;
                return (a, b);
            }

            public Task SendAsync(ArraySegment<byte> message)
            {
                if (Failure != null)
                {
                    throw Failure;
                }

                // Delivery is synchronous: the peer's handlers run inside this call. With no
                // handler, a completed task is returned. With several handlers, Invoke on the
                // multicast delegate returns only the last handler's task.
                return peer.ReceivedAsync?.Invoke(message) ?? Task.CompletedTask;
            }

            /// <summary>
            /// Select is lazy. Task.WhenAll enumerates it, which sends each segment in order and
            /// then waits for all of them.
            /// </summary>
            public Task SendAsync(IEnumerable<ArraySegment<byte>> messages) => Task.WhenAll(messages.Select(SendAsync));

            /// <summary>
            /// There is nothing to start or stop, because delivery happens within SendAsync.
            /// </summary>
            public Task StartReceivingAsync() => Task.CompletedTask;

            public Task StopReceivingAsync() => Task.CompletedTask;
        }

        /// <summary>Answers with the upper-cased data and the message address; "fail" throws; "slow" waits for the gate.</summary>
        public sealed class EchoTarget : ITarget<ISecurityContext, MessageContext, string, string>
        {
            public EchoTarget(string target) => Target = target;

            public string Target { get; }

            /// <summary>
            /// Counts the calls that reached HandleAsync, including failing and blocked ones. It is
            /// incremented atomically because several dispatches can run at once.
            /// </summary>
            public int Entered;

            /// <summary>
            /// Blocks every "slow" call until a test completes it. One gate serves all calls on the
            /// instance.
            /// </summary>
            public TaskCompletionSource<bool> Gate = new TaskCompletionSource<bool>();

            public async Task<string> HandleAsync(ISecurityContext context, MessageContext messageContext, string data, CancellationToken cancellationToken)
            {
                // The count is taken before the name checks, so a blocked call is visible to the
                // test while it waits.
                Interlocked.Increment(ref Entered);
                if (Target == "fail")
                {
                    throw new InvalidOperationException("target failed");
                }

                if (Target == "slow")
                {
                    await Gate.Task.ConfigureAwait(false);
                }

                // For data "ping" and address "addr" this gives "PING@addr". A null address
                // concatenates as empty, so data "a" gives "A@".
                return data.ToUpperInvariant() + "@" + messageContext.MessageAddress;
            }
        }

        /// <summary>
        /// Used by both buses unless a test passes its own serializer. It turns requests and
        /// responses into bytes using the default JSON text settings.
        /// </summary>
        private static readonly MessageBinarySerializer<MessageRequest, MessageResponse> Binary =
            new MessageBinarySerializer<MessageRequest, MessageResponse>(JsonTextSerializer.CreateDefault());

        /// <summary>
        /// Returns both buses already started, plus the client's pipe so a test can make the
        /// client's sending side inactive or failing. A null serializer falls back to Binary on
        /// both ends, which must agree on the format.
        /// </summary>
        private static async Task<(MessageBus client, MessageBus server, MemoryPipe clientPipe)> BusesAsync(IBinarySerializer<Message> serializer = null)
        {
            var (clientPipe, serverPipe) = MemoryPipe.Pair();
            var client = new MessageBus(NullLoggerFactory.Default, clientPipe, clientPipe, serializer ?? Binary);
            var server = new MessageBus(NullLogger.Logger, serverPipe, serverPipe, serializer ?? Binary);
            await client.StartAsync();
            await server.StartAsync();
            return (client, server, clientPipe);
        }

        [Fact]
        public async Task RequestCompletesWithTheResponseOfItsIdAndEventsFire()
        {
            var (client, server, _) = await BusesAsync();
            var events = new ConcurrentQueue<string>();
            // Replies with a response built from the request, so the client can match it by id.
            server.RequestReceivedAsync += async r => await server.SendAsync(MessageResponse.Create(r, MessageResponseStatus.Ok, "pong:" + r.Content));
            client.MessageSentAsync += m => { events.Enqueue("sent " + m.Id); return Task.CompletedTask; };
            client.MessageReceivedAsync += m => { events.Enqueue("received " + m.Id); return Task.CompletedTask; };
            client.RequestResponseProcessedAsync += (q, r, t) => { events.Enqueue("processed " + q.Id + "/" + r.Id); return Task.CompletedTask; };
            // A failing handler is isolated from the bus and the other handlers.
            client.MessageSentAsync += m => throw new InvalidOperationException();

            // The awaited task completes with the response that has the same id, 7 here.
            MessageResponse response = await client.SendAsync(new MessageRequest(7, "h", null, "svc", "ping"));

            Assert.Equal((7, MessageResponseStatus.Ok, "pong:ping"), (response.Id, response.Status, response.Content));
            // The events are sorted because they need not arrive in a fixed order. Sorted, they
            // read processed, received, sent.
            Assert.Equal(new[] { "processed 7/7", "received 7", "sent 7" }, events.OrderBy(e => e));
            await client.CloseAsync();
            await server.CloseAsync();
        }

        [Fact]
        public async Task NonOkStatusRaisesServerException()
        {
            var (client, server, _) = await BusesAsync();
            bool processed = false;
            server.RequestReceivedAsync += r => server.SendAsync(MessageResponse.Create(r, MessageResponseStatus.NotFound, "nothing"));
            client.RequestResponseProcessedAsync += (q, r, t) => { processed = true; return Task.CompletedTask; };

            // A status other than Ok surfaces as a ServerException carrying the status and
            // content, not as a returned response.
            var ex = await Assert.ThrowsAsync<ServerException>(() => client.SendAsync(new MessageRequest(1, null, null, "svc")));

            // The cast gives both tuples the same type, so Assert.Equal compares them field by
            // field.
            Assert.Equal((MessageResponseStatus.NotFound, (object)"nothing"), (ex.Status, ex.Content));
            // The processed event still fires even though the request ends in an exception.
            Assert.True(processed);
        }

        [Fact]
        public async Task UnansweredRequestTimesOutWhenItsIdIsReused()
        {
            var (client, server, _) = await BusesAsync();
            var received = new List<MessageRequest>();
            // The server records requests but never answers them. Only a reused id or an explicit
            // reply ends a wait.
            server.RequestReceivedAsync += r => { received.Add(r); return Task.CompletedTask; };
            var timedOut = new List<int>();
            client.ResponseTimedOutAsync += r => { timedOut.Add(r.Id); return Task.CompletedTask; };

            Task<MessageResponse> first = client.SendAsync(new MessageRequest(3, null, null, "svc", "1"));
            Task<MessageResponse> second = client.SendAsync(new MessageRequest(3, null, null, "svc", "2"));

            // The older wait gives way to the new request with the same id, which still gets its answer.
            await Assert.ThrowsAsync<ResponseTimedOutException>(() => first);
            // The timeout event fires once, for the displaced first request.
            Assert.Equal(new[] { 3 }, timedOut);
            // received[1] is the second request. Answering it completes the second task with
            // content "second".
            await server.SendAsync(MessageResponse.Create(received[1], MessageResponseStatus.Ok, "second"));
            Assert.Equal("second", (await second).Content);
        }

        [Fact]
        public async Task StoppingAbortsAPendingRequest()
        {
            var (client, _, _) = await BusesAsync();

            // No server handler is attached, so this request is never answered.
            Task<MessageResponse> pending = client.SendAsync(new MessageRequest(1, null, null, "svc"));
            // Stopping the client bus while a request waits fails that request.
            await client.StopAsync();

            await Assert.ThrowsAsync<SiteRemoteNG.Framework.Communication.Messaging.SendingFailedException>(() => pending);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task UnusableSenderFailsTheRequest(bool inactive)
        {
            var (client, _, pipe) = await BusesAsync();
            // When inactive is true, IsActive is false and there is no Failure. When it is false,
            // the pipe is active but every send throws the IOException.
            pipe.IsActive = !inactive;
            pipe.Failure = inactive ? null : new IOException("down");

            // ThrowsAnyAsync accepts subclasses, so both cases are first checked as
            // MessageBusException and then by exact type below.
            Exception ex = await Assert.ThrowsAnyAsync<MessageBusException>(() => client.SendAsync(new MessageRequest(1, null, null, "svc")));

            if (inactive)
            {
                Assert.IsType<NotConnectedException>(ex);
            }
            else
            {
                Assert.IsType<SiteRemoteNG.Framework.Communication.Messaging.SendingFailedException>(ex);
                // A throwing sender is wrapped, and the original exception is kept as
                // InnerException.
                Assert.IsType<IOException>(ex.InnerException);
            }
        }

        /// <summary>
        /// Registers a single target with the s =&gt; s function and the value 2, which the busy
        /// test treats as the concurrency limit. It then starts a dispatcher on the server bus that
        /// picks targets by the request's target name and answers through the given factory. The
        /// start task is returned so the caller can wait for the dispatcher to be running.
        /// </summary>
        private static Task StartDispatcherAsync(MessageBus server, IMessageResponseFactory<MessageRequest, MessageResponse> factory, EchoTarget target)
        {
            var registry = new TargetRegistry();
            registry.Register(target, s => s, 2);
            return new TargetDispatcher<MessageRequest, MessageResponse>(
                server, JsonTextSerializer.CreateDefault(), new NeutralSecurityContext(), new TargetSelectorByName(registry),
                factory, null, TaskScheduler.Default, null).StartAsync();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task DispatcherAnswersFromRegisteredTargets(bool withOwner)
        {
            // Wraps Binary so that messages can carry owner info alongside the request or
            // response.
            var owner = new MessageWithOwnerInfoSerializer(JsonTextSerializer.CreateDefault(), Binary);
            var (client, server, _) = await BusesAsync(withOwner ? owner : null);
            // The response factory matches the serializer: the owner variant copies the request's
            // owner into the response.
            await StartDispatcherAsync(server, withOwner ? new MessageResponseWithOwnerInfoFactory<UserInfo>() : (IMessageResponseFactory<MessageRequest, MessageResponse>)new MessageResponseFactory(), new EchoTarget("echo"));
            var request = new MessageRequest(9, null, "addr", "echo", "ping");

            // With owner info, the request is wrapped together with a user whose name is checked
            // on the response.
            MessageResponse response = await client.SendAsync(withOwner ? new MessageRequestWithOwnerInfo<UserInfo>(request, new UserInfo { Name = "u" }) : request);

            // The target returns PING@addr, and the dispatcher sends it back JSON-encoded, hence
            // the quotes.
            Assert.Equal((9, MessageResponseStatus.Ok, "\"PING@addr\""), (response.Id, response.Status, response.Content));
            // Without owner info the response is a plain MessageResponse. The as cast then gives
            // null, and the name compared is null.
            Assert.Equal(withOwner ? "u" : null, (response as MessageResponseWithOwnerInfo<UserInfo>)?.OwnerInfo.Name);
        }

        [Theory]
        [InlineData("missing", MessageResponseStatus.NotFound)]
        [InlineData("fail", MessageResponseStatus.Error)]
        public async Task DispatcherAnswersNotFoundAndError(string target, MessageResponseStatus status)
        {
            var (client, server, _) = await BusesAsync();
            // Only "fail" is registered. "missing" finds no target and gives NotFound, while
            // "fail" throws inside the target and gives Error.
            await StartDispatcherAsync(server, new MessageResponseFactory(), new EchoTarget("fail"));

            var ex = await Assert.ThrowsAsync<ServerException>(() => client.SendAsync(new MessageRequest(1, null, null, target, "x")));

            Assert.Equal(status, ex.Status);
        }

        [Fact]
        public async Task DispatcherAnswersBusyOverMaxConcurrency()
        {
            var (client, server, _) = await BusesAsync();
            var slow = new EchoTarget("slow");
            // The factory's function supplies the content of Busy responses, checked as "later"
            // below.
            await StartDispatcherAsync(server, new MessageResponseFactory(() => "later"), slow);

            // With maxConcurrency 2 two concurrent requests run; the third is over the limit.
            Task<MessageResponse>[] running = { client.SendAsync(new MessageRequest(1, null, null, "slow", "a")), client.SendAsync(new MessageRequest(2, null, null, "slow", "b")) };
            // Waits up to 5 s until both calls are inside the target and blocked on the gate.
            // Volatile.Read sees the Interlocked increments.
            SpinWait.SpinUntil(() => Volatile.Read(ref slow.Entered) == 2, 5000);
            // Sent while both slots are held, so it is answered Busy right away instead of being
            // queued.
            var busy = await Assert.ThrowsAsync<ServerException>(() => client.SendAsync(new MessageRequest(3, null, null, "slow", "c")));
            // Opening the gate lets the two blocked calls finish.
            slow.Gate.SetResult(true);

            Assert.Equal((MessageResponseStatus.Busy, (object)"later"), (busy.Status, busy.Content));
            // The requests carry no address, so "a" and "b" come back as A@ and B@, JSON-quoted.
            Assert.Equal(new[] { "\"A@\"", "\"B@\"" }, (await Task.WhenAll(running)).Select(r => r.Content));
        }

        [Fact]
        public void OwnerInfoFactoryKeepsTheOwnerAndRejectsPlainRequests()
        {
            var factory = new MessageResponseWithOwnerInfoFactory<MachineInfo>();
            var machine = new MachineInfo { Id = 4 };

            // Builds an error response from a request that carries a machine owner.
            var response = factory.Create(new MessageRequestWithOwnerInfo<MachineInfo>(2, null, "a", "t", null, machine), MessageResponseStatus.Error, "c", new Exception("e"));

            var typed = Assert.IsType<MessageResponseWithOwnerInfo<MachineInfo>>(response);
            // Id, address and target are copied from the request. Status, content and the
            // exception come from the Create call.
            Assert.Equal((2, "a", "t", MessageResponseStatus.Error, "c", "e"), (typed.Id, typed.Address, typed.Target, typed.Status, typed.Content, typed.Exception.Message));
            // The owner object is the same instance, not a copy.
            Assert.Same(machine, typed.OwnerInfo);
            // A request without owner info is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => factory.Create(new MessageRequest(2, null, null, "t"), MessageResponseStatus.Ok));
        }
    }
}
