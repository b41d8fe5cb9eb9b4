/*
 * Accepts handlers for registration through the non-generic IHandler base type.
 */
namespace SiteRemoteNG.Framework.Communication.Messaging.Handling
{
	public interface IHandlerRegistry
	{
		void Register(IHandler handler);	
	}
}
