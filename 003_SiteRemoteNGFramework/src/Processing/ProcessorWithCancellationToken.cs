/*
 * Base class for processors whose running state is a cancellation token source: a source that
 * exists and is not cancelled means running. StartAsync swaps in a fresh source and calls the
 * subclass's OnStartAsync. StopAsync cancels the source and calls OnStopAsync, and subclass work
 * watches StopCancellationToken to know when to end. Disposal through either interface or
 * CloseAsync stops the processor, lets the subclass clean up in OnDisposingAsync, then marks the
 * object disposed, after which Start and Stop throw.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

using Microsoft;

using SiteRemoteNG.Framework.Diagnostic;

namespace SiteRemoteNG.Framework.Processing
{
    public abstract class ProcessorWithCancellationToken : IProcessor, IDisposable, IDisposableAsync
    {
        protected ILogger Log;

        /// <summary>
        /// Null until the first StartAsync. After a stop the cancelled source is kept, so
        /// StopCancellationToken still returns a token.
        /// </summary>
        CancellationTokenSource stopCts;

        protected ProcessorWithCancellationToken(ILogger logger)
        {
            Requires.NotNull(logger, nameof(logger));

            this.Log = logger;
        }

        protected abstract Task OnStartAsync();

        protected abstract Task OnStopAsync();

        public Task StartAsync()
        {
            this.ThrowIfDisposed();

            // Starting while already running returns at once without calling OnStartAsync again.
            if (this.IsRunning)
            {
                return Task.CompletedTask;
            }

            Log.Info("Starting processor...");

            // The new source is stored before the old one is disposed, so IsRunning and
            // StopCancellationToken already see the new source.
            var oldCts = this.stopCts;
            this.stopCts = new CancellationTokenSource();
            oldCts.SafeDispose(null);

            return this.OnStartAsync();
        }

        public Task StopAsync()
        {
            this.ThrowIfDisposed();

            if (!this.IsRunning)
            {
                return Task.CompletedTask;
            }

            this.Log.Info("Stopping processor...");

            // Cancelling first makes IsRunning false and signals work holding the token before
            // OnStopAsync runs.
            this.stopCts.Cancel();

            return this.OnStopAsync();
        }

        public bool IsRunning
        {
            get
            {
                // The field is read once, so the null check and the cancellation check apply to
                // the same source.
                var cts = stopCts;
                return cts != null && !cts.IsCancellationRequested;
            }
        }

        protected CancellationToken StopCancellationToken
        {
            get
            {
                // Throws only before the first StartAsync; after a stop it returns the already
                // cancelled token.
                if (this.stopCts == null)
                {
                    throw new InvalidOperationException("Processor is not ready");
                }

                return this.stopCts.Token;
            }
        }

        protected static async Task SafeDelayAsync(TimeSpan delay, CancellationToken cancelationToken)
        {
            try
            {
                // Cancellation ends the delay early without throwing, so callers check their token
                // afterwards to tell a full delay from a cut-short one.
                await Task.Delay(delay, cancelationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                // Ignore
            }
        }

        protected void ThrowIfDisposed()
        {
            if (this.disposedValue)
            {
                throw new ObjectDisposedException(typeof(ProcessorWithCancellationToken).Name);
            }
        }

        #region Disposal

        protected virtual Task OnDisposingAsync()
        {
            return Task.CompletedTask;
        }

        public virtual Task CloseAsync()
        {
            GC.SuppressFinalize(this);
            return this.DisposeAsync(true);
        }

        private bool disposedValue;

        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
        protected async Task DisposeAsync(bool disposing)
        {
            if (!disposedValue)
            {
                // With disposing false only the flag is set. The flag must still be false while
                // StopAsync runs, because StopAsync calls ThrowIfDisposed.
                if (disposing)
                {
                    // Stop the processor if its running
                    await this.StopAsync().ConfigureAwait(false);

                    // Dispose of inherited instance
                    await OnDisposingAsync().ConfigureAwait(false);
                }

                this.disposedValue = true;
            }
        }

        Task IDisposableAsync.DisposeAsync()
        {
#pragma warning disable 4014
            return this.CloseAsync();
#pragma warning restore 4014
        }

        void IDisposable.Dispose()
        {
            // Blocks the calling thread until the stop and the subclass cleanup have finished.
            this.DisposeAsync(true).Wait();
            GC.SuppressFinalize(this);
        }

        #endregion Disposal
    }
}
