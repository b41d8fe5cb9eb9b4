/*
 * Writes an object graph to a TextWriter and reads it back as T, as an untyped object, or as a
 * runtime Type.
 */
using System;
using System.IO;

namespace SiteRemoteNG.Framework.Serialization
{
	public interface ITextSerializer
	{
		void Serialize(TextWriter writer, object graph);

		T Deserialize<T>(TextReader reader);

		object DeserializeObject(TextReader reader);

		object Deserialize(TextReader reader, Type targetType);
	}
}
