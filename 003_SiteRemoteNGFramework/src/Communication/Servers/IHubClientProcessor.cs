/*
 * Processor for hub clients that adds a security context, PrepareToShutDown with an IsShuttingDown
 * flag, a FailedAsync event and CloseAsync on top of start and stop.
 */
using System;
using System.Threading.Tasks;
using SiteRemoteNG.Framework.Communication.Net.Security;
using SiteRemoteNG.Framework.Processing;

namespace SiteRemoteNG.Framework.Communication.Servers
{
	public interface IHubClientProcessor<TClient> : IProcessor
		where TClient : IHubClient
	{
		ISecurityContext ExecutionContext { get; }

		void PrepareToShutDown();

		bool IsShuttingDown { get; }

		event Func<IHubClientProcessor<TClient>, Task> FailedAsync;

		Task CloseAsync();
	}
}
