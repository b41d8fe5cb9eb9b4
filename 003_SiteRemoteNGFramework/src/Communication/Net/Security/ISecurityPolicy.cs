/*
 * Authenticates an input of type T asynchronously, producing an ISecurityContext; it also takes a
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SiteRemoteNG.Framework.Communication.Net.Security
{
	public interface ISecurityPolicy<in T>
	{
		Task<ISecurityContext> AuthenticateAsync(T context, CancellationToken cancelationToken);
	}
}
