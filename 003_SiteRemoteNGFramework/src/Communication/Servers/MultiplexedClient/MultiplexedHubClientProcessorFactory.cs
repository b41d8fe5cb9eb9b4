/*
 * Builds a MultiplexedHubClientProcessor with no child processors for each client. It destroys one
 * by calling CloseAsync; the hub does this after already stopping the processor, so the inner
 * StopAsync returns early.
 */
using System;
using SiteRemoteNG.Framework.Communication.Net.Security;
using System.Threading.Tasks;

namespace SiteRemoteNG.Framework.Communication.Servers.MultiplexedClient
{
    public class MultiplexedHubClientProcessorFactory : IHubClientProcessorFactory<WebSocketBasedMultiplexedHubClient>
    {
        public IHubClientProcessor<WebSocketBasedMultiplexedHubClient> Create(WebSocketBasedMultiplexedHubClient client, ISecurityContext securityContext)
        {
            return new MultiplexedHubClientProcessor(securityContext,
                client);
        }

        public Task DestroyAsync(IHubClientProcessor<WebSocketBasedMultiplexedHubClient> processor)
        {
            return processor.CloseAsync();
        }
    }
}
