/*
 * Wraps a System.Net.WebSockets.WebSocket in a connection object of type TConnection.
 */
using System.Net.WebSockets;

namespace SiteRemoteNG.Framework.Communication.Net.WebSockets
{
	public interface IWebSocketConnectionFactory<out TConnection>
	{
		TConnection Create(System.Net.WebSockets.WebSocket webSocket);
	}
}
