// Stand-in for NsqSharp.Consumer: takes the messages of its channel from the in-process broker;
// the nsqlookupd address is not used.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NsqSharp.Core;

namespace NsqSharp
{
    public class Consumer
    {
        private readonly string topic;
        private readonly string channel;
        private readonly ILogger logger;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly List<Task> workers = new List<Task>();
        private IHandler handler;
        private int threads;

        public Consumer(string topic, string channel, ILogger logger)
        {
            this.topic = topic;
            this.channel = channel;
            this.logger = logger;
        }

        public void AddHandler(IHandler handler, int threads = 1)
        {
            this.handler = handler;
            this.threads = threads;
        }

        /// <summary>
        /// Joins the channel and starts one worker per handler thread.
        /// </summary>
        public void ConnectToNsqLookupd(params string[] addresses)
        {
            var queue = Broker.GetChannel(topic, channel);
            for (int i = 0; i < threads; i++)
            {
                workers.Add(Task.Factory.StartNew(() =>
                {
                    try
                    {
                        foreach (var body in queue.GetConsumingEnumerable(stop.Token))
                        {
                            var message = new Message(body);
                            try
                            {
                                handler.HandleMessage(message);
                            }
                            catch (Exception ex)
                            {
                                logger.Output(LogLevel.Error, ex.Message);
                                // In this stub a handler exception calls LogFailedMessage at once
                                // and the message is not redelivered; NsqSharp instead requeues it
                                // and calls LogFailedMessage only once MaxAttempts is exceeded.
                                handler.LogFailedMessage(message);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }, TaskCreationOptions.LongRunning));
            }
        }

        public Task StopAsync()
        {
            stop.Cancel();
            return Task.WhenAll(workers);
        }

        private class Message : IMessage
        {
            public Message(byte[] body)
            {
                Body = body;
            }

            public byte[] Body { get; }
        }
    }
}
