/*
 * Raises ClientConnectedAsync with a client processor and its security context when a hub client
 * connects.
 */
using System;
using System.Threading.Tasks;
using SiteRemoteNG.Framework.Communication.Net.Security;

namespace SiteRemoteNG.Framework.Communication.Servers
{
	public interface IChildHub<TClient> 
		where TClient : IHubClient
	{
		event Func<IHubClientProcessor<TClient>, ISecurityContext, Task> ClientConnectedAsync;
	}
}
