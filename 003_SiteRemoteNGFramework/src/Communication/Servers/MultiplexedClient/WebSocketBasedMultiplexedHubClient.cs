/*
 * Wraps a WebSocket as a hub client. The socket's close is forwarded as ClosedAsync, receiving
 * starts only when StartReceivingAsync is called, and CloseAsync detaches and closes the socket.
 */
using SiteRemoteNG.Framework.Communication.Net;
using SiteRemoteNG.Framework.Communication.Net.WebSockets;
using System;
using System.Threading.Tasks;

namespace SiteRemoteNG.Framework.Communication.Servers.MultiplexedClient
{
    public class WebSocketBasedMultiplexedHubClient : IHubClient
    {
        private WebSocket webSocket;

        public WebSocketBasedMultiplexedHubClient(WebSocket webSocket)
        {
            Microsoft.Requires.NotNull(webSocket, "webSocket");
            this.webSocket = webSocket;

            this.webSocket.ClosedAsync += Socket_ClosedAsync;
        }

        public event Func<IHubClient, Task> ClosedAsync;

        /// <summary>
        /// Starts reading the socket, so that the peer's close raises ClosedAsync.
        /// </summary>
        public Task StartReceivingAsync()
        {
            return webSocket.StartReceivingAsync();
        }

        /// <summary>
        /// Swapping the field to null first makes a second call return a completed task. The
        /// handler is removed before closing, so a close started here is not reported through
        /// ClosedAsync.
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
            return ((Func<IHubClient, Task>)ClosedAsync).SafeWhenInvokeAll(this);
        }
    }
}
