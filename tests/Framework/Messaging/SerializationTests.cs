/*
 * Checks the JSON text serializer in its default and camel-case forms, plus a binary wrapper that
 * encodes the JSON as bytes in a given encoding. One small Item type is used for the round trips
 * and the error cases.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SiteRemoteNG.Framework.Serialization;
using Xunit;

namespace Dralevio.Tests.Framework
{
    public class SerializationTests
    {
        public enum Kind
        {
            None,
            MyValue
        }

        public class Item
        {
            public string Name { get; set; }

            public Kind Kind { get; set; }

            public int Count { get; set; }

            public string Note { get; set; }
        }

        /// <summary>
        /// Count is 0 and Note is null, so both are left out and the expected JSON holds only Name
        /// and Kind.
        /// </summary>
        private static readonly Item Sample = new Item { Name = "A", Kind = Kind.MyValue };

        [Theory]
        [InlineData(false, "{\"Name\":\"A\",\"Kind\":\"myValue\"}")]
        [InlineData(true, "{\"name\":\"A\",\"kind\":\"myValue\"}")]
        public void JsonTextSerializerRoundTrips(bool camelCase, string json)
        {
            // The camel-case form also renames the properties. Only the enum value text is the
            // same in both forms.
            ITextSerializer serializer = camelCase ? JsonTextSerializer.CreateCamelCase() : JsonTextSerializer.CreateDefault();

            // Null and default members are left out; enum names are camel case in both styles.
            Assert.Equal(json, serializer.Serialize(Sample));
            Item back = serializer.Deserialize<Item>(json);
            Assert.Equal(("A", Kind.MyValue), (back.Name, back.Kind));
            // The Type overload returns object, so the result is cast back.
            Assert.Equal("A", ((Item)serializer.Deserialize(json, typeof(Item))).Name);
        }

        [Fact]
        public void TextSerializerErrors()
        {
            ITextSerializer serializer = JsonTextSerializer.CreateDefault();

            // Shape mismatches become SerializationException; malformed text passes through as a reader error.
            Assert.Throws<SerializationException>(() => serializer.Deserialize<Item>("[1]"));
            Assert.Throws<JsonReaderException>(() => serializer.Deserialize<Item>("{\"Name\" 1}"));
            Assert.Throws<ArgumentNullException>(() => serializer.Serialize((object)null));
            // Without a target type, array text comes back as a JSON.NET array token.
            Assert.IsType<JArray>(serializer.DeserializeObject(new System.IO.StringReader("[1]")));
        }

        [Fact]
        public void BinaryTextSerializerEncodesOnlyTheSegment()
        {
            var serializer = new BinaryTextSerializer<Item>(Encoding.UTF8, JsonTextSerializer.CreateDefault());

            // The serializer returns a segment, so only the bytes from Offset up to Offset plus
            // Count are the message.
            ArraySegment<byte> bytes = serializer.Serialize(new Item { Name = "Ä" });
            // Ä takes two bytes in UTF-8, so decoding with the wrong bounds or encoding would
            // change the text.
            Assert.Equal("{\"Name\":\"Ä\"}", Encoding.UTF8.GetString(bytes.Array, bytes.Offset, bytes.Count));

            // Bytes around the segment are ignored.
            byte[] padded = new byte[bytes.Count + 4];
            padded[0] = padded[1] = (byte)'x';
            Buffer.BlockCopy(bytes.Array, bytes.Offset, padded, 2, bytes.Count);
            Assert.Equal("Ä", serializer.Deserialize(new ArraySegment<byte>(padded, 2, bytes.Count)).Name);
        }
    }
}
