/*
 * Creates a WebSocketBasedMultiplexedHubClient around each accepted WebSocket for the hub; the
 * security context is ignored, and the client constructor rejects a null socket.
 */
using SiteRemoteNG.Framework.Communication.Net.Security;
using SiteRemoteNG.Framework.Communication.Net.WebSockets;

namespace SiteRemoteNG.Framework.Communication.Servers.MultiplexedClient
{
    public class MultiplexedHubClientFactory : IHubClientFactory<WebSocket, WebSocketBasedMultiplexedHubClient>
    {
        public WebSocketBasedMultiplexedHubClient Create(WebSocket connection, ISecurityContext context)
        {
            return new WebSocketBasedMultiplexedHubClient(connection);
        }
    }
}
