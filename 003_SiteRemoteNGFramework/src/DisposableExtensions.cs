using System;
using System.Threading.Tasks;
using SiteRemoteNG.Framework.Diagnostic;

namespace SiteRemoteNG.Framework
{
    /// <summary>
    /// Disposes without letting an exception out; it is logged to the given logger, if any.
    /// </summary>
    public static class DisposableExtensions
    {
        /// <summary>
        /// Disposes the object if it is disposable; null and other objects are left alone.
        /// </summary>
        public static void SafeDispose(this object obj, ILogger log = null)
        {
            try
            {
                (obj as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                log?.Warn(ex, "Dispose failed. Exception: {0}", ex.Message);
            }
        }

        public static async Task SafeDisposeAsync(this IDisposableAsync obj, ILogger log = null)
        {
            try
            {
                await obj.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                log?.Warn(ex, "Dispose failed. Exception: {0}", ex.Message);
            }
        }
    }
}
