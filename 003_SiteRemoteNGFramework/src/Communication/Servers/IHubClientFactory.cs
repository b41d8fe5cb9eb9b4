/*
 * Creates a hub client of type TClient from a connection object and an ISecurityContext.
 */
using SiteRemoteNG.Framework.Communication.Net.Security;

namespace SiteRemoteNG.Framework.Communication.Servers
{
	public interface IHubClientFactory<in TConnection, out TClient>
		where TConnection : class
		where TClient : IHubClient
	{
		TClient Create(TConnection connection, ISecurityContext context);
	}
}
