/*
 * Hands out async reader/writer locks keyed by TKey, creating one AsyncReaderWriterLock for each
 * distinct key on first use and keeping it in a concurrent dictionary for later callers with the
 * same key. Callers await a read or write lock for a key and release it by disposing the returned
 * handle. Locks on different keys are separate instances and do not wait on each other.
 */
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace SiteRemoteNG.Framework.Concurrency
{
    public class ReaderWriterLockSet<TKey> : IDisposable
    {
        /// <summary>
        /// Entries are added on first use of a key and are not removed by this class, so the
        /// dictionary grows with the number of distinct keys seen.
        /// </summary>
        private readonly ConcurrentDictionary<TKey, AsyncReaderWriterLock> locks;

        public ReaderWriterLockSet()
        {
            this.locks = new ConcurrentDictionary<TKey, AsyncReaderWriterLock>();
        }

        public void Dispose()
        {
            // Disposes every lock created so far; the dictionary entries themselves stay in place.
            foreach (var l in this.locks.Values)
            {
                l.Dispose();
            }
        }

        #region API

        public async Task<IDisposable> AquireReadLockAsync(TKey id, CancellationToken cancellationToken = default)
        {
            var l = this.GetLock(id);
            // Completes once no writer holds this key's lock; disposing the returned handle
            // releases the read lock.
            var awaiter = await l.ReadLockAsync(cancellationToken);

            return awaiter;
        }

        public async Task<IDisposable> AquireWriteLockAsync(TKey id, CancellationToken cancellationToken = default)
        {
            var l = this.GetLock(id);
            var awaiter = await l.WriteLockAsync(cancellationToken);

            return awaiter;
        }

        #endregion API

        #region Private Methods

        private static AsyncReaderWriterLock CreateAsyncReaderWriteLock(TKey id)
        {
            return new AsyncReaderWriterLock();
        }

        private AsyncReaderWriterLock GetLock(TKey id)
        {
            // GetOrAdd may run the factory more than once when two threads race on a new key, but
            // only one lock is stored and returned to every caller.
            return this.locks.GetOrAdd(id, CreateAsyncReaderWriteLock);
        }

        #endregion Private Methods
    }
}
