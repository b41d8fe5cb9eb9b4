/*
 * Converts messages to and from a length-prefixed byte packet, and edits such packets in place.
 * Serialize computes the full size first and then writes the header, the NUL-terminated
 * target/address line, a four-byte id, the text-serialized body and each content record.
 * Deserialize walks the same layout and checks every slice against the size stored in the header.
 * GetTargetAndAddress, SetAddress, GetId, PushContent and PopContent work directly on the bytes,
 * relying on the size field at bytes 1-3 and the slot size at bytes 4-5. Every length field is a
 * three-byte little-endian value below 0xffffff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SiteRemoteNG.Framework.Serialization;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
    /// <summary>
    ///     Serialize and deserialize messages to binary form.
    ///     Serialized message contents are compact format usign UTF-8.
    /// </summary>
    public class MessageBinarySerializer<MessageRequest, MessageResponse> : IMessageBinarySerializer
        where MessageRequest : Message
        where MessageResponse : Message
    {
        /// <summary>
        /// Width of every length and offset field. ReadInt and WriteInt handle exactly this many
        /// bytes.
        /// </summary>
        private const int LengthSize = 3;
        /// <summary>
        /// Turns the message object into body text and back. It is supplied to the constructor and
        /// must not be null.
        /// </summary>
        private readonly ITextSerializer textSerializer;

#region Packet Constant

        // Packet structure
        // Offset | Name
        // -------+------- Header -------
        //      0 | Message signature (bit 7) and packet version code (bits 0-6)
        //    1-3 | Message length
        //    4-5 | Target slot size
        // -------+------- Body -------
        //      6 | Target name, optional LF and address list, ASCII NULL "\0"
        //      x | Message Id (4 bytes)
        //    x+4 | Message body length (3 bytes)
        //    x+7 | Message body
        //        | Content name length (3 bytes)
        //        | Content name
        //        | Content body length (3 bytes)
        //        | Content body
        //        | Start offset of this content (3 bytes)
        //        | ... Repeat Content

        // Byte Code Header
        private const byte MessageRequestPrefixCode = 0x00; //00000000
        /// <summary>
        /// Bit 7 of byte 0 marks a response. IsRequest tests only this bit.
        /// </summary>
        private const byte MessageResponsePrefixCode = 0x80; //10000000
        /// <summary>
        /// Strips the response bit, so VerifyHeader compares only the low seven bits with Version.
        /// </summary>
        private const byte VersionMaske = 127; //01111111
        private const byte Version = 0x01;

        // Etc
        private const char AddressDelimiter = '\n';
        /// <summary>
        /// Ends the target/address line. GetTargetAndAddress requires it and cuts the slot there,
        /// so any bytes after it inside the slot are ignored.
        /// </summary>
        private const char AddressTerminator = '\0';

        // Packet size
        private const int HeaderSize = 6; // 1(Signature + Version) + 3(Message Length) + 2(Target and Addresslist Length)
#endregion
        /// <summary>
        /// All strings are UTF-8, so byte counts come from GetByteCount rather than from string
        /// lengths.
        /// </summary>
        private Encoding Encoder => Encoding.UTF8;

        public MessageBinarySerializer(ITextSerializer serializer)
        {
            Microsoft.Requires.NotNull(serializer, "serializer");

            this.textSerializer = serializer;
        }

        /// <summary>
        /// Reads the size from bytes 1-3 and requires the segment to hold at least that many bytes;
        /// bytes beyond the size are ignored. Every later read is checked by RequireWithin against
        /// that size, and the final check requires the records to end exactly at it. The response
        /// bit chooses the body type. For target "svc" with no address, the slot is 4 bytes, so the
        /// id starts at 10, the body length at 14 and the body at 17.
        /// </summary>
        public Message Deserialize(ArraySegment<byte> messageBytes)
        {
            VerifyHeader(messageBytes);
            int messageSize = GetMessageSize(messageBytes);

            Microsoft.Requires.Argument(messageBytes.Count >= messageSize, "messageBytes", "Invalid message size");
            Microsoft.Requires.Argument(messageSize >= HeaderSize, "messageBytes", "Invalid message size");

            int targetLength = GetTargetAndAddressSlotLength(messageBytes);
            RequireWithin(HeaderSize, targetLength, messageSize);
            string target;
            string address;
            GetTargetAndAddress(messageBytes, out target, out address);

            // messageId
            int offset = HeaderSize + targetLength;

            // message id and body length
            RequireWithin(offset, 4 + LengthSize, messageSize);
            // The four id bytes are skipped here. The object is built only from the body text and
            // the content records.
            offset += 4;

            // body
            int bodyLength = ReadInt(messageBytes, offset);
            offset += LengthSize;
            RequireWithin(offset, bodyLength, messageSize);
            string encodedMessage = GetString(messageBytes, offset, bodyLength);
            offset += bodyLength;

            Message message;
            if (IsResponse(messageBytes))
            {
                message = textSerializer.Deserialize<MessageResponse>(encodedMessage);
            }
            else
            {
                message = textSerializer.Deserialize<MessageRequest>(encodedMessage);
            }

            // Each pass reads one record: name length, name, body length, body, and then the
            // record's own start offset, which is only passed over. A record cut short by the size
            // fails in RequireWithin.
            while (offset < messageSize)
            {
                RequireWithin(offset, LengthSize, messageSize);
                int nameLength = ReadInt(messageBytes, offset);
                offset += LengthSize;
                RequireWithin(offset, nameLength, messageSize);
                string name = GetString(messageBytes, offset, nameLength);
                offset += nameLength;

                RequireWithin(offset, LengthSize, messageSize);
                int contentLength = ReadInt(messageBytes, offset);
                offset += LengthSize;
                RequireWithin(offset, contentLength, messageSize);
                string body = GetString(messageBytes, offset, contentLength);
                offset += contentLength;

                RequireWithin(offset, LengthSize, messageSize);
                int contentByteCount = ReadInt(messageBytes, offset);
                offset += LengthSize;

                message.AddContent(name, body);
            }

            Microsoft.Requires.Argument(offset == messageSize, "messageBytes", "Invalid message format");

            // Target and address come from the slot, not from the body, because Serialize blanks
            // them before text serialization.
            message.Address = address;
            message.Target = target;

            return message;
        }

        /// <summary>
        /// Decodes a UTF-8 slice whose position is given relative to the segment's start.
        /// </summary>
        private string GetString(ArraySegment<byte> messageBytes, int startPos, int nameLength)
        {
            return Encoder.GetString(messageBytes.Array, messageBytes.Offset + startPos, nameLength);
        }

        /// <summary>
        /// Checks that the range from startPos for length bytes lies within limit. Comparing length
        /// with limit - startPos avoids computing startPos + length, which could overflow when a
        /// large length is read from the packet.
        /// </summary>
        private static void RequireWithin(int startPos, int length, int limit)
        {
            Microsoft.Requires.Argument(startPos >= 0 && length >= 0 && startPos <= limit && length <= limit - startPos, "messageBytes", "Invalid message format");
        }

        /// <summary>
        /// Sizes the whole packet before allocating one exact array: 6 for the header, the slot
        /// bytes, 4 for the id, 3 for the body length, the body, and 3 + name + 3 + body + 3 for
        /// each content. For target "svc" with no address, a 20-byte body and one content named "n"
        /// with body "xy", the total is 6 + 4 + 4 + 3 + 20 + 12 = 49 bytes.
        /// </summary>
        public ArraySegment<byte> Serialize(Message message)
        {
            Microsoft.Requires.NotNull(message, "message");

            string target = message.Target;
            string address = message.Address;

            // The line always ends with the terminator. For example, target svc with address a1
            // gives "svc\na1\0", which is 7 bytes.
            string targetAndAddressesBuff = CombineAddressLine(target, address) + AddressTerminator;

            int addressByteCount = Encoder.GetByteCount(targetAndAddressesBuff);
            Microsoft.Assumes.True(addressByteCount <= 2047, "Target string is too large");

            bool isTypeResponse = message is MessageResponse;

            // Target and address are cleared so the text serializer does not write them into the
            // body; they are put back right after, even when it throws.
            message.Target = null;
            message.Address = null;
            string encodedMessageBuff;
            try
            {
                encodedMessageBuff = textSerializer.Serialize(message);
            }
            finally
            {
                message.Target = target;
                message.Address = address;
            }
            int encodedMessageByteCount = Encoder.GetByteCount(encodedMessageBuff);

            // Calc total message bytes
            int messageByteCount = HeaderSize +
                                   addressByteCount +
                                   4 +
                                   LengthSize +
                                   encodedMessageByteCount;

            // The content texts are kept so the write loop reuses them in the same order. Both
            // loops must enumerate Contents identically.
            List<string> contentBuffers = new List<string>(message.Contents.Count());
            foreach (MessageContent content in message.Contents)
            {
                string contentJson;
                contentJson = content.Body != null ? content.Body : textSerializer.Serialize(content.Body);

                // name length + name + body length + body + start offset of the content
                int attachedByteCount = LengthSize + Encoder.GetByteCount(content.Name) + LengthSize + Encoder.GetByteCount(contentJson) + LengthSize;
                messageByteCount += attachedByteCount;
                contentBuffers.Add(contentJson);
            }

            // Serialize
            ArraySegment<byte> messageBytes = new byte[messageByteCount].GetSegment();
            int offset = WriteHeader(messageBytes, isTypeResponse, addressByteCount, messageByteCount);
            // The byte count was taken from this same string, so offset advances by exactly the
            // bytes written.
            Encoder.GetBytes(targetAndAddressesBuff, 0, targetAndAddressesBuff.Length, messageBytes.Array, offset);
            offset += addressByteCount;

            offset += WriteInt32(message.Id, messageBytes, offset);
            offset += WriteByteCountAndStr(encodedMessageBuff, encodedMessageByteCount, messageBytes, offset);

            // The index i pairs each content with the text computed for it in the sizing loop.
            int i = 0;
            foreach (MessageContent content in message.Contents)
            {
                int currentPos = offset; // the start of the current content.

                offset += WriteByteCountAndStr(content.Name, Encoder.GetByteCount(content.Name), messageBytes, offset);
                string contentJson = contentBuffers[i++];
                offset += WriteByteCountAndStr(contentJson, Encoder.GetByteCount(contentJson), messageBytes, offset);

                // Store the start offset so the content can be popped later.
                offset += WriteInt(currentPos, messageBytes, offset);
            }

            return messageBytes;
        }

        /// <summary>
        /// Validates the header, then reports a request when bit 7 of byte 0 is clear.
        /// </summary>
        public bool IsRequest(ArraySegment<byte> messageBytes)
        {
            VerifyHeader(messageBytes);

            return (MessageResponsePrefixCode & messageBytes.Array[messageBytes.Offset]) != MessageResponsePrefixCode;
        }

        public bool IsResponse(ArraySegment<byte> messageBytes)
        {
            return !IsRequest(messageBytes);
        }

        /// <summary>
        /// Decodes the whole slot and splits at the first LF only when that LF comes before the
        /// first NUL. For "svc\na1\0", addressSep is 3 and endPos is 6, giving address Substring(4,
        /// 2) = "a1" and target "svc". Without an LF, the address is null and the target runs up to
        /// the NUL.
        /// </summary>
        public void GetTargetAndAddress(ArraySegment<byte> messageBytes, out string target, out string addresses)
        {
            VerifyHeader(messageBytes);

            int lengthSlotLength = GetTargetAndAddressSlotLength(messageBytes);
            RequireWithin(HeaderSize, lengthSlotLength, messageBytes.Count);
            target = GetString(messageBytes, HeaderSize, lengthSlotLength);

            int addressSep = target.IndexOf(AddressDelimiter);
            int endPos = target.IndexOf(AddressTerminator);
            Microsoft.Requires.Argument(endPos >= 0, "messageBytes", "Invalid message format");
            if (addressSep != -1 && addressSep < endPos)
            {
                addresses = target.Substring(addressSep + 1, endPos - 1 - addressSep);
                target = target.Substring(0, addressSep);
            }
            else
            {
                addresses = null;
                target = target.Substring(0, endPos);
            }
        }

        /// <summary>
        /// Replaces the address and keeps the target. When the new line fits, it overwrites the
        /// start of the old slot and the same segment is returned. The slot size stays unchanged,
        /// and the leftover old bytes sit after the new NUL, where GetTargetAndAddress never reads.
        /// </summary>
        public ArraySegment<byte> SetAddress(ArraySegment<byte> messageBytes, string address)
        {
            VerifyHeader(messageBytes);

            int oldByteCount = GetTargetAndAddressSlotLength(messageBytes);

            string target;
            string oldAddress;
            GetTargetAndAddress(messageBytes, out target, out oldAddress);

            string newAddress = CombineAddressLine(target, address) + AddressTerminator;

            int newByteCount = Encoder.GetByteCount(newAddress);
            
            // the new address fits into the existing slot
            if (newByteCount <= oldByteCount)
            {
                Encoder.GetBytes(newAddress, 0, newAddress.Length, messageBytes.Array, messageBytes.Offset + HeaderSize);
                return messageBytes;
            }

            // Otherwise a new array is built: a header with the new slot size, the new line, and
            // then every byte after the old slot, copied unchanged. Going from a 4-byte slot to a
            // 7-byte slot in a 37-byte packet gives 6 + 7 + 27 = 40 bytes.
            int messageSize = GetMessageSize(messageBytes);
            int offset = HeaderSize + oldByteCount;
            Microsoft.Requires.Argument(messageSize <= messageBytes.Count && offset <= messageSize, "messageBytes", "Invalid message size");
            int newMessageSize = HeaderSize + newByteCount + (messageSize - offset);

            ArraySegment<byte> newMessageByteBuffer = new byte[newMessageSize].GetSegment();
            bool isTypeResponse = IsResponse(messageBytes);
            int pos = WriteHeader(newMessageByteBuffer, isTypeResponse, newByteCount, newMessageSize);

            Encoder.GetBytes(newAddress, 0, newAddress.Length, newMessageByteBuffer.Array, pos);
            pos += newByteCount;

            Buffer.BlockCopy(messageBytes.Array,
                             messageBytes.Offset + offset,
                             newMessageByteBuffer.Array,
                             pos,
                             messageSize - offset);

            return newMessageByteBuffer;
        }

        /// <summary>
        /// Reads three bytes through ReadInt at the start of the id field, just after the slot.
        /// </summary>
        public int GetId(ArraySegment<byte> messageBytes)
        {
            VerifyHeader(messageBytes);

            int lengthSlotLength = GetTargetAndAddressSlotLength(messageBytes);
            int offset = HeaderSize + lengthSlotLength;
            RequireWithin(offset, LengthSize, messageBytes.Count);

            return ReadInt(messageBytes, offset);
        }

        /// <summary>
        /// Appends one content record after the used bytes counted by the size field. If the
        /// segment has room past the used size, the record is written into it and the same segment
        /// comes back; otherwise the used bytes are copied into a new array of exact size. The size
        /// field is updated before the record is written. Each record ends with its own start
        /// offset so that PopContent can find it. For example, a 49-byte packet that gains name "n"
        /// and body "xy" grows to 61 bytes, with 49 stored in its last three bytes.
        /// </summary>
        public ArraySegment<byte> PushContent(ArraySegment<byte> messageBytes, string name, string content)
        {
            Microsoft.Requires.NotNull(name, "name");
            VerifyHeader(messageBytes);

            string contentJson = content != null ? content : textSerializer.Serialize(content);
            int contentJsonByteCount = Encoder.GetByteCount(contentJson);
            int nameByteCount = Encoder.GetByteCount(name);
            int usedByteCount = GetMessageSize(messageBytes);
            Microsoft.Requires.Argument(usedByteCount >= HeaderSize && usedByteCount <= messageBytes.Count, "messageBytes", "Invalid message size");
            int messageByteCount = usedByteCount +
                                   LengthSize +
                                   nameByteCount +
                                   LengthSize + 
                                   contentJsonByteCount + 
                                   LengthSize;
            bool extend = messageBytes.Count < messageByteCount;

            ArraySegment<byte> messageByteBuffer = extend ? new ArraySegment<byte>(new byte[messageByteCount]) : messageBytes;
            if (extend)
            {
                Buffer.BlockCopy(messageBytes.Array, messageBytes.Offset, messageByteBuffer.Array, 0, usedByteCount);
            }

            WriteMessageSize(messageByteBuffer, messageByteCount);
            int pos = usedByteCount;
            int currentPos = pos;
            pos += WriteByteCountAndStr(name, nameByteCount, messageByteBuffer, pos);
            pos += WriteByteCountAndStr(contentJson, contentJsonByteCount, messageByteBuffer, pos);

            WriteInt(currentPos, messageByteBuffer, pos);
            return messageByteBuffer;
        }

        /// <summary>
        /// Removes the last record without copying. The three bytes ending at the size give the
        /// record's start, the name and body are decoded from there, and the size field is set back
        /// to that start. In the 61-byte example, the trailer holds 49, the record yields "n" and
        /// "xy", and the size returns to 49. A start offset outside the checked range, or a length
        /// running past the size, throws InvalidOperationException.
        /// </summary>
        public ArraySegment<byte> PopContent(ArraySegment<byte> messageBytes, out string name, out string content)
        {
            VerifyHeader(messageBytes);
            int messageSize = GetMessageSize(messageBytes);
            Microsoft.Requires.Argument(messageSize >= HeaderSize + LengthSize && messageSize <= messageBytes.Count, "messageBytes", "Invalid message size");
            int offset = ReadInt(messageBytes, messageSize - 3);

            if (offset > messageSize - HeaderSize - LengthSize - 1 || offset < 13)
            {
                throw new InvalidOperationException("Cannot read an attachment.");
            }

            int pos = offset;
            int nameLength = ReadInt(messageBytes, pos);
            pos += LengthSize;
            if (pos + nameLength > messageSize)
            {
                throw new InvalidOperationException("Cannot read an content name.");
            }

            name = Encoder.GetString(messageBytes.Array, messageBytes.Offset + pos, nameLength);
            pos += nameLength;

            int contentLength = ReadInt(messageBytes, pos);
            pos += LengthSize;
            if (pos + contentLength > messageSize)
            {
                throw new InvalidOperationException("Cannot read a content length.");
            }

            content = Encoder.GetString(messageBytes.Array, messageBytes.Offset + pos, contentLength);

            WriteMessageSize(messageBytes, offset);
            return messageBytes;
        }

        /// <summary>
        /// Called first by each method that takes raw packet bytes. It requires at least 6 bytes
        /// and a matching version in the low seven bits of byte 0, and it ignores the response bit.
        /// </summary>
        private static void VerifyHeader(ArraySegment<byte> messageBytes)
        {
            Microsoft.Requires.Argument(messageBytes.Count >= HeaderSize, "messageBytes", "Invalid message size");
            Microsoft.Requires.Argument((messageBytes.Array[messageBytes.Offset] & VersionMaske) == Version, "messageBytes", "Invalid packet version");
        }

        /// <summary>
        /// Joins target and address with an LF. A null address leaves the target alone, so the line
        /// has no LF.
        /// </summary>
        private static string CombineAddressLine(string target, string address)
        {
            string combined = target;
            if (address != null)
            {
                combined += AddressDelimiter + address;
            }
            return combined;
        }

        private static int GetMessageSize(ArraySegment<byte> messageBytes)
        {
            int messageSizeIdx = 1;

            return ReadInt(messageBytes, messageSizeIdx);
        }

        /// <summary>
        /// Overwrites bytes 1-3. PushContent and PopContent use it to grow or shrink the used
        /// length.
        /// </summary>
        private static int WriteMessageSize(ArraySegment<byte> messageBytes, int messageSize)
        {
            Microsoft.Requires.Range(messageSize < 0xffffff, "messageSize");

            int messageSizeIdx = 1;

            return WriteInt(messageSize, messageBytes, messageSizeIdx);
        }

        /// <summary>
        /// Writes byte 0 as the response bit combined with Version, bytes 1-3 as the size and bytes
        /// 4-5 as the slot size, all little-endian. It returns 6 so callers continue right after
        /// the header.
        /// </summary>
        private static int WriteHeader(ArraySegment<byte> messageBytes, bool isResponse, int targetSlotSize, int messageSize)
        {
            Microsoft.Requires.Range(messageSize < 0xffffff, "messageSize");
            Microsoft.Requires.Range(targetSlotSize < 0xffff, "targetSlotSize");

            byte[] arr = messageBytes.Array;
            int offset = messageBytes.Offset;

            arr[offset] = (byte)((isResponse ? MessageResponsePrefixCode : MessageRequestPrefixCode) | Version);
            int pos = 1 + WriteInt(messageSize, messageBytes, 1);

            arr[offset + pos] = (byte)(0x00ff & targetSlotSize);
            arr[offset + pos + 1] = (byte)((0xff00 & targetSlotSize) >> 8);
            return HeaderSize;
        }

        /// <summary>
        /// Reads the two-byte little-endian slot size at bytes 4-5.
        /// </summary>
        private static int GetTargetAndAddressSlotLength(ArraySegment<byte> messageBytes)
        {
            return messageBytes.Array[messageBytes.Offset + 1 + LengthSize] | (messageBytes.Array[messageBytes.Offset + 1 + LengthSize + 1] << 8);
        }

        /// <summary>
        /// Reads a three-byte little-endian value; for example, the bytes 0x31, 0x00, 0x00 give 49.
        /// </summary>
        private static int ReadInt(ArraySegment<byte> messageBytes, int startPos)
        {
            return messageBytes.Array[messageBytes.Offset + startPos + 0] | (messageBytes.Array[messageBytes.Offset + startPos + 1] << 8) | (messageBytes.Array[messageBytes.Offset + startPos + 2] << 16);
        }

        /// <summary>
        /// Writes the low three bytes of value, least significant first, and returns LengthSize.
        /// </summary>
        private static int WriteInt(int value, ArraySegment<byte> messageBytes, int startPos)
        {
            Microsoft.Requires.Range(value < 0xffffff, "value");

            messageBytes.Array[messageBytes.Offset + startPos++] = (byte)(0x0000ff & value);
            messageBytes.Array[messageBytes.Offset + startPos++] = (byte)((0x00ff00 & value) >> 8);
            messageBytes.Array[messageBytes.Offset + startPos] = (byte)((0xff0000 & value) >> 0x10);
            return LengthSize;
        }

        /// <summary>
        /// Writes all four bytes, least significant first. The message id uses this form, so it may
        /// span the full int range.
        /// </summary>
        private static int WriteInt32(int value, ArraySegment<byte> messageBytes, int startPos)
        {
            messageBytes.Array[messageBytes.Offset + startPos++] = (byte)(0x000000ff & value);
            messageBytes.Array[messageBytes.Offset + startPos++] = (byte)((0x0000ff00 & value) >> 8);
            messageBytes.Array[messageBytes.Offset + startPos++] = (byte)((0x00ff0000 & value) >> 0x10);
            messageBytes.Array[messageBytes.Offset + startPos] = (byte)((0xff000000 & value) >> 0x18);
            return 4;
        }

        /// <summary>
        /// Writes a three-byte byte count followed by the UTF-8 text and returns the number of
        /// bytes used. Null or empty text writes only the count. When bidirectional is set, the
        /// count is repeated after the text.
        /// </summary>
        private int WriteByteCountAndStr(string messageStr, int messageByteCount, ArraySegment<byte> messageBytes, int startPos, bool bidirectional = false)
        {
            int pos = WriteInt(messageByteCount, messageBytes, startPos);
            pos += string.IsNullOrEmpty(messageStr) ? 0 : Encoder.GetBytes(messageStr, 0, messageStr.Length, messageBytes.Array, messageBytes.Offset + startPos + pos);
            if (bidirectional)
            {
                pos += WriteInt(messageByteCount, messageBytes, startPos + pos);
            }
            return pos;
        }
    }
}
