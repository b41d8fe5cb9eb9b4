/*
 * Computes the next reconnect delay from the previous delay and the failure reason.
 */
using System;

namespace SiteRemoteNG.Framework.Communication.Net
{
	public interface IReconnectPolicy
	{
		TimeSpan GetReconnectDelay(TimeSpan lastReconnectDelay, ConnectingFailedReason reason);
	}
}
