/*
 * Holds a target handler, its deserializer and a concurrency limit, and counts active uses. Each
 * session from CreateSession adds one to the count and its Dispose removes one, both atomically.
 */
using System;
using System.Threading;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
    public class TargetInfo
    {
        /// <summary>
        /// With a limit of 0, IsBusy is true from the start, because the count begins at 0.
        /// </summary>
        private readonly int maxConcurrency;
        private int concurrency;

        public TargetInfo(ITarget target, Func<string, object> deserializer, int maxConcurrency)
        {
            Microsoft.Requires.NotNull(target, "target");
            Microsoft.Requires.NotNull(deserializer, "deserializer");

            this.Target = target;
            this.Deserializer = deserializer;
            this.maxConcurrency = maxConcurrency;
        }

        public ITarget Target { get; }

        public Func<string, object> Deserializer { get; }

        /// <summary>
        /// Busy once the count reaches the limit, so with maxConcurrency 2 a third concurrent
        /// request is refused.
        /// </summary>
        public bool IsBusy => concurrency >= maxConcurrency;

        public int Concurrency => concurrency;

        public IDisposable CreateSession() => new Session(this);

        /// <summary>
        /// Returned boxed as IDisposable. Every Dispose call decrements the count, so each session
        /// must be disposed exactly once.
        /// </summary>
        private struct Session : IDisposable
        {
            private readonly TargetInfo info;

            public Session(TargetInfo info)
            {
                this.info = info;
                Interlocked.Increment(ref info.concurrency);
            }

            public void Dispose() => Interlocked.Decrement(ref info.concurrency);
        }
    }
}
