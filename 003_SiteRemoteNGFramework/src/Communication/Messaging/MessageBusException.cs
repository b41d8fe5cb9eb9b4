using System;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
    /// <summary>
    /// Base of the errors the message bus raises.
    /// </summary>
    [Serializable]
    public class MessageBusException : Exception
    {
        public MessageBusException(string message)
            : base(message)
        {
        }

        public MessageBusException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Raised when a request is sent while the bus is not connected.
    /// </summary>
    [Serializable]
    public class NotConnectedException : MessageBusException
    {
        public NotConnectedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Raised when a request could not be sent or its wait was aborted.
    /// </summary>
    [Serializable]
    public class SendingFailedException : MessageBusException
    {
        public SendingFailedException(string message)
            : base(message)
        {
        }

        public SendingFailedException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
