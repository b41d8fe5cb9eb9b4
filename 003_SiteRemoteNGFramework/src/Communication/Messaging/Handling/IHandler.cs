/*
 * Typed handler contract: HandleAsync asynchronously processes one command of type T.
 */
using System.Threading.Tasks;

namespace SiteRemoteNG.Framework.Communication.Messaging.Handling
{
	public interface IHandler<in T> : IHandler
	{
		Task HandleAsync(T command);
	}
}
