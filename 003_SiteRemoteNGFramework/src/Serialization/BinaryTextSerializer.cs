/*
 * Turns objects of type T into bytes and back by running a text serializer and converting its text
 * with a given Encoding.
 */
using Microsoft;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;

namespace SiteRemoteNG.Framework.Serialization
{
    public class BinaryTextSerializer<T> : IBinarySerializer<T>
    {
        private readonly ITextSerializer textSerializer;

        private readonly Encoding binaryEncoder;

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Validation")]
        public BinaryTextSerializer(Encoding binaryEncoder, ITextSerializer textSerializer)
        {
            Requires.NotNull(binaryEncoder, nameof(binaryEncoder));
            Requires.NotNull(textSerializer, nameof(textSerializer));

            this.binaryEncoder = binaryEncoder;
            this.textSerializer = textSerializer;
        }

        public T Deserialize(ArraySegment<byte> bytes)
        {
            // Decodes only Count bytes starting at Offset, so a segment that points into a larger
            // buffer decodes just its own slice.
            using (var reader = new StringReader(binaryEncoder.GetString(bytes.Array, bytes.Offset, bytes.Count)))
            {
                return textSerializer.Deserialize<T>(reader);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Validated")]
        public ArraySegment<byte> Serialize(T graph)
        {
            using (var writer = new StringWriter())
            {
                textSerializer.Serialize(writer, graph);
                // The whole text is encoded once serialization has finished; with UTF-8, for
                // example, the two-character text [] becomes two bytes.
                return ArraySegmentExtentions.GetSegment(binaryEncoder.GetBytes(writer.ToString()));
            }
        }
    }
}
