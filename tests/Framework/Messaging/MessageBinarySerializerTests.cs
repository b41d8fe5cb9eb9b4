/*
 * Checks MessageBinarySerializer in three ways. It round-trips requests and responses in full, and
 * it tests the raw calls that read or edit serialized bytes without deserializing them: target and
 * address, id, address, and pushing or popping attachment contents. It also checks that malformed
 * buffers are rejected. MessageWithOwnerInfoSerializer, which carries machine or user owner info
 * on top of it, is checked the same way. Malformed builds a damaged copy of a valid message for
 * each named case, and each one must be refused with ArgumentException.
 */
using System;
using System.Linq;
using SiteRemoteNG.Framework.Communication.Messaging;
using SiteRemoteNG.Framework.Serialization;
using Xunit;

namespace Dralevio.Tests.Framework
{
    public class MessageBinarySerializerTests
    {
        private readonly MessageBinarySerializer<MessageRequest, MessageResponse> serializer =
            new MessageBinarySerializer<MessageRequest, MessageResponse>(JsonTextSerializer.CreateDefault());

        private static MessageRequest Request(string address = "a/b")
        {
            // Every byte of the id is distinct and non-zero, so reading only its low 24 bits shows
            // up as 0x020304.
            var request = new MessageRequest(0x01020304, "hint", address, "svc", "body");
            // Adds a named attachment after the main content, which is listed with an empty name.
            request.AddContent("n2", "c2");
            return request;
        }

        /// <summary>
        /// Pairs each content's name and body, giving "=body" for the unnamed main content.
        /// </summary>
        private static string[] Contents(Message m) => m.Contents.Select(c => c.Name + "=" + c.Body).ToArray();

        [Fact]
        public void RequestsAndResponsesRoundTrip()
        {
            MessageRequest request = Request();
            ArraySegment<byte> bytes = serializer.Serialize(request);

            // IsRequest tells a request from a response using the bytes alone.
            Assert.True(serializer.IsRequest(bytes));
            var back = Assert.IsType<MessageRequest>(serializer.Deserialize(bytes));
            Assert.Equal((0x01020304, "hint", "svc", "a/b"), (back.Id, back.Hint, back.Target, back.Address));
            Assert.Equal(new[] { "=body", "n2=c2" }, Contents(back));
            // The caller's message keeps its routing fields.
            Assert.Equal(("svc", "a/b"), (request.Target, request.Address));

            ArraySegment<byte> responseBytes = serializer.Serialize(MessageResponse.Create(request, MessageResponseStatus.Busy, "later"));
            Assert.True(serializer.IsResponse(responseBytes));
            var response = Assert.IsType<MessageResponse>(serializer.Deserialize(responseBytes));
            // The response keeps the request's id and address and takes the status and content
            // given to Create.
            Assert.Equal((MessageResponseStatus.Busy, "later", 0x01020304, "a/b"), (response.Status, response.Content, response.Id, response.Address));
        }

        [Theory]
        [InlineData(null, "x")]
        [InlineData("a", "b")]
        public void RawCallsReadAndEditTheBytes(string address, string newAddress)
        {
            ArraySegment<byte> bytes = serializer.Serialize(Request(address));

            serializer.GetTargetAndAddress(bytes, out string target, out string read);
            Assert.Equal(("svc", address), (target, read));
            // Only the low 24 bits of the id are read.
            Assert.Equal(0x020304, serializer.GetId(bytes));

            // Fits in place or grows into a new buffer.
            bytes = serializer.SetAddress(bytes, newAddress);
            serializer.GetTargetAndAddress(bytes, out target, out read);
            Assert.Equal(("svc", newAddress), (target, read));

            // Pushed content goes after the existing contents and shows up last when deserialized.
            bytes = serializer.PushContent(bytes, "layer", "{\"x\":1}");
            Assert.Equal(new[] { "=body", "n2=c2", "layer={\"x\":1}" }, Contents(serializer.Deserialize(bytes)));

            // Pop takes the last pushed content and returns the shortened message, leaving earlier
            // contents and the new address intact.
            bytes = serializer.PopContent(bytes, out string name, out string content);
            Assert.Equal(("layer", "{\"x\":1}"), (name, content));
            Message back = serializer.Deserialize(bytes);
            Assert.Equal(new[] { "=body", "n2=c2" }, Contents(back));
            Assert.Equal(newAddress, back.Address);
        }

        [Fact]
        public void PushContentWritesInPlaceWhenThereIsRoom()
        {
            ArraySegment<byte> bytes = serializer.Serialize(Request());
            // The 64 extra zero bytes give room after the message for the pushed content.
            byte[] roomy = new byte[bytes.Count + 64];
            Buffer.BlockCopy(bytes.Array, bytes.Offset, roomy, 0, bytes.Count);

            // The segment spans the whole array, spare bytes included.
            ArraySegment<byte> pushed = serializer.PushContent(new ArraySegment<byte>(roomy), "n", "v");

            // The same array comes back, so the content was written into the spare room rather
            // than a new buffer.
            Assert.Same(roomy, pushed.Array);
            Assert.Equal("n=v", Contents(serializer.Deserialize(pushed)).Last());
        }

        /// <summary>
        /// Names the damage Malformed applies; each name runs as a separate theory case.
        /// </summary>
        public static TheoryData<string> Malformations => new TheoryData<string>
        {
            "short", "version", "truncated", "slot", "terminator", "body", "trailing"
        };

