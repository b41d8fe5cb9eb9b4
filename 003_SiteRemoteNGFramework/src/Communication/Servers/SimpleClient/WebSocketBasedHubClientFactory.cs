/*
 * Creates a WebSocketBasedHubClient for each accepted WebSocket, rejecting a null connection here
 * before the client constructor does; the security context is not used.
 */
using SiteRemoteNG.Framework.Communication.Net.Security;
using SiteRemoteNG.Framework.Communication.Net.WebSockets;

namespace SiteRemoteNG.Framework.Communication.Servers.SimpleClient
{
    public class WebSocketBasedHubClientFactory : IHubClientFactory<WebSocket, WebSocketBasedHubClient>
    {
        public WebSocketBasedHubClient Create(WebSocket connection, ISecurityContext context)
        {
            Microsoft.Requires.NotNull(connection, "connection");
            return new WebSocketBasedHubClient(connection);
        }
    }
}
