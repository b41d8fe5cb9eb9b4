using System.Diagnostics.CodeAnalysis;
using Microsoft;

namespace SiteRemoteNG.Framework.Diagnostic
{
    // NOTE can't be a static class
    // since its a default value for a member
    public struct NullLoggerFactory : ILoggerFactory
    {
        public static readonly ILoggerFactory Default = new NullLoggerFactory(); // No need for custom object, its stateless

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Validated")]
        public ILogger Create(string name)
        {
            // The name is still checked, so callers fail the same way as with the real factory.
            Requires.NotNullOrEmpty(name, nameof(name));
            return NullLogger.Logger;
        }
    }
}
