/*
 * Exercises the data-source pipeline. A StringProcessor takes strings from registered QueueSource
 * instances, sends each one through a FakeBus, and hands the reply or the failure back to the
 * source and to the DataSourceProcessedAsync event. FakeBus records when each target was sent, so
 * the failure test can measure how long the processing loop waited between two sources. Within
 * bounds every await, so a stalled pipeline fails the test after five seconds instead of hanging
 * it. The last test checks DelayStrategy's pacing on its own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using SiteRemoteNG.Framework.Communication.Messaging;
using SiteRemoteNG.Framework.DataSource;
using SiteRemoteNG.Framework.Diagnostic;
using SiteRemoteNG.Framework.Serialization;
using Xunit;
using SendingFailedException = SiteRemoteNG.Framework.DataSource.SendingFailedException;

namespace Dralevio.Tests.Framework
{
    public class DataSourceTests
    {
        /// <summary>Bus that answers each request through a function (which may throw, as the real bus does).</summary>
        public sealed class FakeBus : IMessageBus
        {
            /// <summary>
            /// Produces the reply for each request. An exception thrown here surfaces as a faulted
            /// task from SendAsync, because the call runs inside Task.Run.
            /// </summary>
            private readonly Func<MessageRequest, MessageResponse> answer;
            /// <summary>
            /// Holds the time of the latest send per target, measured from the bus's creation; a
            /// second send to the same target overwrites the first.
            /// </summary>
            public readonly ConcurrentDictionary<string, TimeSpan> SentAt = new ConcurrentDictionary<string, TimeSpan>();
            private readonly Stopwatch clock = Stopwatch.StartNew();

            public FakeBus(Func<MessageRequest, MessageResponse> answer) { this.answer = answer; }

            public Task<MessageResponse> SendAsync(MessageRequest request)
            {
                // Stamped before the answer runs, so the value marks when the processor handed the
                // request over, not when the reply came back.
                SentAt[request.Target] = clock.Elapsed;
                return Task.Run(() => answer(request));
            }

            public Task SendAsync(MessageResponse response) => Task.CompletedTask;
#pragma warning disable 67
            /// <summary>
            /// These events exist only to satisfy IMessageBus; the fake never raises any of them.
            /// </summary>
            public event Func<MessageRequest, MessageResponse, TimeSpan, Task> RequestResponseProcessedAsync;
            public event Func<MessageRequest, Task> ResponseTimedOutAsync;
            public event Func<Message, Task> MessageSentAsync;
            public event Func<Message, Task> MessageReceivedAsync;
            public event Func<MessageRequest, Task> RequestReceivedAsync;
#pragma warning restore 67
            public bool IsActive => true;
            public Task StartAsync() => Task.CompletedTask;
            public Task StopAsync() => Task.CompletedTask;
            public bool IsRunning => true;
        }

        /// <summary>Source sending its queued strings once each; Outcome gets the reply or the reported exception.</summary>
        public sealed class QueueSource : DelayedDataSource<string, string>
        {
            private readonly Queue<string> items;
            /// <summary>
            /// Completed by whichever callback fires first, with either the reply string or the
            /// exception; TrySetResult ignores any later outcome.
            /// </summary>
            public readonly TaskCompletionSource<object> Outcome = new TaskCompletionSource<object>();

            /// <summary>
            /// The strategy uses a 1 ms interval with an immediate first sending. The last base
            /// argument is true only when items were given.
            /// </summary>
            public QueueSource(string target, params string[] items)
                : base(NullLogger.Logger, target, new DelayStrategy(TimeSpan.FromMilliseconds(1), true), items.Length > 0)
            {
                this.items = new Queue<string>(items);
                Target = target;
            }

            public override string Target { get; }
            public override string Address => "addr";
            public override Type GetResultType() => typeof(string);
            public override void DataProcessed(string resultData) => Outcome.TrySetResult(resultData);
            public override void DataProcessingFailed(TargetException ex) => Outcome.TrySetResult(ex);
            public override void DataSendingFailed(SendingFailedException ex) => Outcome.TrySetResult(ex);

            public override bool TryGetData(out string data)
            {
                // Callers must ask only while the source reports data, since Queue.Dequeue throws
                // on an empty queue.
                data = items.Dequeue();
                // After the last item the source reports no data, so each string is sent only
                // once.
                UpdateHasData(items.Count > 0);
                return true;
            }
        }

        public sealed class StringProcessor : DataSourceProcessor<string, string>
        {
            public StringProcessor(IMessageBus bus, ISendingPolicy policy)
                : base(NullLogger.Logger, bus, JsonTextSerializer.CreateDefault(), policy, TaskScheduler.Default) { }

            /// <summary>
            /// The string itself becomes the request content and is JSON-serialized on the way,
            /// which is why the first test sees "\"ping\"" in Content.
            /// </summary>
            protected override object TransformToMessageRequestContentObject(IDataSource<string, string> source, string sourceData) => sourceData;
            protected override Type GetMessageResponseContentType(IDataSource<string, string> source) => typeof(string);
            protected override string GetMessageTarget(IDataSource<string, string> source) => source.Target;
            protected override string GetMessageAddress(IDataSource<string, string> source) => source.Address;
            /// <summary>
            /// The data doubles as the hint, so the bus sees "ping" unquoted in Hint.
            /// </summary>
            protected override string GetMessageHint(string data) => data;

            /// <summary>
            /// Casts and always succeeds, because the response content type declared above is
            /// string.
            /// </summary>
            protected override bool TryTransformToDataResultObject(IDataSource<string, string> source, object result, out TargetException ex, out string dataResult)
            {
                ex = null;
                dataResult = (string)result;
                return true;
            }
        }

        /// <summary>
        /// Races the task against a delay; Assert.Same fails when the delay finishes first. The
        /// second await then passes on the task's result or its exception. NsqTests uses it too.
        /// </summary>
        internal static async Task<T> Within<T>(Task<T> task, int ms = 5000)
        {
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(ms)));
            return await task;
        }

        [Fact]
        public async Task ProcessorSendsSourceDataAndHandsReplyToSource()
        {
            var json = JsonTextSerializer.CreateDefault();
            // The reply echoes hint, address and content. For the source "ping" it is
            // "re:ping|addr|\"ping\"", serialized as JSON so the processor can read it back as a
            // string.
            var bus = new FakeBus(r => MessageResponse.Create(r, MessageResponseStatus.Ok, json.Serialize("re:" + r.Hint + "|" + r.Address + "|" + r.Content)));
            var source = new QueueSource("t1", "ping");
            var processed = new TaskCompletionSource<DataSourceProcessedEventArgs>();
            // Every policy delay is zero, so nothing holds the send back.
            var processor = new StringProcessor(bus, new SendingPolicy(TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero));
            processor.Register(source);
            processor.DataSourceProcessedAsync += e => { processed.TrySetResult(e); return Task.CompletedTask; };

            await processor.StartAsync();
            // The source and the event must both carry the same reply text.
            Assert.Equal("re:ping|addr|\"ping\"", await Within(source.Outcome.Task));
            var args = await Within(processed.Task);
            await processor.CloseAsync();

            Assert.False(args.Failed);
            Assert.Equal("re:ping|addr|\"ping\"", args.ResponseData);
        }

        /// <summary>
        /// Source "a" fails, then "b" is sent. NotFound and Busy block only "a", so "b" goes at once although
        /// the failure delay is 10 s; Error and a bus failure delay the whole loop by the policy's failure delay.
        /// </summary>
        [Theory]
        [InlineData(MessageResponseStatus.NotFound, typeof(TargetException), true)]
        [InlineData(MessageResponseStatus.Busy, typeof(SendingFailedException), true)]
        [InlineData(MessageResponseStatus.Error, typeof(TargetException), false)]
        [InlineData((MessageResponseStatus)0, typeof(SendingFailedException), false)]
        public async Task FailureIsReportedAndBlocksSourceOrDelaysLoop(MessageResponseStatus status, Type reported, bool blocks)
        {
            // Only "b" is answered. Every request to "a" fails, either with the chosen status or,
            // for status 0, with a bus exception.
            var bus = new FakeBus(r =>
            {
                if (r.Target == "b") return MessageResponse.Create(r, MessageResponseStatus.Ok, "\"ok\"");
                if (status == 0) throw new NotConnectedException("down");
                throw new ServerException(status, null);
            });
            // In the blocking cases a 10 s failure delay is longer than Within's 5 s limit, so "b"
            // arriving in time proves the loop was not delayed. Otherwise 300 ms is short enough
            // to wait out and long enough to measure.
            var failDelay = blocks ? TimeSpan.FromSeconds(10) : TimeSpan.FromMilliseconds(300);
            var processor = new StringProcessor(bus, new SendingPolicy(TimeSpan.Zero, failDelay, failDelay, failDelay, failDelay));
            var a = new QueueSource("a", "x");
            var b = new QueueSource("b", "y");
            // The gap check expects "a" to be sent before "b", in registration order, so that
            // SentAt holds both keys.
            processor.Register(a);
            processor.Register(b);
            var failed = new TaskCompletionSource<DataSourceProcessedEventArgs>();
            // Only a's event is kept; otherwise b's success could complete the task first.
            processor.DataSourceProcessedAsync += e => { if (e.Source == a) failed.TrySetResult(e); return Task.CompletedTask; };

            await processor.StartAsync();
            Assert.IsType(reported, await Within(a.Outcome.Task));
            Assert.Equal("ok", await Within(b.Outcome.Task));
            var args = await Within(failed.Task);
            await processor.CloseAsync();

            Assert.True(args.Failed);
            Assert.IsType(reported, args.Exception);
            var gap = bus.SentAt["b"] - bus.SentAt["a"];
            if (!blocks)
            {
                // 280 ms rather than 300 leaves 20 ms of slack for clock resolution; a gap
                // measured as 295 ms still passes.
                Assert.True(gap >= TimeSpan.FromMilliseconds(280), "loop was not delayed: " + gap);
            }
        }

        [Fact]
        public void DelayStrategyPacesPacketsAfterDataRunsOut()
        {
            var minute = TimeSpan.FromMinutes(1);
            var immediate = new DelayStrategy(minute, firstSendingImmediately: true);
            // With no data yet, the next packet is a full interval away.
            Assert.Equal(minute, immediate.NextPacketTime);
            immediate.SetDataState(true);
            // Data present for the first time goes out at once, because firstSendingImmediately is
            // true.
            Assert.Equal(TimeSpan.Zero, immediate.NextPacketTime);
            immediate.SetDataState(false);
            // Once data has run out and returns, the next packet waits about one interval again.
            // The 5 s lower bound allows for time passing between the calls.
            immediate.SetDataState(true);
            Assert.InRange(immediate.NextPacketTime, minute - TimeSpan.FromSeconds(5), minute);

            var paced = new DelayStrategy(minute, firstSendingImmediately: false);
            // Without an immediate first sending, even the first data waits about a minute.
            paced.SetDataState(true);
            Assert.InRange(paced.NextPacketTime, minute - TimeSpan.FromSeconds(5), minute);
        }
    }
}
