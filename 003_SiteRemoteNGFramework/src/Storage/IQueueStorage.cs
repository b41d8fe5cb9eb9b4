/*
 * Peek hands out a version number along with up to maxCount items, and Remove takes that version
 * back.
 */
using System.Collections.Generic;

namespace SiteRemoteNG.Framework.Storage
{
	public interface IQueueStorage<T>
	{
		void Einqueue(T item);

		IEnumerable<T> Peek(int maxCount, out uint version);

		int Remove(uint version);

		int Count { get; }
	}
}
