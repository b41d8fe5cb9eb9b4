/*
 * Creates an ILogger for a given name.
 */
namespace SiteRemoteNG.Framework.Diagnostic
{
    public interface ILoggerFactory
    {
        ILogger Create(string name);
    }
}