        private static byte[] Malformed(ArraySegment<byte> valid, string how)
        {
            // Works on a copy, so the valid segment stays unchanged.
            byte[] b = valid.ToArray();
            // Bytes 4 and 5 are read little-endian as the slot length that the offsets below build
            // on.
            int slot = b[4] | (b[5] << 8);
            switch (how)
            {
                // Five bytes are too few to include byte 5.
                case "short": return b.Take(5).ToArray();
                case "version": b[0] = 0x02; return b;
                case "truncated": return b.Take(b.Length - 1).ToArray();
                // 0xFFFF claims a slot far longer than the message.
                case "slot": b[4] = b[5] = 0xFF; return b;
                // Overwrites the last byte of the slot region.
                case "terminator": b[6 + slot - 1] = (byte)'x'; return b;
                // Overwrites the byte at offset 6 + slot + 6.
                case "body": b[6 + slot + 4 + 2] = 0x7F; return b;
                default:
                    // Two bytes more than the message holds: too few for an attachment's length field.
                    byte[] longer = b.Concat(new byte[2]).ToArray();
                    // Byte 1 is set to the padded array's length.
                    longer[1] = (byte)longer.Length;
                    return longer;
            }
        }

        [Theory]
        [MemberData(nameof(Malformations))]
        public void MalformedBytesAreRejected(string how)
        {
            // A small request with no hint and no extra content keeps every offset inside the
            // buffer.
            var bytes = new ArraySegment<byte>(Malformed(serializer.Serialize(new MessageRequest(1, null, "a", "t")), how));

            Assert.Throws<ArgumentException>(() => serializer.Deserialize(bytes));
        }

        [Fact]
        public void RawCallsRejectBadBuffers()
        {
            ArraySegment<byte> valid = serializer.Serialize(new MessageRequest(1, null, "a", "t"));
            var truncated = new ArraySegment<byte>(Malformed(valid, "truncated"));

            Assert.Throws<ArgumentException>(() => serializer.GetTargetAndAddress(new ArraySegment<byte>(Malformed(valid, "terminator")), out _, out _));
            Assert.Throws<ArgumentException>(() => serializer.GetId(new ArraySegment<byte>(Malformed(valid, "slot"))));
            // A longer address cannot fit in place, so this call takes the path that builds a new
            // buffer.
            Assert.Throws<ArgumentException>(() => serializer.SetAddress(truncated, "a much longer address"));
            Assert.Throws<ArgumentException>(() => serializer.PushContent(truncated, "n", "v"));
            Assert.Throws<ArgumentException>(() => serializer.PopContent(truncated, out _, out _));
            // A message without attachments has nothing to pop.
            Assert.Throws<InvalidOperationException>(() => serializer.PopContent(valid, out _, out _));
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(true, true)]
        [InlineData(false, false)]
        [InlineData(false, true)]
        public void OwnerInfoRoundTrips(bool machine, bool response)
        {
            // Wraps the plain serializer, which handles the message itself.
            var owner = new MessageWithOwnerInfoSerializer(JsonTextSerializer.CreateDefault(), serializer);
            var request = new MessageRequest(5, "h", "addr", "svc", "body");
            var machineInfo = new MachineInfo { TeamId = 1, Id = 2, Name = "m" };
            var userInfo = new UserInfo { TeamId = 3, Id = 4, Name = "u" };
            // Picks one of four messages: a machine or user owner on a request or a response.
            Message message = (machine, response) switch
            {
                (true, false) => new MessageRequestWithOwnerInfo<MachineInfo>(request, machineInfo),
                (false, false) => new MessageRequestWithOwnerInfo<UserInfo>(request, userInfo),
                (true, true) => new MessageResponseWithOwnerInfo<MachineInfo>(MessageResponse.Create(request, MessageResponseStatus.Ok, "r"), machineInfo),
                _ => new MessageResponseWithOwnerInfo<UserInfo>(MessageResponse.Create(request, MessageResponseStatus.Ok, "r"), userInfo),
            };

            // After the round trip the concrete generic type must be the same, not just Message.
            Message back = owner.Deserialize(owner.Serialize(message));

            Assert.Equal(message.GetType(), back.GetType());
            Assert.Equal((5, "svc", "addr", response ? "r" : "body"), (back.Id, back.Target, back.Address, back.Content));
            string expectedOwner = machine ? machineInfo.ToString() : userInfo.ToString();
            // A message carrying an owner prints the owner first, followed by " - ".
            Assert.StartsWith(expectedOwner + " - ", back.ToString());
            // The caller's message still carries its owner.
            Assert.StartsWith(expectedOwner + " - ", message.ToString());
        }

        [Fact]
        public void OwnerInfoSerializerRejectsUnknownOwners()
        {
            var owner = new MessageWithOwnerInfoSerializer(JsonTextSerializer.CreateDefault(), serializer);
            // A valid message with a pushed attachment named "other".
            ArraySegment<byte> otherLayer = serializer.PushContent(serializer.Serialize(Request()), "other", "{}");

            // Refused: a message without owner info, a string owner, bytes with a foreign
            // attachment, and an empty buffer.
            Assert.Throws<ArgumentException>(() => owner.Serialize(Request()));
            Assert.Throws<ArgumentException>(() => owner.Serialize(new MessageRequestWithOwnerInfo<string>(Request(), "s")));
            Assert.Throws<ArgumentException>(() => owner.Deserialize(otherLayer));
            Assert.Throws<ArgumentException>(() => owner.Deserialize(new ArraySegment<byte>(new byte[0])));
        }
    }
}
