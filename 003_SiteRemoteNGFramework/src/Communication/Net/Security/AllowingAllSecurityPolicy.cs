/*
 * Authenticates any context of type T without inspecting it or the cancellation token, completing
 * at once with a fresh NeutralSecurityContext.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SiteRemoteNG.Framework.Communication.Net.Security
{
    public class AllowingAllSecurityPolicy<T>
        : ISecurityPolicy<T>
    {
        public Task<ISecurityContext> AuthenticateAsync(T context, CancellationToken cancelationToken)
        {
            return Task.FromResult((ISecurityContext) new NeutralSecurityContext());
        }
    }
}
