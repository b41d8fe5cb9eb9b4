/*
 * Correlates requests with their responses over a byte-level sender and receiver, matching them by
 * message Id. SendAsync for a request registers a TaskCompletionSource in sentMessages, serializes
 * and sends the message, then waits up to MessageTimeout or until StopCancellationToken fires.
 * Receiver_ReceivedAsync is attached to the receiver on start and detached on stop; it
 * deserializes incoming bytes and either completes the waiting source for a response or raises
 * RequestReceivedAsync for anything else. SendAsync for a response only serializes and sends,
 * without waiting. Waiting callers get their responses only while the bus is started.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft;
using Microsoft.VisualStudio.Threading;
using SiteRemoteNG.Framework.Diagnostic;
using SiteRemoteNG.Framework.Processing;
using SiteRemoteNG.Framework.Serialization;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
    public class Bus<TRequest, TResponse> : ProcessorWithCancellationToken, IBus<TRequest, TResponse>
        where TRequest : MessageRequest
        where TResponse : MessageResponse
    {
        private const string LogFacility = "Framework.Messaging.Bus";
        /// <summary>
        /// Time limit for a response after the request is sent. When it is exceeded,
        /// ResponseTimedOutAsync handlers run and the caller gets ResponseTimedOutException.
        /// </summary>
        private static readonly TimeSpan MessageTimeout = TimeSpan.FromMinutes(1.0);

        private readonly IBinarySerializer<Message> messageSerializer;
        private readonly IReceiver<ArraySegment<byte>> receiver;
        private readonly ISender<ArraySegment<byte>> sender;

        public Bus(
            ILoggerFactory loggerFactory,
            ISender<ArraySegment<byte>> sender,
            IReceiver<ArraySegment<byte>> receiver,
            IBinarySerializer<Message> messageSerializer)
            : this(
                loggerFactory.Create(Bus<TRequest, TResponse>.LogFacility),
                sender, receiver, messageSerializer)
        {
        }

        public Bus(
            ILogger logger,
            ISender<ArraySegment<byte>> sender,
            IReceiver<ArraySegment<byte>> receiver,
            IBinarySerializer<Message> messageSerializer)
            : base(logger)
        {
            Requires.NotNull(sender, nameof(sender));
            Requires.NotNull(receiver, nameof(receiver));
            Requires.NotNull(messageSerializer, nameof(messageSerializer));
            Requires.NotNull(logger, nameof(logger));

            this.Log = logger;
            this.sender = sender;
            this.receiver = receiver;
            this.messageSerializer = messageSerializer;
        }

        /// <summary>
        /// All events are raised through SafeWhenInvokeAll. RequestResponseProcessedAsync gets the
        /// total time, measured from before serialization to the arrival of the response.
        /// </summary>
        public event Func<TRequest, TResponse, TimeSpan, Task> RequestResponseProcessedAsync;
        public event Func<TRequest, Task> ResponseTimedOutAsync;
        public event Func<Message, Task> MessageSentAsync;
        public event Func<Message, Task> MessageReceivedAsync;
        public event Func<TRequest, Task> RequestReceivedAsync;

        /// <summary>
        /// Reflects only the sender's state. SendAsync for a request throws NotConnectedException
        /// when this is false.
        /// </summary>
        public bool IsActive
        {
            get { return this.sender.IsActive; }
        }

        /// <summary>
        /// Pending requests keyed by message Id. The entry is added before the bytes go out, so a
        /// response that arrives quickly still finds its waiter. SendAsync removes the entry in its
        /// finally block.
        /// </summary>
        private ConcurrentDictionary<int, TaskCompletionSource<TResponse>> sentMessages = new ConcurrentDictionary<int, TaskCompletionSource<TResponse>>();

        public async Task<TResponse> SendAsync(TRequest message)
        {
            Requires.NotNull(message, nameof(message));

            if (!this.IsActive)
            {
                throw new NotConnectedException("Message bus is not connected");
            }

            var messageBlock = new TaskCompletionSource<TResponse>();
            // If the same Id already holds a slot, the newer request takes it over and the earlier
            // waiter is failed with TimeoutException. For example, with two overlapping sends
            // using Id 5, the first caller's wait ends in the TimeoutException path and it gets
            // ResponseTimedOutException. The second caller then waits for the response.
            if (!this.sentMessages.TryAdd(message.Id, messageBlock))
            {
                TaskCompletionSource<TResponse> previousMessageBlock;
                if (this.sentMessages.TryRemove(message.Id, out previousMessageBlock))
                {
                    previousMessageBlock.SetException(new TimeoutException());
                }

                // Another send with the same Id can still claim the slot between the removal and
                // this add. In that case the current request fails before anything is sent.
                if (!this.sentMessages.TryAdd(message.Id, messageBlock))
                {
                    throw new SendingFailedException("Failed to add to queue.");
                }
            }

            Stopwatch swTotal = Stopwatch.StartNew();
            try
            {
                using (var writer = new StringWriter())
                {
                    ArraySegment<byte> request = this.messageSerializer.Serialize(message as Message);
                    await this.sender.SendAsync(request).ConfigureAwait(false);
                    await this.OnMessageSentAsync(message as Message).ConfigureAwait(false);

                    var sw = Stopwatch.StartNew();

                    LogWriteTraceDebug("Sent message [{0}]\n{1}", "Sent message [{0}]", message, message.Content);

                    // This completes when Receiver_ReceivedAsync sets the result. If that does not
                    // happen within MessageTimeout, the wait ends in the TimeoutException catch.
                    // If StopCancellationToken is cancelled, it ends in the
                    // OperationCanceledException catch.
                    TResponse response = await messageBlock.Task.WithTimeout(MessageTimeout)
                        .WithCancellation(StopCancellationToken)
                        .ConfigureAwait(false);

                    sw.Stop();

                    swTotal.Stop();

                    this.Log.Trace("Got message [{0}]. Wait time: {1}.", response, sw.Elapsed);

                    // Handlers are notified before the status check, so they also see responses
                    // whose status is not Ok.
                    await this.OnMessageRequestResponseProcessedAsync(message, response, swTotal.Elapsed).ConfigureAwait(false);

                    if (response.Status != MessageResponseStatus.Ok)
                    {
                        this.Log.Info("Failed to send request. Server error '{1}'. Response  [{0}]", response, response.Status);
                        // A non-Ok status becomes a ServerException carrying the status and
                        // content. The catch below rethrows it as is, so it is not wrapped into
                        // SendingFailedException.
                        throw new ServerException(response.Status, response.Content);
                    }

                    return response;
                }
            }
            catch (OperationCanceledException)
            {
                throw new SendingFailedException("Operation was aborted");
            }
            catch (TimeoutException)
            {
                // This path is also reached when a newer request with the same Id displaced this
                // one. Handlers run before the exception reaches the caller.
                await this.ResponseTimedOutAsync.SafeWhenInvokeAll(message).ConfigureAwait(false);
                throw new ResponseTimedOutException(message.ToString());
            }
            catch (ServerException)
            {
                throw;
            }
            catch (Exception ex)
            {
                this.Log.Info(ex, "Failed to send request [{0}]", message);
                // Any other failure, such as one from the serializer or the sender, is wrapped
                // with the original kept as the inner exception.
                throw new SendingFailedException($"Failed to send request. Exception: {ex.Message}", ex);
            }
            finally
            {
                // The slot is always freed, unless a newer request with the same Id has taken it.
                // If the wait was left unfinished, it is cancelled so nothing stays pending.
                ((ICollection<KeyValuePair<int, TaskCompletionSource<TResponse>>>)this.sentMessages).Remove(new KeyValuePair<int, TaskCompletionSource<TResponse>>(message.Id, messageBlock));
                if (messageBlock != null && !messageBlock.Task.IsCompleted)
                {
                    // Operation was aborted
                    messageBlock.TrySetCanceled();
                }
            }
        }

        /// <summary>
        /// Sends a reply without registering or waiting for anything. Failures are logged and
        /// rethrown unchanged.
        /// </summary>
        public async Task SendAsync(TResponse message)
        {
            Requires.NotNull(message, nameof(message));

            try
            {
                using (var writer = new StringWriter())
                {
                    ArraySegment<byte> response = this.messageSerializer.Serialize(message as Message);
                    await this.sender.SendAsync(response).ConfigureAwait(false);

                    this.LogWriteTraceDebug("Sent response [{0}]. \n {1}", "Sent response [{0}].", message, message.Content);

                    await this.OnMessageSentAsync(message as Message).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                this.Log.Info(ex, "Failed to send response [{0}]", message);
                throw;
            }
        }

        /// <summary>
        /// With trace enabled, the trace format is used, which in the callers here also prints the
        /// second argument, the message content. Otherwise the debug format is used; it refers only
        /// to the first argument, so the content is left out of the log.
        /// </summary>
        private void LogWriteTraceDebug(string traceStr, string debugStr, params object[] args)
        {
            if (this.Log.IsTraceEnabled)
            {
                this.Log.Trace(traceStr, args);
            }
            else
            {
                this.Log.Debug(debugStr, args);
            }
        }

        protected override async Task OnStartAsync()
        {
            this.Log.Debug("Start receiver...");
            // The handler is attached before receiving starts, so it gets data delivered from the
            // first moment.
            this.receiver.ReceivedAsync += this.Receiver_ReceivedAsync;
            await this.receiver.StartReceivingAsync().ConfigureAwait(false);
            this.Log.Debug("Started.");
        }

        protected override async Task OnStopAsync()
        {
            this.Log.Debug("Stop receiver...");
            await this.receiver.StopReceivingAsync().ConfigureAwait(false);
            this.receiver.ReceivedAsync -= this.Receiver_ReceivedAsync;
            this.Log.Debug("Stopped.");
        }

        protected virtual Task OnMessageReceivedAsync(Message message)
        {
            return this.MessageReceivedAsync.SafeWhenInvokeAll(message);
        }

        protected virtual Task OnMessageSentAsync(Message message)
        {
            return this.MessageSentAsync.SafeWhenInvokeAll(message);
        }

        protected virtual Task OnMessageRequestResponseProcessedAsync(TRequest message, TResponse response, TimeSpan duration)
        {
            return this.RequestResponseProcessedAsync.SafeWhenInvokeAll(message, response, duration);
        }

        /// <summary>
        /// The receiver calls this for each incoming chunk of bytes. Every deserialized message is
        /// stamped with its UTC arrival time and passed to MessageReceivedAsync handlers before it
        /// is routed.
        /// </summary>
        private async Task Receiver_ReceivedAsync(ArraySegment<byte> data)
        {
            try
            {
                Message message = this.messageSerializer.Deserialize(data);
                message.ReceivedDate = DateTimeOffset.UtcNow;

                this.LogWriteTraceDebug("Received message: {0}. Content:\n{1}", "Received message: {0}.", message, message.Content);

                await this.OnMessageReceivedAsync(message as Message).ConfigureAwait(false);

                // A response completes the waiter registered under its Id, and the entry stays in
                // place for SendAsync to remove. If there is no waiter, for example after the
                // sender timed out and freed the slot, the response is only logged as a warning.
                if (message is TResponse)
                {
                    TaskCompletionSource<TResponse> pendingRequest;
                    if (this.sentMessages.TryGetValue(message.Id, out pendingRequest))
                    {
                        pendingRequest.SetResult(message as TResponse);
                    }
                    else
                    {
                        this.Log.Warn("Unknown message response. Message: {0}", message);
                    }
                }
                else
                {
                    await this.RequestReceivedAsync.SafeWhenInvokeAll(message as TRequest).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                this.Log.Error(ex, "Failed to process the message. Exception: {0}", ex.Message);
            }
        }
    }
}
