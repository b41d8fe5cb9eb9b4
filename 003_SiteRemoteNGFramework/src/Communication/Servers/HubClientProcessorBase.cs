/*
 * Runs a fixed list of processors for one hub client connection and ties their life to that
 * connection. Starting marks the object as running, subscribes to the hub client's ClosedAsync and
 * starts the processors in array order. Stopping unsubscribes and stops the processors in reverse
 * order. If the hub client closes while running, FailedAsync is raised with this object. Closing
 * stops the object, closes the hub client, drops it so the object counts as closed, and then
 * disposes every processor that implements IDisposableAsync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using SiteRemoteNG.Framework.Communication.Net.Security;
using SiteRemoteNG.Framework.Communication.Servers.SimpleClient;
using SiteRemoteNG.Framework.Diagnostic;
using SiteRemoteNG.Framework.Processing;

namespace SiteRemoteNG.Framework.Communication.Servers {
    public class HubClientProcessorBase : IHubClientProcessor<WebSocketBasedHubClient> {
        /// <summary>
        /// Order matters: a later processor is started after the earlier ones and stopped before
        /// them.
        /// </summary>
        protected readonly IProcessor[] processors;
        /// <summary>
        /// Null means closed. IsClosed and ThrowIfClosed read only this field.
        /// </summary>
        protected WebSocketBasedHubClient hubClient;

        public HubClientProcessorBase(ILogger log, ISecurityContext context, WebSocketBasedHubClient hubClient, params IProcessor[] processors) {
            Microsoft.Requires.NotNull(context, "context");
            Microsoft.Requires.NotNull(hubClient, "hubClient");
            Microsoft.Requires.NotNull(log, "log");
            Microsoft.Requires.NotNull(processors, "processors");

            this.hubClient = hubClient;
            ExecutionContext = context;
            this.processors = processors;
            Log = log;
        }

        public ILogger Log { get; private set;  }
        public ISecurityContext ExecutionContext { get; internal set; }
        public bool IsShuttingDown { get; private set;  }

        public event Func<IHubClientProcessor<WebSocketBasedHubClient>, Task> FailedAsync;

        /// <summary>
        /// This only sets the flag. It does not stop or close anything.
        /// </summary>
        public void PrepareToShutDown() {
            IsShuttingDown = true;
        }

        public virtual async Task CloseAsync() {
            // A second CloseAsync returns here, because the first one set hubClient to null.
            if (IsClosed) {
                return;
            }

            // StopAsync must run before hubClient is cleared, because its ThrowIfClosed check
            // would otherwise throw.
            await StopAsync();
            await hubClient.CloseAsync();
            hubClient = null;

            if (processors != null) {
                foreach (var i in processors.Where(it => it is IDisposableAsync)) {
                    Log.Trace("Disposing {0}", i.GetType().Name);
                    await ((IDisposableAsync)i).SafeDisposeAsync(null);
                }
            }
        }

        public bool IsRunning { get; private set;  }

        public virtual async Task StartAsync() {
            ThrowIfClosed();

            // The lock on the processors array makes the check and the set one step, so of two
            // concurrent starts only one goes on. IsRunning is already true before any processor
            // has started.
            lock (processors) {
                if (IsRunning) {
                    return;
                }
                IsRunning = true;
            }

            // The handler is attached only while running, so if the hub closes after StopAsync,
            // FailedAsync is not raised.
            hubClient.ClosedAsync += HubClient_ClosedAsync;

            Log.Trace("Starting processor {0}", ExecutionContext);
            if (processors != null) {
                foreach (var i in processors) {
                    Log.Trace("Starting {0}", i.GetType().Name);
                    await i.StartAsync();
                }
            }
            Log.Trace("Started processor {0}", ExecutionContext);
        }

        public virtual async Task StopAsync() {
            ThrowIfClosed();

            lock (processors) {
                if (!IsRunning) {
                    return;
                }
                IsRunning = false;
            }

            hubClient.ClosedAsync -= HubClient_ClosedAsync;

            Log.Trace("Stopping machine processor {0}", ExecutionContext);
            if (processors != null) {
                // Stopping runs in the reverse of start order, so each processor stops before the
                // ones that were started ahead of it.
                foreach (var i in Enumerable.Reverse(processors)) {
                    Log.Trace("Stopping {0}", i.GetType().Name);
                    await i.StopAsync();
                }
            }
            Log.Debug("Stopped machine processor {0}", ExecutionContext);
        }

        private Task HubClient_ClosedAsync(IHubClient arg1) {
            Log.Info("Hub connection closed.");
            // Subscribers receive this processor, not the hub client that closed.
            return FailedAsync.SafeWhenInvokeAll(this);
        }

        protected bool IsClosed => hubClient == null;

        protected void ThrowIfClosed() {
            if (hubClient == null) {
                throw new ObjectDisposedException("CommunicationProcessor");
            }
        }
    }
}
