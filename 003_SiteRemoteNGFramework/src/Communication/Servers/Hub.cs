/*
 * Runs a server-side hub. Once started, it listens on an IConnectionServer, wraps each accepted
 * connection in a client from the client factory, and gives that client a processor from the
 * processor factory, which it starts and tracks until the link fails or the hub stops.
 * allProcessors holds every started processor under its own lock, and client2Processor maps the
 * ClientId of identified contexts to their processor so that a second login with the same id is
 * detected. A processor's FailedAsync event, a duplicate login and the hub's stop all lead into
 * CloseClientProcessorAsync, which tears each processor down once. Processors that are also child
 * hubs can pass clients they accepted to this hub through ClientConnectedAsync.
 */
using SiteRemoteNG.Framework.Communication.Net;
using SiteRemoteNG.Framework.Diagnostic;
using SiteRemoteNG.Framework.Processing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SiteRemoteNG.Framework.Communication.Net.Security;

namespace SiteRemoteNG.Framework.Communication.Servers
{
    public class Hub<TConnection, TClient> : ProcessorWithCancellationToken
         where TConnection : class
         where TClient : IHubClient
    {
        /// <summary>
        /// Not readonly because OnDisposingAsync disposes it and sets it to null; OnStartAsync and
        /// OnStopAsync dereference it.
        /// </summary>
        private IConnectionServer<TConnection> connectionServer;

        private readonly IHubClientProcessorFactory<TClient> clientProcessorFactory;

        private readonly IHubClientFactory<TConnection, TClient> clientFactory;

        /// <summary>
        /// Holds every processor started by StartClientProcessorAsync, identified or not. HashSet
        /// is not thread-safe, so every access locks on the set itself. Whether a processor is in
        /// the set decides whether CloseClientProcessorAsync finishes its teardown.
        /// </summary>
        private readonly HashSet<IHubClientProcessor<TClient>> allProcessors = new HashSet<IHubClientProcessor<TClient>>();

        /// <summary>
        /// Only contexts implementing IIdentifable are registered here, keyed by ClientId. Adding
        /// through IDictionary.Add on this ConcurrentDictionary throws on a duplicate key rather
        /// than replacing the entry.
        /// </summary>
        protected readonly IDictionary<int, IHubClientProcessor<TClient>> client2Processor =
            new ConcurrentDictionary<int, IHubClientProcessor<TClient>>();

        public Hub(IConnectionServer<TConnection> connectionServer, IHubClientProcessorFactory<TClient> machineProcessorFactory,
                   IHubClientFactory<TConnection, TClient> clientFactory)
            : base(LoggerFactory.Default.Create("Messaging.Server.Hub"))
        {
            Microsoft.Requires.NotNull(machineProcessorFactory, "machineProcessorFactory");
            Microsoft.Requires.NotNull(connectionServer, "connectionServer");
            Microsoft.Requires.NotNull(clientFactory, "clientFactory");

            this.clientFactory = clientFactory;
            this.clientProcessorFactory = machineProcessorFactory;
            this.connectionServer = connectionServer;
        }

        public event Action<IHubClientProcessor<TClient>> ConnectionCreated;
        public event Action<IHubClientProcessor<TClient>> ConnectionClosed;
        /// <summary>
        /// Raised only for identified contexts, after the id check passes and before the processor
        /// is created.
        /// </summary>
        public event Action<ISecurityContext> ClientConnecting;
        public event Action<ISecurityContext> ClientDisconnecting;

        /// <summary>
        /// Handler for accepted connections, subscribed in OnStartAsync. It builds the client from
        /// the raw connection and its security context, and AcceptConnectionAsync does the rest.
        /// </summary>
        private Task WebSocketServer_ConnectionAcceptedAsync(ConnectionAcceptedEventArgs<TConnection> e)
        {
            var client = this.clientFactory.Create(e.Connection, e.Context);
            return this.AcceptConnectionAsync(client, e.Context);
        }

        /// <summary>
        /// Handler for a processor's FailedAsync, subscribed in StartClientProcessorAsync. A
        /// failing link closes just that processor.
        /// </summary>
        private Task MachineProcessor_FailedAsync(IHubClientProcessor<TClient> processor)
        {
            return CloseClientProcessorAsync(processor);
        }

        /// <summary>
        /// Tears one processor down: it marks the processor as shutting down, stops it, drops it
        /// from the collections, raises the close events and hands it to the factory's
        /// DestroyAsync. Concurrent callers (the failure event, a duplicate login, the hub stop)
        /// are reduced to one by the IsShuttingDown check under the processor's lock, so only the
        /// first caller goes on. Any exception is logged, not thrown, so callers such as
        /// Task.WhenAll in OnStopAsync do not fault.
        /// </summary>
        private async Task CloseClientProcessorAsync(IHubClientProcessor<TClient> clientProcessor)
        {
            var machineStr = clientProcessor.ToString();
            Log.Debug("[CloseConnection] Enter  '{0}'.", machineStr);

            var context = clientProcessor.ExecutionContext;
            // Used only for the exit log; it stays 0 when the method returns early.
            int count = 0;
            try
            {
                lock (clientProcessor)
                {
                    if (clientProcessor.IsShuttingDown)
                        return;
                    // Unsubscribing before stopping keeps a failure raised during StopAsync from
                    // calling back into this method.
                    clientProcessor.FailedAsync -= MachineProcessor_FailedAsync;
                    clientProcessor.PrepareToShutDown();
                }


                if (clientProcessor is IChildHub<TClient>)
                    this.DetachChildHub(clientProcessor as IChildHub<TClient>);

                try
                {
                    // A failing stop is only logged, so the processor is still removed and
                    // destroyed.
                    await clientProcessor.StopAsync()
                                         .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, "Failed to stop a machine processor. Exception: {0}", ex.Message);
                }

                lock (allProcessors)
                {
                    // A processor missing from the set, because it was never added or was already
                    // removed, ends here without close events or DestroyAsync.
                    if (!allProcessors.Remove(clientProcessor))
                        return;
                    count = allProcessors.Count;
                }
                Log.Info("Connection removed '{0}'.", clientProcessor);

                // Only identified clients were put in client2Processor, so only they raise
                // ClientDisconnecting and get removed from it; one whose registration failed because
                // its id was taken leaves the entry of the session holding that id.
                if (context is IIdentifable identifable && client2Processor.TryGetValue(identifable.ClientId, out var registered) && registered == clientProcessor)
                {
                    ((Action<ISecurityContext>)ClientDisconnecting).SafeInvoke(clientProcessor.ExecutionContext, this.Log);
                    Log.Info("Client log out '{0}'.", machineStr);
                    client2Processor.Remove(identifable.ClientId);
                }

                // Handlers run before the processor is handed to DestroyAsync.
                ConnectionClosed.SafeInvoke(clientProcessor);
                await clientProcessorFactory.DestroyAsync(clientProcessor)
                                            .ConfigureAwait(false);
                Log.Info("Connection closed '{0}'.", machineStr);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Failed CloseConnection '{1}'. Exception: {0}", ex.Message, context);
            }
            finally
            {
                Log.Debug("[CloseConnection] Exit  '{0}'. Count = {1}.", machineStr, count);
            }
        }

