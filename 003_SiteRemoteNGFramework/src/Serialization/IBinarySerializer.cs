/*
 * Converts a T to and from bytes held in an ArraySegment<byte>.
 */
using System;

namespace SiteRemoteNG.Framework.Serialization
{
	public interface IBinarySerializer<T>
	{
		ArraySegment<byte> Serialize(T graph);

		T Deserialize(ArraySegment<byte> bytes);
	}
}
