/*
 * A controller adds its HTTP routes to the router it is given.
 */
namespace SiteRemoteNG.Framework.Communication.Net.WebServer
{
	public interface IController
	{
		void RegisterRoutes(IRouter router);
	}
}
