/*
 * A startable processor that raises ConnectionAcceptedAsync for accepted connections of the
 * reference type TConnection.
 */
using System;
using System.Threading.Tasks;
using SiteRemoteNG.Framework.Processing;

namespace SiteRemoteNG.Framework.Communication.Net
{
	public interface IConnectionServer<TConnection> : IProcessor
		where TConnection : class
	{
		event Func<ConnectionAcceptedEventArgs<TConnection>, Task> ConnectionAcceptedAsync;
	}
}
