/*
 * Adapts a WebSocket to the byte-segment sender and receiver interfaces. The constructor
 * subscribes to the socket's binary and text events. Binary payloads go to the ReceivedAsync
 * handlers, while text payloads are only logged. Start and Stop drive the socket's sending and
 * receiving sides and track IsActive, and CloseAsync only unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SiteRemoteNG.Framework.Communication.Net;
using SiteRemoteNG.Framework.Communication.Net.WebSockets;
using SiteRemoteNG.Framework.Diagnostic;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
    public class WebSocketBasedSenderAndReceiver : ISender<ArraySegment<byte>>, IReceiver<ArraySegment<byte>>
    {
        private const string LogFacility = "Framework.Messaging.WebSocketBasedSenderAndReceiver";
        private readonly ILogger Log;
        private volatile WebSocket socket;

        public WebSocketBasedSenderAndReceiver(ILoggerFactory logFactory, WebSocket socket)
        {
            Microsoft.Requires.NotNull(LogFacility, "LogFacility");
            Microsoft.Requires.NotNull(socket, "socket");

            Log = logFactory.Create(LogFacility);
            this.socket = socket;
            this.socket.BinaryMessageReceivedAsync += Socket_BinaryMessageReceivedAsync;
            this.socket.TextMessageReceivedAsync += Socket_TextMessageReceivedAsync;
        }

        private Task Socket_BinaryMessageReceivedAsync(BinaryMessageReceivedEventArgs e)
        {
            return ReceivedAsync.SafeWhenInvokeAll(e.Data);
        }

        /// <summary>
        /// Text frames are logged at info level and otherwise dropped.
        /// </summary>
        private Task Socket_TextMessageReceivedAsync(TextMessageReceivedEventArgs e)
        {
            Log.Info("Unexpected text message. Message: {0}", e.Data);
            return Task.CompletedTask;
        }

        public Task CloseAsync()
        {
            socket.BinaryMessageReceivedAsync -= Socket_BinaryMessageReceivedAsync;
            socket.TextMessageReceivedAsync -= Socket_TextMessageReceivedAsync;
            return Task.CompletedTask;
        }

        public event Func<ArraySegment<byte>, Task> ReceivedAsync;

        /// <summary>
        /// Sending is started first, and IsActive becomes true before the receive start is awaited.
        /// </summary>
        public async Task StartReceivingAsync()
        {
            await socket.StartSendingAsync().ConfigureAwait(false);
            IsActive = true;
            await socket.StartReceivingAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Runs in the reverse order of start: receiving stops before sending, and IsActive turns
        /// false only after both complete.
        /// </summary>
        public async Task StopReceivingAsync()
        {
            await socket.StopReceivingAsync().ConfigureAwait(false);
            await socket.StopSendingAsync().ConfigureAwait(false);
            IsActive = false;
        }

        public bool IsActive { get; private set; }

        /// <summary>
        /// Sends one message at a time and awaits each before the next, so the order is kept.
        /// </summary>
        public async Task SendAsync(IEnumerable<ArraySegment<byte>> messages)
        {
            Microsoft.Requires.NotNull(messages, "messages");

            foreach (var message in messages)
            {
                await SendAsync(message).ConfigureAwait(false);
            }
        }

        public Task SendAsync(ArraySegment<byte> message)
        {
            Microsoft.Assumes.False(message.Count == 0, "Empty packets are not allowed.");
            // Reads the volatile field once, so the null check and the send use the same socket.
            var s = socket;
            if (s == null)
            {
                throw new ObjectDisposedException("socket");
            }

            return s.SendAsync(message);
        }
    }
}
