using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft;
using SiteRemoteNG.Framework.Buffers;
using SiteRemoteNG.Framework.Diagnostic;

namespace SiteRemoteNG.Framework.Communication.Net.WebSockets
{
    /// <summary>
    /// Wraps a System.Net.WebSockets.WebSocket: raises each whole received message on the receiving
    /// scheduler, sends binary messages one at a time and raises ClosedAsync once, when the receive
    /// loop ends because the peer closed or the connection failed.
    /// </summary>
    public class WebSocket
    {
        private const int ReceiveBufferSize = 4096;
        private static readonly ILogger Log = LoggerFactory.Default.Create("Framework.Net.WebSocket");

        private readonly System.Net.WebSockets.WebSocket socket;
        private readonly IArrayPool<byte> arrayPool;
        private readonly TaskScheduler receivingScheduler;
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private readonly object closeLock = new object();
        private volatile bool receiving;
        private volatile bool sending;
        private int receiveLoopStarted;
        private Task closeTask;

        public WebSocket(System.Net.WebSockets.WebSocket socket, TaskScheduler receivingScheduler)
            : this(socket, UnbufferedArrayPool<byte>.Default, receivingScheduler)
        {
        }

        public WebSocket(System.Net.WebSockets.WebSocket socket, IArrayPool<byte> arrayPool, TaskScheduler receivingScheduler)
        {
            Requires.NotNull(socket, nameof(socket));
            Requires.NotNull(arrayPool, nameof(arrayPool));
            Requires.NotNull(receivingScheduler, nameof(receivingScheduler));

            this.socket = socket;
            this.arrayPool = arrayPool;
            this.receivingScheduler = receivingScheduler;
        }

        public event Func<BinaryMessageReceivedEventArgs, Task> BinaryMessageReceivedAsync;
        public event Func<TextMessageReceivedEventArgs, Task> TextMessageReceivedAsync;
        public event Func<ClosedEventArgs, Task> ClosedAsync;

        /// <summary>
        /// Starts the receive loop on the receiving scheduler, once, and returns. The loop reads
        /// until the connection ends; messages that arrive while receiving is stopped are dropped.
        /// </summary>
        public Task StartReceivingAsync()
        {
            receiving = true;
            if (Interlocked.Exchange(ref receiveLoopStarted, 1) == 0)
            {
                Task.Factory.StartNew(ReceiveLoopAsync, CancellationToken.None, TaskCreationOptions.DenyChildAttach, receivingScheduler);
            }
            return Task.CompletedTask;
        }

        public Task StopReceivingAsync()
        {
            receiving = false;
            return Task.CompletedTask;
        }

        public Task StartSendingAsync()
        {
            sending = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Refuses later sends and waits for the send in progress, if any.
        /// </summary>
        public async Task StopSendingAsync()
        {
            sending = false;
            await sendLock.WaitAsync().ConfigureAwait(false);
            sendLock.Release();
        }

        public async Task SendAsync(ArraySegment<byte> message)
        {
            await sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!sending)
                {
                    throw new InvalidOperationException("Sending is not started.");
                }
                await socket.SendAsync(message, WebSocketMessageType.Binary, true, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                sendLock.Release();
            }
        }

        /// <summary>
        /// Closes the connection once; later and concurrent calls get the same task.
        /// </summary>
        public Task CloseAsync()
        {
            lock (closeLock)
            {
                return closeTask ?? (closeTask = CloseSocketAsync());
            }
        }

        /// <summary>
        /// Sends the close frame without waiting for the peer's; the receive loop reads that reply
        /// and then disposes the socket, or it is disposed here when receiving never started.
        /// </summary>
        private async Task CloseSocketAsync()
        {
            try
            {
                if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Close failed. Exception: {0}", ex.Message);
            }

            if (Interlocked.Exchange(ref receiveLoopStarted, 1) == 0)
            {
                socket.Dispose();
            }
        }

        /// <summary>
        /// Plain awaits keep the loop and the handlers on the receiving scheduler.
        /// </summary>
        private async Task ReceiveLoopAsync()
        {
            ClosedEventArgs closed;
            try
            {
                while (true)
                {
                    byte[] buffer = arrayPool.Rent(ReceiveBufferSize);
                    try
                    {
                        int count = 0;
                        WebSocketReceiveResult result;
                        do
                        {
                            // A message longer than the buffer moves to a buffer twice as long.
                            if (count == buffer.Length)
                            {
                                byte[] larger = arrayPool.Rent(buffer.Length * 2);
                                Buffer.BlockCopy(buffer, 0, larger, 0, count);
                                arrayPool.Return(buffer);
                                buffer = larger;
                            }
                            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                            count += result.Count;
                        }
                        while (!result.EndOfMessage);

                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            closed = new ClosedEventArgs(true, (int)(result.CloseStatus ?? WebSocketCloseStatus.Empty), result.CloseStatusDescription);
                            await CloseAsync();
                            break;
                        }

                        if (!receiving)
                        {
                            continue;
                        }

                        if (result.MessageType == WebSocketMessageType.Binary)
                        {
                            await BinaryMessageReceivedAsync.SafeWhenInvokeAll(new BinaryMessageReceivedEventArgs(new ArraySegment<byte>(buffer, 0, count)));
                        }
                        else
                        {
                            await TextMessageReceivedAsync.SafeWhenInvokeAll(new TextMessageReceivedEventArgs(Encoding.UTF8.GetString(buffer, 0, count)));
                        }
                    }
                    finally
                    {
                        arrayPool.Return(buffer);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Receive failed. Exception: {0}", ex.Message);
                closed = new ClosedEventArgs(false, (int)WebSocketCloseStatus.EndpointUnavailable, ex.Message);
                await CloseAsync();
            }

            socket.Dispose();

            await ClosedAsync.SafeWhenInvokeAll(closed);
        }
    }
}
