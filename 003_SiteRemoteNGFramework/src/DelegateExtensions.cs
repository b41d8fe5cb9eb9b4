using System;
using System.Linq;
using System.Threading.Tasks;
using SiteRemoteNG.Framework.Diagnostic;

namespace SiteRemoteNG.Framework
{
    /// <summary>
    /// Raises events so that every handler runs and a failing handler is only logged.
    /// </summary>
    public static class DelegateExtensions
    {
        private static readonly ILogger Log = LoggerFactory.Default.Create("Framework.Events");

        /// <summary>
        /// Starts every handler and completes when all have completed; a null event completes at
        /// once.
        /// </summary>
        public static Task SafeWhenInvokeAll<T>(this Func<T, Task> handlers, T arg)
        {
            return WhenInvokeAll(handlers, h => ((Func<T, Task>)h)(arg));
        }

        public static Task SafeWhenInvokeAll<T1, T2>(this Func<T1, T2, Task> handlers, T1 arg1, T2 arg2)
        {
            return WhenInvokeAll(handlers, h => ((Func<T1, T2, Task>)h)(arg1, arg2));
        }

        public static Task SafeWhenInvokeAll<T1, T2, T3>(this Func<T1, T2, T3, Task> handlers, T1 arg1, T2 arg2, T3 arg3)
        {
            return WhenInvokeAll(handlers, h => ((Func<T1, T2, T3, Task>)h)(arg1, arg2, arg3));
        }

        /// <summary>
        /// Calls every handler in turn; an exception of one is logged and the next still runs.
        /// </summary>
        public static void SafeInvoke<T>(this Action<T> handlers, T arg, ILogger log = null)
        {
            if (handlers == null)
            {
                return;
            }

            foreach (Action<T> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(arg);
                }
                catch (Exception ex)
                {
                    (log ?? Log).Warn(ex, "Event handler failed. Exception: {0}", ex.Message);
                }
            }
        }

        private static Task WhenInvokeAll(Delegate handlers, Func<Delegate, Task> invoke)
        {
            if (handlers == null)
            {
                return Task.CompletedTask;
            }

            return Task.WhenAll(handlers.GetInvocationList().Select(h => InvokeIsolatedAsync(invoke, h)));
        }

        private static async Task InvokeIsolatedAsync(Func<Delegate, Task> invoke, Delegate handler)
        {
            try
            {
                await invoke(handler).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Event handler failed. Exception: {0}", ex.Message);
            }
        }
    }
}