        /// <summary>
        /// Admits one new client. Identified contexts go through ValidateClientAsync first. When
        /// another session already holds the same ClientId, both are dropped: the old processor is
        /// closed there, and this client is closed here without ever getting a processor. Contexts
        /// without IIdentifable skip the check and are never registered by id. If creating or
        /// starting the processor throws, the client and any created processor are closed and the
        /// exception is only logged.
        /// </summary>
        private async Task AcceptConnectionAsync(TClient client, ISecurityContext securityContext)
        {
            Log.Debug("[AcceptConnection] Enter.");

            if (securityContext is IIdentifable identifable)
            {
                Log.Info("Client connected: {0}", securityContext);
                if (!await ValidateClientAsync(identifable))
                {
                    await client.CloseAsync()
                                .ConfigureAwait(false);
                    return;
                }

                ClientConnecting?.SafeInvoke(securityContext);
            }

            IHubClientProcessor<TClient> clientProcessor = null;
            try
            {
                clientProcessor = clientProcessorFactory.Create(client, securityContext);

                await this.StartClientProcessorAsync(clientProcessor, securityContext)
                          .ConfigureAwait(false);

                Log.Info("Connection accepted '{0}'.", securityContext);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Failed to accept connection for '{0}'. Exception: {1}", securityContext, ex.Message);

                await client.CloseAsync()
                            .ConfigureAwait(false);

                // The processor is null when the factory's Create itself threw; then only the
                // client needed closing.
                if (clientProcessor != null)
                {
                    await this.CloseClientProcessorAsync(clientProcessor)
                              .ConfigureAwait(false);
                }
            }

            Log.Debug("[AcceptConnection] Exit.");
        }

        /// <summary>
        /// The order matters. FailedAsync is subscribed and the processor is added to allProcessors
        /// before the id registration and StartAsync, so if either of those throws,
        /// CloseClientProcessorAsync still finds the processor in the set and finishes the
        /// teardown.
        /// </summary>
        private Task StartClientProcessorAsync(IHubClientProcessor<TClient> clientProcessor,
                                               ISecurityContext securityContext)
        {
            this.ConnectionCreated.SafeInvoke(clientProcessor, this.Log);
            clientProcessor.FailedAsync += this.MachineProcessor_FailedAsync;

            if (clientProcessor is IChildHub<TClient>)
                AttachChildHub(clientProcessor as IChildHub<TClient>);

            lock (allProcessors)
            {
                this.allProcessors.Add(clientProcessor);
            }

            if (securityContext is IIdentifable identifable)
                this.client2Processor.Add(identifable.ClientId, clientProcessor);

            return clientProcessor.StartAsync();
        }

