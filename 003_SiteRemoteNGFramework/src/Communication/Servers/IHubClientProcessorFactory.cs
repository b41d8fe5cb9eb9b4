/*
 * Creates processors for a client and its security context, and tears them down through
 * DestroyAsync.
 */
using System.Threading.Tasks;
using SiteRemoteNG.Framework.Communication.Net.Security;

namespace SiteRemoteNG.Framework.Communication.Servers
{
	public interface IHubClientProcessorFactory<TClient>
		where TClient : IHubClient
	{
		IHubClientProcessor<TClient> Create(TClient client, ISecurityContext securityContext);

		Task DestroyAsync(IHubClientProcessor<TClient> processor);
	}
}
