/*
 * Messaging exceptions, both derived from MessageBusException. A timeout puts a fixed prefix
 * before any extra text, and a server error keeps the response status and content.
 */
using System;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
    [Serializable]
    public class ResponseTimedOutException : MessageBusException
    {
        public ResponseTimedOutException()
            : base("Response timed out")
        {
        }

        /// <summary>
        /// For example, ResponseTimedOutException("no reply") produces the message "Response timed
        /// out. no reply".
        /// </summary>
        public ResponseTimedOutException(string message)
            : base("Response timed out. " + message)
        {
        }

        public ResponseTimedOutException(string message, Exception inner)
            : base("Response timed out. " + message, inner)
        {
        }
    }

    [Serializable]
    public class ServerException : MessageBusException
    {
        public MessageResponseStatus Status { get; }

        public object Content { get; }

        public ServerException(MessageResponseStatus status, object content)
            : base("Server error: " + status)
        {
            Status = status;
            Content = content;
        }
    }
}
