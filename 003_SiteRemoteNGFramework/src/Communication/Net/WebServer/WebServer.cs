using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Threading;
using SiteRemoteNG.Framework.Diagnostic;

namespace SiteRemoteNG.Framework.Communication.Net.WebServer
{
    /// <summary>
    /// Routes requests from an HttpListener to registered controllers; paths no route handles get a
    /// plain "not found" response.
    /// </summary>
    public class WebServer : IDisposable
    {
        private readonly HttpListener listener;
        private readonly Router router;

        private Task listeningTask;
        protected CancellationTokenSource cancellationTokenSource;

        public WebServer(params string[] prefixes)
        {
            listener = new HttpListener();
            router = new Router(prefixes);
            foreach (string prefix in prefixes)
            {
                listener.Prefixes.Add(prefix);
            }
        }

        public void AddController(IController controller)
        {
            controller.RegisterRoutes(router);
        }

        public bool IsRunning
        {
            get
            {
                // The listener doubles as the lock object, so Start, StopAsync and IsRunning see
                // listeningTask and the token source consistently.
                lock (listener)
                {
                    return (listeningTask != null && !listeningTask.IsCompleted);
                }
            }
        }

        public void Start(int maxConcurrent = 256, int concurrencyTimeoutInMs = -1)
        {
            lock (listener)
            {
                // Calling Start while the loop is still running does nothing, so a second loop
                // never competes for the same listener.
                if (listeningTask != null && !listeningTask.IsCompleted)
                {
                    return;
                }

                if (!listener.IsListening)
                {
                    listener.Start();
                    Log.Info("Listening at {0} ...", string.Join(",", listener.Prefixes.ToArray()));
                }

                // A fresh token source per start, since the previous one is disposed by StopAsync.
                cancellationTokenSource = new CancellationTokenSource();
                listeningTask = Task.Run(() =>
                    ListenAsync(maxConcurrent, concurrencyTimeoutInMs, cancellationTokenSource.Token)
                );
            }
        }

        public async Task StopAsync()
        {
            Task task;
            lock (listener)
            {
                if (listeningTask == null || listeningTask.IsCompleted)
                {
                    return;
                }

                if (listener.IsListening)
                {
                    // Cancel before Stop, so a loop waiting on the semaphore is released as well
                    // as one waiting on GetContextAsync.
                    cancellationTokenSource.Cancel();
                    listener.Stop();
                    Log.Info("Stopped listening at {0} ...", string.Join(",", listener.Prefixes.ToArray()));
                }

                task = listeningTask;
            }

            // Awaited outside the lock; the loop's tail would otherwise block anything else taking
            // the lock while requests drain.
            await task;

            lock (listener)
            {
                listeningTask = null;
                if (cancellationTokenSource != null)
                {
                    cancellationTokenSource.Dispose();
                }
            }
        }

        /// <summary>
        /// http://codereview.stackexchange.com/questions/96537/http-listener-multiple-requests-processing-loop 
        /// http://stackoverflow.com/questions/11100337/in-c-sharp-httplistener-can-i-detect-a-timeout
        /// </summary>
        internal async Task ListenAsync(int maxConcurrent, int concurrencyTimeoutInMs, CancellationToken cancellationToken)
        {
			//The list containing all the running tasks
			var runningRequests = new List<Task>();
			int requestNr = 0;
            // The amount of max concurrent requests - this rule is enforced by SemaphoreSlim
            using (SemaphoreSlim semaphore = new SemaphoreSlim(maxConcurrent, maxConcurrent))
            {
                while (listener.IsListening)
                {
                    try
                    {
						// wait for a new request, listener will throw a HttpListenerException AFTER we call listener.Stop()
						// causing an exit of this loop
						var listenerContext = await listener.GetContextAsync().ConfigureAwait(false);
						requestNr++;
						Log.Trace("Got a request ({0}).", requestNr);
		                // wait for the number of current requests to fall below max concurrent,
		                // also make sure to stop when cancellation is requested
		                bool conReceived=await semaphore.WaitAsync(concurrencyTimeoutInMs, cancellationToken).ConfigureAwait(false);
		                // With a finite timeout the wait can fail; the request is then logged and
		                // refused with 503, without the loop waiting for that reply to be written.
		                if (conReceived)
		                {
							// aquired a semaphore, clean up some not needed requests
							runningRequests.RemoveAll(t => t.IsCompleted);
							// create new task and continue WITHOUT awaiting
		                    runningRequests.Add(QueueRequestForProcessingAsync(listenerContext, semaphore, cancellationToken));
							Log.Trace("Added processing for a request ({0}).", requestNr);
						}
						else
						{
							Log.Warn("Failed to reserve processing for a request ({0}).", requestNr);
							_ = NetUtils.RespondAsync(listenerContext, HttpStatusCode.ServiceUnavailable, "service unavailable", "text/plain");
						}
					}
                    catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is OperationCanceledException)
                    {
                        // An exception after Stop, or the wait for a slot cancelled by StopAsync, ends
                        // the loop quietly; while still listening otherwise it is a real failure and
                        // propagates.
                        if (listener.IsListening && !cancellationToken.IsCancellationRequested)
                        {
                            throw;
                        }
                    }
                }

				// After the loop exits, waits for requests already running so StopAsync returns only
				// once they have finished; the semaphore they release is disposed after them.
				var aggregTask = Task.WhenAll(runningRequests.ToArray());
				try
				{
					await aggregTask.ConfigureAwait(false);
				}
				catch (Exception)
				{
					// The aggregate exception lists every failed request, not just the first one await
					// rethrows; it is null when requests were only cancelled before they started.
					foreach (var e in aggregTask.Exception?.InnerExceptions ?? Enumerable.Empty<Exception>())
					{
						Log.Warn(e, "Failed to process requests. Exception: {0}.", e.Message);
					}
				}
            }
        }

        private Task QueueRequestForProcessingAsync(
            HttpListenerContext context, SemaphoreSlim semaphore, CancellationToken cancellationToken)
        {
            // The continuation releases the semaphore whether processing succeeded or faulted, so
            // a failing request never leaks a slot; a failure is logged and the response aborted,
            // which closes its connection if no reply was closed yet.
            return Task.Run(() => ProcessRequestAsync(context)
                .ContinueWith(t =>
                {
                    semaphore.Release();
                    if (t.IsFaulted)
                    {
                        Log.Warn(t.Exception.InnerException, "Failed to process a request. Exception: {0}.", t.Exception.InnerException.Message);
                        context.Response.Abort();
                    }
                }, TaskScheduler.Default), cancellationToken);
        }

        private async Task ProcessRequestAsync(HttpListenerContext context)
        {
            bool found = await router.HandleAsync(context).ConfigureAwait(false);
            if (!found)
            {
                await NetUtils.RespondAsync(context, HttpStatusCode.NotFound, "not found", "text/plain").ConfigureAwait(false);
            }
            
        }

        public void Close()
        {
            listener.Close();
        }

        public void Dispose()
        {
            // Abort drops queued and in-flight requests instead of letting them finish.
            listener.Abort();
            GC.SuppressFinalize(this);
        }

        private static readonly ILogger Log = LoggerFactory.Default.Create("WebServer");
    }
}
