/*
 * Accepts WebSocket connections through an HttpListener that asks clients for Basic
 * authentication, and hands each connection to subscribers of ConnectionAcceptedAsync. Starting
 * runs one background loop that takes one request at a time. The security policy authenticates
 * each request; WebSocket requests are then upgraded and wrapped by the connection factory, and
 * other requests get a 404. The loop awaits the subscribers before taking the next request, so a
 * slow handler holds back later connections. Stopping the listener ends the loop, and the task
 * that OnStopAsync returns completes when the loop does.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using SiteRemoteNG.Framework.Communication.Net.Security;
using SiteRemoteNG.Framework.Diagnostic;
using SiteRemoteNG.Framework.Processing;

namespace SiteRemoteNG.Framework.Communication.Net.WebSockets {
    public class WebSocketServer<TConnection> : ProcessorWithCancellationToken, IConnectionServer<TConnection> where TConnection : class {
        private const string LogFacility = "Framework.Net.WebSocketServer";
        /// <summary>
        /// ListenAsync treats a listener error with this code as the normal end of listening, not
        /// as a failure.
        /// </summary>
        private const int ERROR_OPERATION_ABORTED = 995;
        private readonly ISecurityPolicy<HttpListenerContext> securityPolicy;
        private readonly IWebSocketConnectionFactory<TConnection> connectionFactory;
        private readonly HttpListener listener;
        /// <summary>
        /// Counts accepted WebSocket connections since construction. It is only ever incremented,
        /// so it numbers connections rather than counting the open ones.
        /// </summary>
        private int count;
        private Task runningTask;

        public WebSocketServer(IWebSocketConnectionFactory<TConnection> connectionFactory,
                               ISecurityPolicy<HttpListenerContext> securityPolicy,
                               params string[] prefixes)
            : base(LoggerFactory.Default.Create(LogFacility)) {
            Microsoft.Requires.NotNull(prefixes, "prefixes");
            Microsoft.Requires.NotNull(securityPolicy, "securityPolicy");
            Microsoft.Requires.NotNull(connectionFactory, "connectionFactory");

            this.securityPolicy = securityPolicy;

            // Basic is the only scheme offered, so the listener challenges clients for Basic
            // credentials, and the security policy decides whether they are accepted.
            listener = new HttpListener {
                AuthenticationSchemes = AuthenticationSchemes.Basic
            };
            this.connectionFactory = connectionFactory;

            foreach (var i in prefixes) {
                listener.Prefixes.Add(i);
            }

            Log.Info("Created with prefixes: {0}", String.Join(",", prefixes));
        }

        public event Func<ConnectionAcceptedEventArgs<TConnection>, Task> ConnectionAcceptedAsync;

        protected override Task OnStartAsync() {
            // A second start while already listening does nothing, so only one loop ever reads
            // from the listener.
            if (listener.IsListening) {
                    return Task.CompletedTask;
                }

            listener.Start();
            // The stop token is passed to Task.Run as well as to the loop, so if it is cancelled
            // before the task starts, the loop never runs.
            runningTask = Task.Run(() => EndlessListenAsync(StopCancellationToken), StopCancellationToken);
            return Task.CompletedTask;
        }

        protected override Task OnStopAsync() {
            if (!listener.IsListening) {
                return Task.CompletedTask;
            }

            // Stopping the listener makes IsListening false, which ends the loop. Returning the
            // loop's task lets the caller await that end.
            listener.Stop();
            var task = runningTask;
            runningTask = null;
            return task;
        }

        private async Task EndlessListenAsync(CancellationToken token) {
            Log.Info("Listening...");

            try {
                // The token is checked only between requests. A wait for a request already in
                // progress ends only when the listener stops.
                while (listener.IsListening && !token.IsCancellationRequested) {
                    await ListenAsync(token).ConfigureAwait(false);
                }
            } catch (Exception e) {
                Log.Info("Listen failed. Exception: {0}", e.Message);
            }
            Log.Info("Listen completed");
        }

        private async Task ListenAsync(CancellationToken token) {
            try {
                Log.Debug("Begin get context");
                var context = await listener.GetContextAsync().ConfigureAwait(false);
                Log.Debug("End get context");

                try {
                    // Authentication comes first, so plain HTTP requests must also pass the policy
                    // before they get their 404.
                    var securityContext = await securityPolicy.AuthenticateAsync(context, token).ConfigureAwait(false);

                    if (context.Request.IsWebSocketRequest) {
                        // Passing null accepts the upgrade without choosing a subprotocol.
                        var webSocketContext = await context.AcceptWebSocketAsync(null);
                        // This is awaited, so the next request is read only after every
                        // ConnectionAcceptedAsync handler has finished.
                        await ProcessRequestAsync(webSocketContext, securityContext).ConfigureAwait(false);
                    } else {
                        await NetUtils.RespondAsync(context, HttpStatusCode.NotFound, "not found", "text/plain").ConfigureAwait(false);
                    }
                } catch (AuthenticationException e) {
                    Log.Debug(e, "Authentication failed. Exception: {0}", e.Message);
                    await NetUtils.RespondAsync(context, e.StatusCode, e.Message, "text/plain").ConfigureAwait(false);
                } catch (Exception) {
                    // Any other failure, of the policy, the upgrade, the connection factory or a reply,
                    // closes the connection, upgraded or not; the failure is then logged below.
                    context.Response.Abort();
                    throw;
                }
            } catch (HttpListenerException e) {
                // This code, which a stopped listener produces, is the expected way out of the
                // loop. Other listener errors are logged, and the loop goes on to the next request
                // while the listener is still listening.
                if (e.ErrorCode == ERROR_OPERATION_ABORTED) {
                    Log.Debug("Listen completed.");
                } else {
                    Log.Debug(e, "Listen failed. Exception: {0}", e.Message);
                }
            } catch (Exception e) {
                // Failures rethrown from the inner block end up here, so one bad request does not
                // end the loop.
                Log.Warn(e, "Unexpected exception: {0}.", e.Message);
            }
        }

        private Task OnConnectionAcceptedAsync(ConnectionAcceptedEventArgs<TConnection> e) {
            return ConnectionAcceptedAsync.SafeWhenInvokeAll(e);
        }

        private Task ProcessRequestAsync(HttpListenerWebSocketContext webSocketContext, ISecurityContext securityContext) {
            // For example, the third upgraded request logs "Processing connection : 3".
            Interlocked.Increment(ref count);
            Log.Debug("Processing connection : {0}", count);

            // The connection is built from the raw WebSocket and paired with the context from
            // authentication. If the factory throws, the inner catch in ListenAsync aborts the
            // response.
            return OnConnectionAcceptedAsync(new ConnectionAcceptedEventArgs<TConnection>(connectionFactory.Create(webSocketContext.WebSocket), securityContext));
        }

        public override Task CloseAsync() {
            // The listener is closed before the base class does its own closing.
            listener.Close();
            return base.CloseAsync();
        }
    }
}
