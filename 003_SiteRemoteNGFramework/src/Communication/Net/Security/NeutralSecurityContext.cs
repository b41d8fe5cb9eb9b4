/*
 * A stateless security context: logging goes through the shared default logger factory, and
 * Dispose releases nothing.
 */
using SiteRemoteNG.Framework.Diagnostic;

namespace SiteRemoteNG.Framework.Communication.Net.Security
{
    public class NeutralSecurityContext
        : ISecurityContext
    {
        public ILoggerFactory LogFactory => LoggerFactory.Default;

        public void Dispose()
        {
        }
    }
}
