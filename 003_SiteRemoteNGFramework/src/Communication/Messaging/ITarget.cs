/*
 * Defines message targets identified by a Target name, in two shapes: one whose HandleAsync only
 * completes and one that returns a TResult. Both receive a connection context, a per-message
 * context, the data and a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using SiteRemoteNG.Framework.Communication.Net.Security;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
	public interface ITarget
	{
		string Target { get; }
	}
	
	public interface ITarget<in TConnectionContext, in TMessageContext, in TData> : ITarget
	{
		Task HandleAsync(TConnectionContext context, TMessageContext messageContext, TData data, CancellationToken cancellationToken);
	}

	public interface ITarget<in TConnectionContext, in TMessageContext, in TData, TResult> : ITarget
	{
		Task<TResult> HandleAsync(TConnectionContext context, TMessageContext messageContext, TData data, CancellationToken cancellationToken);
	}
}
