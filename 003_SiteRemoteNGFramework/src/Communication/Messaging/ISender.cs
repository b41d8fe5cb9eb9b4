/*
 * Asynchronous sender of single messages or sequences, with an IsActive flag; T is contravariant.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
	public interface ISender<in T>
	{
		bool IsActive { get; }

		Task SendAsync(T message);

		Task SendAsync(IEnumerable<T> messages);
	}
}
