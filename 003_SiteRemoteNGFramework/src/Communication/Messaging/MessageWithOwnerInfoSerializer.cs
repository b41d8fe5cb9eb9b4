/*
 * Carries a message's owner alongside the message bytes. Serialize text-serializes a MachineInfo
 * or UserInfo owner and clears it on the message while the inner serializer writes the message. It
 * then restores the owner and adds its text as an extra layer named "machine" or "user" through
 * PushContent. Deserialize reverses this: PopContent removes the layer, the inner serializer reads
 * the rest, and the layer name decides which owner type to read and which wrapper to build.
 * Messages without one of these two owner types cannot be serialized.
 */
using Microsoft;
using SiteRemoteNG.Framework.Serialization;
using System;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
    public class MessageWithOwnerInfoSerializer : IBinarySerializer<Message>
    {
        /// <summary>
        /// These layer names are written on the wire. Reading compares them ordinally, so they must
        /// match exactly, including case.
        /// </summary>
        private const string MachineLayerName = "machine";
        private const string UserLayerName = "user";

        private readonly MessageBinarySerializer<MessageRequest, MessageResponse> innerSerializer;
        private readonly ITextSerializer textSerializer;

        public MessageWithOwnerInfoSerializer(
            ITextSerializer textSerializer,
            MessageBinarySerializer<MessageRequest, MessageResponse> innerSerializer)
        {
            Requires.NotNull(innerSerializer, nameof(innerSerializer));
            Requires.NotNull(textSerializer, nameof(textSerializer));

            this.textSerializer = textSerializer;
            this.innerSerializer = innerSerializer;
        }

        public Message Deserialize(ArraySegment<byte> bytes)
        {
            // An empty segment is rejected before any layer is read.
            Requires.Argument(bytes.Count > 0, nameof(bytes), "Invalid message size");

            string ownerInfoType;
            string ownerInfo;
            var messageBytes = innerSerializer.PopContent(bytes, out ownerInfoType, out ownerInfo);
            var message = innerSerializer.Deserialize(messageBytes);

            bool isMachineTarget = string.CompareOrdinal(ownerInfoType, MachineLayerName) == 0;
            bool isUserTarget = !isMachineTarget && string.CompareOrdinal(ownerInfoType, UserLayerName) == 0;
            // Any layer name other than the two known ones fails here, before the owner text is
            // used.
            if (!isMachineTarget && !isUserTarget)
            {
                throw new ArgumentException("Unknown message owner type.");
            }

            var ownerTarget = TextSerializer.Deserialize<MachineInfo>(textSerializer, ownerInfo);

            // Responses are checked first. The owner text is read as MachineInfo or UserInfo
            // according to the layer name and wrapped together with the inner message.
            if (message is MessageResponse)
            {
                return isMachineTarget
                    ? new MessageResponseWithOwnerInfo<MachineInfo>(
                            (MessageResponse)message,
                            TextSerializer.Deserialize<MachineInfo>(textSerializer, ownerInfo))
                    : (Message)new MessageResponseWithOwnerInfo<UserInfo>(
                        (MessageResponse)message,
                        TextSerializer.Deserialize<UserInfo>(textSerializer, ownerInfo));
            }

            if (message is MessageRequest)
            {
                return isMachineTarget
                    ? new MessageRequestWithOwnerInfo<MachineInfo>(
                        (MessageRequest)message,
                        TextSerializer.Deserialize<MachineInfo>(textSerializer, ownerInfo))
                    : (Message)new MessageRequestWithOwnerInfo<UserInfo>(
                        (MessageRequest)message,
                        TextSerializer.Deserialize<UserInfo>(textSerializer, ownerInfo));
            }

            throw new ArgumentException("Unknown message type");
        }

        public ArraySegment<byte> Serialize(Message message)
        {
            Requires.NotNull(message, nameof(message));

            ArraySegment<byte> messageBytes;
            // MachineInfo is tried before UserInfo. A plain request or response with no owner
            // wrapper matches neither and ends in an ArgumentException.
            if (this.TrySerialize<MachineInfo>(message, MachineLayerName, out messageBytes))
            {
                return messageBytes;
            }

            if (this.TrySerialize<UserInfo>(message, UserLayerName, out messageBytes))
            {
                return messageBytes;
            }

            throw new ArgumentException("Unknown message type");
        }

        /// <summary>
        /// The generic type must match exactly. For example, a request carrying UserInfo fails the
        /// MachineInfo check and yields false, so the caller tries the next type.
        /// </summary>
        private bool TrySerialize<TOwner>(Message message, string name, out ArraySegment<byte> bytes)
        {
            Requires.NotNull(message, nameof(message));

            if (message is MessageRequestWithOwnerInfo<TOwner>)
            {
                MessageRequestWithOwnerInfo<TOwner> request = (MessageRequestWithOwnerInfo<TOwner>)message;
                TOwner ownerInfo = request.OwnerInfo;
                string ownerInfoStr = TextSerializer.Serialize(textSerializer, (object)ownerInfo);
                // The owner is cleared so the inner bytes do not hold it as well. It is put back
                // right after, so the caller's message keeps its owner and only the pushed layer
                // carries it on the wire.
                request.OwnerInfo = default(TOwner);
                bytes = innerSerializer.Serialize(message);
                request.OwnerInfo = ownerInfo;
                bytes = innerSerializer.PushContent(bytes, name, ownerInfoStr);
                return true;
            }

            if (message is MessageResponseWithOwnerInfo<TOwner>)
            {
                MessageResponseWithOwnerInfo<TOwner> response = (MessageResponseWithOwnerInfo<TOwner>)message;
                TOwner ownerInfo = response.OwnerInfo;
                string ownerInfoStr = TextSerializer.Serialize(textSerializer, (object)ownerInfo);
                response.OwnerInfo = default(TOwner);
                bytes = innerSerializer.Serialize(message);
                response.OwnerInfo = ownerInfo;
                bytes = innerSerializer.PushContent(bytes, name, ownerInfoStr);
                return true;
            }

            // With no match, the result is an empty segment and false.
            bytes = new ArraySegment<byte>();
            return false;
        }
    }
}
