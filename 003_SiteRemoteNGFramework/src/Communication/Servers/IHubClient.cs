/*
 * A closable hub client whose ClosedAsync event carries an IHubClient argument.
 */
using System;
using System.Threading.Tasks;

namespace SiteRemoteNG.Framework.Communication.Servers
{
	public interface IHubClient
	{
		event Func<IHubClient, Task> ClosedAsync;

		Task CloseAsync();
	}
}
