/*
 * Binds the generic Bus to MessageRequest and MessageResponse over byte-segment transports and
 * adds no behavior of its own. The logger-factory constructor creates a logger under a fixed
 * facility name and delegates to the logger constructor, which passes everything to the base.
 */
using System;
using SiteRemoteNG.Framework.Diagnostic;
using SiteRemoteNG.Framework.Processing;
using SiteRemoteNG.Framework.Serialization;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
    public class MessageBus : Bus<MessageRequest, MessageResponse>, IMessageBus
    {
        private const string LogFacility = "Framework.Messaging.MessageBus";

        public MessageBus(ILoggerFactory loggerFactory, ISender<ArraySegment<byte>> sender, IReceiver<ArraySegment<byte>> receiver, IBinarySerializer<Message> messageSerializer)
            : this(loggerFactory.Create(LogFacility), sender, receiver, messageSerializer)
        {
        }

        public MessageBus(ILogger logger, ISender<ArraySegment<byte>> sender, IReceiver<ArraySegment<byte>> receiver, IBinarySerializer<Message> messageSerializer)
            : base(logger, sender, receiver, messageSerializer)
        {
        }
    }
}
