/*
 * Disposal whose cleanup is awaited through the Task that DisposeAsync returns.
 */
using System.Threading.Tasks;

namespace SiteRemoteNG.Framework
{
    public interface IDisposableAsync
    {
        Task DisposeAsync();
    }
}
