/*
 * Event argument types for connection events: a received binary or text message, a close with its
 * code and reason, and an accepted connection together with its security context.
 */
using Microsoft;
using System;

using SiteRemoteNG.Framework.Communication.Net.Security;

namespace SiteRemoteNG.Framework.Communication.Net
{
    public class BinaryMessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// The segment is a slice of an array, so read only within its Offset and Count.
        /// </summary>
        public ArraySegment<byte> Data { get; private set; }

        public BinaryMessageReceivedEventArgs(ArraySegment<byte> data)
        {
            Data = data;
        }
    }

    public class ClosedEventArgs : EventArgs
    {
        public bool WasClean { get; private set; }
        public int Code { get; private set; }
        /// <summary>
        /// Code and Reason are stored as given, with no range or null check.
        /// </summary>
        public string Reason { get; private set; }

        public ClosedEventArgs(bool wasClean, int code, string reason)
        {
            this.WasClean = wasClean;
            this.Code = code;
            this.Reason = reason;
        }
    }

    public class ConnectionAcceptedEventArgs<TConnction> : EventArgs
        where TConnction : class
    {
        public TConnction Connection { get; private set; }
        public ISecurityContext Context { get; private set; }

        public ConnectionAcceptedEventArgs(TConnction connection, ISecurityContext context)
        {
            // Unlike the other argument types here, this one rejects null input, so handlers can
            // rely on both properties being set.
            Requires.NotNull(connection, nameof(connection));
            Requires.NotNull(context, nameof(context));

            this.Connection = connection;
            this.Context = context;
        }
    }

    public class TextMessageReceivedEventArgs : EventArgs
    {
        public string Data { get; private set; }

        public TextMessageReceivedEventArgs(string data)
        {
            Data = data;
        }
    }
}
