/*
 * Builds framework WebSocket wrappers around System.Net sockets, picking the pooled constructor
 * only when an array pool was supplied, and declares a configuration section whose required
 * bufferPool element names a pool type as a string.
 */
using System;
using System.Configuration;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Microsoft;
using SiteRemoteNG.Framework.Buffers;

namespace SiteRemoteNG.Framework.Communication.Net.WebSockets
{
    public class WebSocketConnectionFactory : IWebSocketConnectionFactory<WebSocket>
    {
        private readonly IArrayPool<byte> arrayPool;
        private readonly TaskScheduler receivingScheduler;

        public WebSocketConnectionFactory(TaskScheduler receivingScheduler, IArrayPool<byte> arrayPool)
        {
            // Only the scheduler is checked; a null arrayPool is accepted and makes Create use the
            // unpooled WebSocket constructor.
            Requires.NotNull(receivingScheduler, nameof(receivingScheduler));

            this.receivingScheduler = receivingScheduler;
            this.arrayPool = arrayPool;
        }

        /// <inheritdoc />
        public WebSocket Create(System.Net.WebSockets.WebSocket webSocket)
        {
            return arrayPool != null
                ? new WebSocket(webSocket, arrayPool, receivingScheduler)
                : new WebSocket(webSocket, receivingScheduler);
        }
    }

    public class WebSocketSettings : ConfigurationSection
    {
        [ConfigurationProperty("bufferPool")]
        public BufferPool BufferPool
        {
            get { return (BufferPool) base["bufferPool"]; }
            set { base["bufferPool"] = value; }
        }
    }

    public class BufferPool : ConfigurationElement
    {
        [ConfigurationProperty("type", IsRequired = true)]
        public string TypeAsString
        {
            get { return (string) base["type"]; }
            set { base["type"] = value; }
        }

        /// <summary>
        /// Resolves the configured name through Type.GetType, which yields null instead of throwing
        /// when no type of that name is found.
        /// </summary>
        public Type Type => Type.GetType(TypeAsString);
    }
}
