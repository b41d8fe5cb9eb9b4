/*
 * Receives NSQ messages for one topic and channel and raises ReceivedAsync with each message body
 * wrapped as a byte segment. StartReceivingAsync creates as many consumers as the concurrency
 * value. They all share one logger adapter and one MessageHandler, and each finds nsqd through the
 * lookup address. The handler blocks until the subscribers finish before it returns.
 * StopReceivingAsync needs StartReceivingAsync to have run first, because the consumers array is
 * only set there.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft;
using NsqSharp;
using SiteRemoteNG.Framework.Communication.Messaging;

namespace SiteRemoteNG.Framework.Communication.Nsq.Messaging
{
    public class NsqReceiver : IReceiver<ArraySegment<byte>>
    {
        readonly SiteRemoteNG.Framework.Diagnostic.ILogger Log;

        private readonly string channelName;

        private Consumer[] consumers;
        private readonly string nsqLookupdUrl;
        private readonly string topicName;
        private readonly int concurrency;

        public NsqReceiver(SiteRemoteNG.Framework.Diagnostic.ILogger logger, string nsqLookupdUrl, string topic, string channel, int concurrency = 1)
        {
            Requires.NotNullOrEmpty(nsqLookupdUrl, nameof(nsqLookupdUrl));
            Requires.NotNullOrEmpty(topic, nameof(topic));
            Requires.NotNullOrEmpty(channel, nameof(channel));
            Requires.NotNull(logger, nameof(logger));
            // Concurrency must be at least 1, because it is the number of consumers created on
            // start.
            Requires.Range(concurrency > 0, nameof(concurrency));

            Log = logger;

            this.nsqLookupdUrl = nsqLookupdUrl;
            topicName = topic;
            channelName = channel;
            this.concurrency = concurrency;
        }

        public event Func<ArraySegment<byte>, Task> ReceivedAsync;

        public Task StartReceivingAsync()
        {
            var nsqLogger = new NsqLogger(Log);
            var hadler = new MessageHandler(this);

            // For example, a concurrency of 3 gives three consumers on the same topic and channel,
            // and NSQ spreads the channel's messages among them.
            consumers = Enumerable
                .Range(1, concurrency)
                .Select(it => new Consumer(topicName, channelName, nsqLogger))
                .ToArray();

            foreach (var it in consumers)
            {
                // Each consumer gets one handler thread, so the number of messages handled in
                // parallel equals concurrency.
                it.AddHandler(hadler, 1);
                it.ConnectToNsqLookupd(nsqLookupdUrl);
            }

            Log.Debug("Started. Concurrency: {0}", concurrency);

            // Connections are made synchronously above, so an already completed task is returned.
            return Task.CompletedTask;
        }

        public Task StopReceivingAsync()
        {
            return Task.WhenAll(consumers.Select(it=>it.StopAsync()));
        }

        public sealed class MessageHandler : IHandler
        {
            private readonly NsqReceiver receiver;

            public MessageHandler(NsqReceiver bus)
            {
                receiver = bus;
            }

            public void HandleMessage(IMessage message)
            {
                // Wait blocks the consumer's handler thread until the tasks from all subscribers
                // complete, so a message is only finished after they are done.
                receiver.ReceivedAsync.SafeWhenInvokeAll(new ArraySegment<byte>(message.Body)).Wait();
            }

            /// <summary>
            /// Messages that the library reports as failed are not acted on here.
            /// </summary>
            public void LogFailedMessage(IMessage message)
            { }
        }
    }
}
