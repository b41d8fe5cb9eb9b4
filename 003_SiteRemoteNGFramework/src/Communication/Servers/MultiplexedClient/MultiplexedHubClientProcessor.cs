/*
 * Drives one multiplexed client connection. StartAsync starts the child processors in order and
 * then begins receiving on the client; StopAsync stops the child processors; CloseAsync stops and
 * disposes them and closes the client. When the peer closes the socket, the close is turned into
 * FailedAsync, which the hub uses to tear the processor down. A static counter tracks live
 * instances across all connections for logging.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SiteRemoteNG.Framework.Communication.Net.Security;
using SiteRemoteNG.Framework.Diagnostic;
using SiteRemoteNG.Framework.Processing;

namespace SiteRemoteNG.Framework.Communication.Servers.MultiplexedClient
{
    internal class MultiplexedHubClientProcessor : IHubClientProcessor<WebSocketBasedMultiplexedHubClient>
    {
        /// <summary>
        /// Shared by all instances: it is incremented in the constructor and decremented once per
        /// instance in CloseAsync.
        /// </summary>
        static int processorCount;
        private WebSocketBasedMultiplexedHubClient hubClient;
        /// <summary>
        /// With params and no arguments, as MultiplexedHubClientProcessorFactory calls the
        /// constructor, this is an empty array. It also serves as the lock object guarding
        /// IsRunning.
        /// </summary>
        private readonly IProcessor[] processors;

        public MultiplexedHubClientProcessor(ISecurityContext context, 
            WebSocketBasedMultiplexedHubClient hubClient, 
            params IProcessor[] processors)
        {
            Microsoft.Requires.NotNull(context, nameof(context));
            Microsoft.Requires.NotNull(hubClient, nameof(hubClient));

            this.ExecutionContext = context;
            this.Log = ExecutionContext.LogFactory.Create("MultiplexedHubClientProcessor");
            this.processors = processors;
            this.hubClient = hubClient;

            Interlocked.Increment(ref processorCount);
            Log.Info("Connection count: {0}", processorCount);
        }

        public ILogger Log
        {
            get;
            private set;
        }

        public ISecurityContext ExecutionContext
        {
            get;
            internal set;
        }

        /// <summary>
        /// Called by the hub under a lock on this instance; the hub uses the flag to run teardown
        /// once and to skip this processor when draining.
        /// </summary>
        public void PrepareToShutDown()
        {
            this.IsShuttingDown = true;
        }

        public bool IsShuttingDown
        {
            get;
            private set;
        }

        public event Func<IHubClientProcessor<WebSocketBasedMultiplexedHubClient>, Task> FailedAsync;

        /// <summary>
        /// A second call returns at once, because hubClient is null after the first. The inner
        /// StopAsync returns early if the hub already stopped the processor. After this call,
        /// StartAsync and StopAsync throw ObjectDisposedException.
        /// </summary>
        public async Task CloseAsync()
        {
            if (this.hubClient == null)
                return;
            await StopAsync();

            if (processors != null)
            {
                foreach (var processor in processors.Where(it => it is IDisposableAsync))
                {
                    Log.Trace("Disposing {0}", processor.GetType().Name);
                    await ((IDisposableAsync)processor).DisposeAsync();
                }
            }

            await this.hubClient.CloseAsync();
            this.hubClient = null;
            var r =  Interlocked.Decrement(ref processorCount);
            Log.Info("Disposed. Connection count: {0}", r);
        }

        public override string ToString()
        {
            return string.Format("MultiplexedHubClientProcessor: {0}", ExecutionContext);
        }

        public bool IsRunning
        {
            get;
            set;
        }

        /// <summary>
        /// IsRunning is set under the lock so that concurrent starts run only once. If a child
        /// processor throws, IsRunning stays true and the exception reaches the caller. ClosedAsync
        /// is subscribed before receiving begins so that a close during startup is still reported.
        /// </summary>
        public async Task StartAsync()
        {
            ThrowIfDisposed();

            lock (processors)
            {
                if (IsRunning)
                    return;
                IsRunning = true;
            }

            hubClient.ClosedAsync += HubClient_ClosedAsync;

            Log.Trace("Starting machine processor {0}", ExecutionContext);

            if (processors != null)
            {
                foreach (var processor in processors)
                {
                    Log.Trace("Starting {0}", processor.GetType().Name);
                    await processor.StartAsync();
                }
            }

            Log.Trace("Starting MessageBus");
            await hubClient.StartReceivingAsync();

            Log.Trace("Started machine processor {0}", ExecutionContext);
        }

        public async Task StopAsync()
        {
            ThrowIfDisposed();

            lock (processors)
            {
                if (!IsRunning)
                    return;
                IsRunning = false;
            }

            // Unsubscribing first means that closing the client later in CloseAsync is not
            // reported as a failure. Child processors are stopped in the same order they were
            // started.
            hubClient.ClosedAsync -= HubClient_ClosedAsync;
            Log.Trace("Stopping MessageBus");

            Log.Trace("Stopping machine processor {0}", ExecutionContext);

            if (processors != null)
            {
                foreach (var processor in processors)
                {
                    Log.Trace("Stopping {0}", processor.GetType().Name);
                    await processor.StopAsync();
                }
            }

            Log.Debug("Stopped machine processor {0}", ExecutionContext);
        }

        /// <summary>
        /// Reports the lost link to FailedAsync subscribers, as HubClientProcessorBase does.
        /// </summary>
        private Task HubClient_ClosedAsync(IHubClient client)
        {
            return FailedAsync.SafeWhenInvokeAll(this);
        }

        private void ThrowIfDisposed()
        {
            if (hubClient == null)
                throw new ObjectDisposedException("CommunicationProcessor");
        }
    }
}