        /// <summary>
        /// Returns true when no processor holds this ClientId. Otherwise it closes the existing
        /// session and returns false, so the new connection is refused as well. Example: client 7
        /// is connected and reconnects; the old processor is closed and removed from
        /// client2Processor, and the new client is closed. A third attempt finds no entry and
        /// passes.
        /// </summary>
        private async Task<bool> ValidateClientAsync(IIdentifable identifable)
        {
            if (this.client2Processor.TryGetValue(identifable.ClientId, out var clientProcessor))
            {
                var machineInfo = clientProcessor.ToString();
                this.Log.Warn("Client already connected. Old connection will be closed. {0}", machineInfo);

                await this.CloseClientProcessorAsync(clientProcessor)
                          .ConfigureAwait(false);

                this.Log.Warn("Old connection has been closed.{0}", machineInfo);
                return false;
            }

            return true;
        }

        private void AttachChildHub(IChildHub<TClient> childHub)
        {
            childHub.ClientConnectedAsync += ChildHub_ClientConnectedAsync;
        }

        private void DetachChildHub(IChildHub<TClient> childHub)
        {
            childHub.ClientConnectedAsync -= ChildHub_ClientConnectedAsync;
        }

        /// <summary>
        /// Handler for a child hub's ClientConnectedAsync. The child has already built the
        /// processor, so the steps match AcceptConnectionAsync, except that a refused or failed
        /// client is handled by closing its processor rather than the client.
        /// </summary>
        private async Task ChildHub_ClientConnectedAsync(IHubClientProcessor<TClient> clientProcessor,
                                                         ISecurityContext securityContext)
        {
            this.Log.Debug("[ChildHub_ClientConnected] Enter.");

            if (securityContext is IIdentifable identifable)
            {
                this.Log.Info("Client connected: {0}", securityContext);
                if (!await ValidateClientAsync(identifable))
                {
                    await this.CloseClientProcessorAsync(clientProcessor)
                              .ConfigureAwait(false);
                    return;
                }

                ClientConnecting?.SafeInvoke(securityContext);
            }

            try
            {
                await this.StartClientProcessorAsync(clientProcessor, securityContext)
                          .ConfigureAwait(false);

                this.Log.Info("Connection accepted '{0}'.", securityContext);
            }
            catch (Exception ex)
            {
                this.Log.Warn(ex, "Failed to accept connection for '{0}'. Exception: {1}", securityContext, ex.Message);

                if (clientProcessor != null)
                    await this.CloseClientProcessorAsync(clientProcessor);
            }

            this.Log.Debug("[ChildHub_ClientConnected] Exit.");
        }

        protected override async Task OnStartAsync()
        {
            this.Log.Info("Starting...");

            // Subscribed before the server starts so that no accepted connection is missed.
            this.connectionServer.ConnectionAcceptedAsync += this.WebSocketServer_ConnectionAcceptedAsync;

            await this.connectionServer.StartAsync()
                      .ConfigureAwait(false);

            this.Log.Info("Started.");
        }

        protected override async Task OnStopAsync()
        {
            this.Log.Info("Stopping...");

            // Unsubscribed first so that no new clients are admitted while existing ones are
            // drained.
            this.connectionServer.ConnectionAcceptedAsync -= this.WebSocketServer_ConnectionAcceptedAsync;

            // Closes processors in batches of at most 100, each batch concurrently, until a pass
            // finds no processor that is not shutting down. Processors already shutting down are
            // skipped, so a close running elsewhere is not waited for. Example: 250 open
            // processors give batches of 100, 100 and 50, then an empty pass ends the loop.
            var bucket = new List<IHubClientProcessor<TClient>>(100);
            do
            {
                bucket.Clear();
                lock (allProcessors)
                {
                    bucket.AddRange(allProcessors.Where(it => !it.IsShuttingDown)
                                                 .Take(100));
                }

                if (bucket.Any())
                {
                    await Task.WhenAll(bucket.Select(it => this.CloseClientProcessorAsync(it)))
                              .ConfigureAwait(false);
                }
            } while (bucket.Any());

            // The listener is stopped only after the processors have been closed.
            await this.connectionServer.StopAsync()
                      .ConfigureAwait(false);

            // Clears leftovers, such as processors that another close was still working on when
            // the loop ended.
            lock (this.allProcessors)
            {
                this.allProcessors.Clear();
            }

            client2Processor.Clear();
            this.Log.Info("Stopped.");
        }

        protected override async Task OnDisposingAsync()
        {
            await base.OnDisposingAsync();

            // After this the hub cannot be started again, because connectionServer is null.
            this.connectionServer.SafeDispose();
            this.connectionServer = null;
        }
    }
}
