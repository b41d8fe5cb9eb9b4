/*
 * Publishes byte messages to a single NSQ topic through one Producer created in the constructor
 * for the given nsqd address. The semaphore limits async sends to five concurrent publishes. The
 * batch overload starts every send at once and awaits them all. Close stops the producer, sets it
 * to null and disposes the semaphore. After that, async sends throw ObjectDisposedException, and
 * calling Close again does nothing.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft;
using NsqSharp;
using SiteRemoteNG.Framework.Communication.Messaging;

namespace SiteRemoteNG.Framework.Communication.Nsq.Messaging
{
    public class NsqSender : ISender<ArraySegment<byte>>, IDisposable
    {
        private readonly SiteRemoteNG.Framework.Diagnostic.ILogger Log;
        private readonly string nsqdUrl;
        private Producer producer;
        private readonly string topicName;

        /// <summary>
        /// Allows at most five PublishAsync calls in flight at once; any further caller waits in
        /// WaitAsync until a slot is released.
        /// </summary>
        private SemaphoreSlim semaphore = new SemaphoreSlim(5, 5);

        public NsqSender(SiteRemoteNG.Framework.Diagnostic.ILogger logger, string nsqdUrl, string topic)
        {
            Requires.NotNullOrEmpty(nsqdUrl, nameof(nsqdUrl));
            Requires.NotNullOrEmpty(topic, nameof(topic));
            Requires.NotNull(logger, nameof(logger));

            Log = logger;
            this.nsqdUrl = nsqdUrl;
            topicName = topic;
            producer = new Producer(nsqdUrl, new NsqLogger(Log));
        }

        /// <summary>
        /// Always reports active, even after Close.
        /// </summary>
        public bool IsActive => true;

        public Task SendAsync(System.Collections.Generic.IEnumerable<ArraySegment<byte>> messages)
        {
            Requires.NotNull(messages, nameof(messages));

            return Task.WhenAll(messages.Select(it => SendAsync(it)));
        }

        public async Task SendAsync(ArraySegment<byte> message)
        {
            // Empty segments are rejected before anything is published.
            Assumes.True(message.Count > 0, nameof(message));

            if (producer == null) { throw new ObjectDisposedException(nameof(NsqSender)); }

            await semaphore.WaitAsync();
            try
            {
                // The segment is turned into a byte array because PublishAsync takes one.
                var data = message.ToArrayOriginalIfPossible();
                await producer.PublishAsync(topicName, data);
            }
            finally
            {
                // The slot is released in finally, so a publish that throws still frees its place
                // for the next waiter.
                semaphore.Release();
            }
        }

        public void Send(byte[] message)
        {
            Requires.NotNull(message, nameof(message));

            // This synchronous path does not use the semaphore or the disposed check that
            // SendAsync performs.
            producer.Publish(topicName, message);
        }

        public void Close()
        {
            // A null producer marks the sender as closed, so repeated Close or Dispose calls
            // return here.
            if (producer == null) { return; }

            producer.Stop();
            producer = null;
            semaphore.Dispose();
        }

        public void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }
    }
}
