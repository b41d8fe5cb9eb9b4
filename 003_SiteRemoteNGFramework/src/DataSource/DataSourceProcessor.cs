/*
 * Runs a background loop that takes data from registered sources and wraps each item in a
 * MessageRequest sent over the message bus. The response, or the failure, is reported back to the
 * source and to DataSourceProcessedAsync subscribers. Subclasses supply the request content, the
 * response type, the conversion to a result, and the address, target and hint. OnStartAsync
 * launches the loop on the given scheduler with the stop token, and OnStopAsync returns the loop's
 * task. While the bus is inactive the loop backs off; when no unblocked source has data it waits
 * for a change or the next change time. The sending policy sets the delay after each success or
 * failure.
 */
using Microsoft;
using Microsoft.VisualStudio.Threading;
using SiteRemoteNG.Framework.Communication.Messaging;
using SiteRemoteNG.Framework.Diagnostic;
using SiteRemoteNG.Framework.Processing;
using SiteRemoteNG.Framework.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace SiteRemoteNG.Framework.DataSource
{
    public abstract class DataSourceProcessor<TData, TResult> : ProcessorWithCancellationToken, IDataSourceRegistry<TData, TResult>, IEnumerable<IDataSource<TData, TResult>>
    {
        /// <summary>
        /// Static, so each closed generic type keeps one counter shared by all its instances. Ids
        /// start at 1 and are taken with Interlocked.Increment, which wraps to int.MinValue on
        /// overflow.
        /// </summary>
        private static int MessageId;

        private readonly IMessageBus bus;
        private readonly DataSourceCollection<TData, TResult> dataSources = new DataSourceCollection<TData, TResult>();
        private readonly ISendingPolicy seindingPolicy;
        private readonly ITextSerializer messageBodySerializer;

        /// <summary>
        /// Holds the loop's task between start and stop.
        /// </summary>
        private Task runningTask;

        private readonly TaskScheduler schedular;

        protected DataSourceProcessor(string logFacility,
            ILoggerFactory loggerFactory,
            IMessageBus bus,
            ITextSerializer dataSerializer,
            ISendingPolicy sendingPolicy,
            TaskScheduler schedular)
            : this(loggerFactory.Create(logFacility), bus, dataSerializer, sendingPolicy, schedular)
        { }

        protected DataSourceProcessor(ILogger logger,
            IMessageBus bus,
            ITextSerializer dataSerializer,
            ISendingPolicy sendingPolicy,
            TaskScheduler schedular)
            : base(logger)
        {
            Requires.NotNull(bus, nameof(bus));
            Requires.NotNull(dataSerializer, nameof(dataSerializer));
            Requires.NotNull(sendingPolicy, nameof(sendingPolicy));
            Requires.NotNull(logger, nameof(logger));
            Requires.NotNull(schedular, nameof(schedular));

            Log = logger;
            this.messageBodySerializer = dataSerializer;
            this.bus = bus;
            this.seindingPolicy = sendingPolicy;
            this.schedular = schedular;
        }

        public void Register(IDataSource<TData, TResult> packetSource)
        {
            Requires.NotNull(packetSource, nameof(packetSource));
            Requires.Argument(packetSource != null, nameof(packetSource), "Unexpected data source type");
            dataSources.Add(packetSource);
        }

        protected override async Task OnStartAsync()
        {
            // StartNew with an async lambda returns a Task<Task>; awaiting it gives the inner
            // task, so runningTask represents the whole loop and not just its first synchronous
            // part.
            runningTask = await Task
                .Factory
                .StartNew(() => ProcessDataSourcesAsync(StopCancellationToken), StopCancellationToken, TaskCreationOptions.DenyChildAttach, schedular)
                .ConfigureAwait(continueOnCapturedContext: false);

            Log.Debug("Started.");
        }

        protected override Task OnStopAsync()
        {
            Log.Debug("Stopping....");
            // The loop exits once StopCancellationToken is cancelled; the task returned here
            // completes after it has unregistered its change listener.
            var res = runningTask;
            runningTask = null;
            return res;
        }

        public override async Task CloseAsync()
        {
            // Sources are disposed only after the base close has finished.
            await base.CloseAsync().ConfigureAwait(continueOnCapturedContext: false);
            dataSources.SafeDispose();
        }

        /// <summary>
        /// Subclass hooks: build request content from the source's data, name the type the response
        /// body is deserialized into, and turn that object into a TResult, or return false with a
        /// TargetException.
        /// </summary>
        protected abstract object TransformToMessageRequestContentObject(IDataSource<TData, TResult> source, TData sourceData);
        protected abstract Type GetMessageResponseContentType(IDataSource<TData, TResult> source);
        protected abstract bool TryTransformToDataResultObject(IDataSource<TData, TResult> source, object result, out TargetException ex, out TResult dataResult);

        /// <summary>
        /// Address and target come from the source, while the hint comes from the data item.
        /// </summary>
        protected abstract string GetMessageTarget(IDataSource<TData, TResult> source);
        protected abstract string GetMessageAddress(IDataSource<TData, TResult> source);
        protected abstract string GetMessageHint(TData data);

        public event Func<DataSourceProcessedEventArgs, Task> DataSourceProcessedAsync;

        private MessageRequest BuildMessageRequest(string address,
            string target, string hint,
            object data)
        {
            // The body is the serializer's text form of the content object, and each request takes
            // the next message id.
            var body = messageBodySerializer.Serialize(data);

            return new MessageRequest(
                messageId: GetMessageId(),
                hintText: hint,
                address: address,
                target: target,
                content: body);
        }

        private static int GetMessageId()
        {
            return Interlocked.Increment(ref MessageId);
        }

        private IDataSource<TData, TResult> GetEnabledDataSourceWithData()
        {
            IEnumerable<IDataSource<TData, TResult>> list;
            if (TryGetEnabledSourceList(out list))
            {
                // Picks the first unblocked source that reports HasData, in the order GetUnblocked
                // yields them.
                return list.FirstOrDefault(s => s.HasData);
            }
            return null;
        }

        /// <summary>
        /// Returns false when every registered source is currently blocked.
        /// </summary>
        private bool TryGetEnabledSourceList(out IEnumerable<IDataSource<TData, TResult>> enabledList)
        {
            enabledList = dataSources.GetUnblocked();
            return enabledList.Any();
        }

        private async Task ProcessDataSourcesAsync(CancellationToken token)
        {
            // The collection posts changed sources into this buffer, so an idle wait ends early
            // instead of running up to its full timeout.
            BufferBlock<IDataSource> changedDS = new BufferBlock<IDataSource>();
            Action<IDataSource> changedAction = ds =>
            {
                Log.Trace("DataSource changed [{0}]", ds);
                changedDS.Post(ds);
            };
            dataSources.RegisterChangesListener(changedAction);

            // Backoff while the bus is inactive: it starts at 200 ms and grows by 20 ms on each
            // idle pass while it is under one second. For example 200, 220 and so on reach 1000 ms
            // after 40 passes, and it stays there.
            var busActiveWaitTime = TimeSpan.FromMilliseconds(200);

            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (!bus.IsActive)
                    {
                        await SafeDelayAsync(busActiveWaitTime, token).ConfigureAwait(continueOnCapturedContext: false);
                        if (busActiveWaitTime.TotalSeconds < 1)
                        {
                            busActiveWaitTime = busActiveWaitTime.Add(TimeSpan.FromMilliseconds(20));
                        }
                        continue;
                    }
                    // Reset as soon as the bus is active again.
                    busActiveWaitTime = TimeSpan.FromMilliseconds(200);

                    IDataSource<TData, TResult> source = GetEnabledDataSourceWithData();

                    if (source == null)
                    {
                        // The source returned by the wait is discarded; the loop simply scans
                        // again.
                        await WaitForNextDataTransferAsync(TimeSpan.FromHours(1), changedDS, token).ConfigureAwait(continueOnCapturedContext: false);
                        continue;
                    }

                    TData data;
                    try
                    {
                        // A source whose TryGetData returns false is skipped with no delay.
                        if (!source.TryGetData(out data)) continue;
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("Source ({1}) processing failed. Software error: {0}", ex.Message, source.Name);
                        // A throwing TryGetData is reported to the source as a TargetException
                        // with code 1 for its target, and the loop moves on without delay.
                        source.DataProcessingFailed(new TargetException(source.Target, ex.Message, 1));
                        continue;
                    }

                    Log.Trace("Found data from DS: [{0}]", source);

                    var messageContent = TransformToMessageRequestContentObject(source, data);
                    var message = BuildMessageRequest(
                        GetMessageAddress(source), GetMessageTarget(source), GetMessageHint(data), messageContent);

                    Log.Debug("Send message {0}", source.Target);
                    // A null response means TrySendMessageAsync has already handled the failure by
                    // notifying the source, raising the event, and delaying or blocking.
                    var response = await TrySendMessageAsync(token, source, message).ConfigureAwait(false);
                    
                    if (response == null) continue;

                    try
                    {
                        var responseType = GetMessageResponseContentType(source);
                        // Only the first content is used; a response with no contents makes First
                        // throw, which the catch below handles.
                        var content = response.Contents.First();
                        // A null body is passed on as null instead of being deserialized.
                        var resultObject = content.Body != null 
                            ? messageBodySerializer.Deserialize(content.Body, responseType) 
                            : content.Body;
                        TResult dataResult;
                        TargetException tEx;

                        if (!TryTransformToDataResultObject(source, resultObject, out tEx, out dataResult))
                        {
                            source.DataProcessingFailed(tEx);
                            await DataSourceProcessedAsync.SafeWhenInvokeAll(new DataSourceProcessedEventArgs(source, tEx))
                                .ConfigureAwait(false);
                        }
                        else
                        {
                            source.DataProcessed(dataResult);
                            await DataSourceProcessedAsync.SafeWhenInvokeAll(new DataSourceProcessedEventArgs(source, dataResult))
                                .ConfigureAwait(false);
                        }
                        // Both a converted result and a conversion failure count as a completed
                        // exchange, so the delay comes from SendingSucceed in either case.
                        await SafeDelayAsync(seindingPolicy.SendingSucceed(), token).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Covers exceptions from deserialization, the result hook, source
                        // callbacks and event subscribers.
                        Log.Error(ex, "Unexpected exception: {0}", ex.Message);
                        await SafeDelayAsync(seindingPolicy.DataSourceProcessingFailed(ex), token).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // Covers exceptions from the bus check, the content and request hooks, and
                    // serialization, and applies the same policy delay.
                    Log.Error(ex, "Unexpected exception: {0}", ex.Message);
                    await SafeDelayAsync(seindingPolicy.DataSourceProcessingFailed(ex), token).ConfigureAwait(false);
                }
            }

            // Removing the listener stops changes being posted into this loop's buffer once the
            // loop has ended.
            dataSources.UnregisterChangesListener(changedAction);
        }

        private async Task<MessageResponse> TrySendMessageAsync(CancellationToken token, IDataSource<TData, TResult> source, MessageRequest message)
        {
            // The exceptions below are named with the source's Target, not the message's target,
            // except for the TargetException.
            var targetName = message.Target;
            string sourceName = source.Target;
            var dsName = source.Name;

            try
            {
                return await bus.SendAsync(message).ConfigureAwait(false);
            }
            catch (ServerException ex)
            {
                DataSourceException sourceException;
                // A Busy status counts as a sending failure; any other server status counts as a
                // target failure with code 1.
                if (ex.Status == MessageResponseStatus.Busy)
                {
                    sourceException = new SendingFailedException(sourceName, ex.Message, ex);
                    source.DataSendingFailed((SendingFailedException)sourceException);
                }
                else
                {
                    sourceException = new TargetException(targetName, ex.Message, 1, ex);
                    source.DataProcessingFailed((TargetException)sourceException);
                }

                await DataSourceProcessedAsync.SafeWhenInvokeAll(new DataSourceProcessedEventArgs(source, sourceException))
                    .ConfigureAwait(false);
                
                Log.Info(ex, "Failed to send data '{1}:{2}'. Server Exception: {0}", ex.Message, dsName, sourceName);

                // The policy's time either blocks only this source, for NotFound or Busy, so other
                // sources keep running, or delays the whole loop for any other status.
                var blockTime = seindingPolicy.OnServerError(ex, message.Target);
                    
                if (ex.Status == MessageResponseStatus.NotFound || ex.Status == MessageResponseStatus.Busy)
                {
                    dataSources.TryBlockSource(source, blockTime);                    
                }
                else
                {
                    await SafeDelayAsync(blockTime, token).ConfigureAwait(false);
                }
            }
            catch (MessageBusException ex)
            {
                // Bus errors and other exceptions get the same handling and differ only in the log
                // text.
                var dsEx = new SendingFailedException(sourceName, ex.Message, ex);
                source.DataSendingFailed(dsEx);
                await DataSourceProcessedAsync.SafeWhenInvokeAll(new DataSourceProcessedEventArgs(source, dsEx))
                    .ConfigureAwait(false);
                Log.Info(ex, "Failed to send data '{1}:{2}'. Exception: {0}", ex.Message, dsName, sourceName);

                await SafeDelayAsync(seindingPolicy.SendingFailed(dsEx), token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var dsEx = new SendingFailedException(sourceName, ex.Message, ex);
                source.DataSendingFailed(dsEx);
                await DataSourceProcessedAsync.SafeWhenInvokeAll(new DataSourceProcessedEventArgs(source, dsEx))
                    .ConfigureAwait(false);
                Log.Info(ex, "Failed to send data '{1}:{2}'. Unexpected exception: {0}", ex.Message, dsName, sourceName);
                await SafeDelayAsync(seindingPolicy.SendingFailed(dsEx), token).ConfigureAwait(false);
            }

            // Reached only after one of the handlers above has dealt with the exception.
            return null;
        }

        private async Task<IDataSource> WaitForNextDataTransferAsync(TimeSpan waitTime, BufferBlock<IDataSource> activateDS, CancellationToken token)
        {
            var nextChange = dataSources.GetNextChangeTime();
            // Takes the smaller of the two: for example, if the next change is due in 5 minutes
            // and waitTime is 1 hour, the wait lasts 5 minutes.
            var timeout = nextChange > waitTime ? waitTime : nextChange;

            try
            {
                Log.Trace("WaitForNextDataTransferAsync waiting {0}", timeout);
                // ReceiveAsync throws TimeoutException when nothing is posted within the timeout;
                // cancellation ends the wait quietly, and every path except a received source
                // returns null.
                return await activateDS.ReceiveAsync(timeout, token).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
            }
            catch (TimeoutException)
            {
                Log.Trace("WaitForNextDataTransferAsync completed after a timeout {0}", timeout);
            }
            catch (Exception ex)
            {
                Log.Error("Unexpected exception. Exception: {0}", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Enumerating the processor yields the enumerator of the registered source collection.
        /// </summary>
        public IEnumerator<IDataSource<TData, TResult>> GetEnumerator()
        {
            return dataSources.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
