/*
 * Extension methods that let any ITextSerializer work with strings. Serialize collects the output
 * in a StringWriter and returns it. The Deserialize overloads wrap the input in a StringReader and
 * pass it to the serializer's reader-based members.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;

using Microsoft;

namespace SiteRemoteNG.Framework.Serialization
{
    public static class TextSerializer
    {
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Validated.")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Validated.")]
        public static string Serialize(this ITextSerializer serializer, object graph)
        {
            // A null graph is rejected here, before the serializer is called.
            Requires.NotNull(graph, nameof(graph));

            using (var w = new StringWriter())
            {
                serializer.Serialize(w, graph);
                // The result is everything the serializer wrote, for example {"x":1} for an object
                // with one property x set to 1 under camel-case JSON.
                return w.ToString();
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Validated.")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Validated.")]
        public static T Deserialize<T>(this ITextSerializer serializer, string data)
        {
            // StringReader throws ArgumentNullException for null data, so null input fails before
            // it reaches the serializer.
            using (var reader = new StringReader(data))
            {
                return serializer.Deserialize<T>(reader);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Validated.")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Validated.")]
        public static object Deserialize(this ITextSerializer serializer, string data, System.Type targetType)
        {
            // Works like the generic overload, for a target type known only at run time.
            using (var reader = new StringReader(data))
            {
                return serializer.Deserialize(reader, targetType);
            }
        }
    }
}
