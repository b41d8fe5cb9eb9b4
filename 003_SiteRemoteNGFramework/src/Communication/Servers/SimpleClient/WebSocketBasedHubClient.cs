/*
 * Wraps a WebSocket as a hub client that forwards the socket's close as ClosedAsync and exposes
 * the socket for direct use.
 */
using SiteRemoteNG.Framework.Communication.Net;
using SiteRemoteNG.Framework.Communication.Net.WebSockets;
using System;
using System.Threading.Tasks;

namespace SiteRemoteNG.Framework.Communication.Servers.SimpleClient
{
    public sealed class WebSocketBasedHubClient : IHubClient
    {
        private WebSocket webSocket;

        public WebSocketBasedHubClient(WebSocket webSocket)
        {
            Microsoft.Requires.NotNull(webSocket, "webSocket");
            this.webSocket = webSocket;

            this.webSocket.ClosedAsync += this.Socket_ClosedAsync;
        }


        /// <summary>
        /// Null after CloseAsync.
        /// </summary>
        public WebSocket WebSocket => webSocket;

        public event Func<IHubClient, Task> ClosedAsync;

        /// <summary>
        /// Idempotent: the field is cleared first, so later calls return a completed task.
        /// Unhooking the handler before closing keeps a local close from raising ClosedAsync.
        /// </summary>
        public Task CloseAsync()
        {
            var socket = webSocket;
            webSocket = null;
            if (socket != null)
            {
                socket.ClosedAsync -= Socket_ClosedAsync;
                return socket.CloseAsync();
            }

            return Task.CompletedTask;
        }

        private Task Socket_ClosedAsync(ClosedEventArgs arg)
        {
            return this.ClosedAsync.SafeWhenInvokeAll(this);
        }
    }
}
