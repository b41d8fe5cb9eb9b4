// Stand-in for the NsqSharp client library (not served here): the in-process broker that takes
// the place of nsqd and nsqlookupd for Producer and Consumer.
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace NsqSharp
{
    internal static class Broker
    {
        private static readonly Dictionary<string, Dictionary<string, BlockingCollection<byte[]>>> topics =
            new Dictionary<string, Dictionary<string, BlockingCollection<byte[]>>>();
        private static readonly Dictionary<string, List<byte[]>> waiting = new Dictionary<string, List<byte[]>>();

        /// <summary>
        /// Queue of a channel of a topic, made on first use; the consumers of a channel share it. The
        /// first channel of a topic gets what was published to it before.
        /// </summary>
        public static BlockingCollection<byte[]> GetChannel(string topic, string channel)
        {
            lock (topics)
            {
                if (!topics.TryGetValue(topic, out var channels))
                {
                    topics[topic] = channels = new Dictionary<string, BlockingCollection<byte[]>>();
                }
                if (!channels.TryGetValue(channel, out var queue))
                {
                    channels[channel] = queue = new BlockingCollection<byte[]>();
                    if (waiting.TryGetValue(topic, out var bodies))
                    {
                        waiting.Remove(topic);
                        bodies.ForEach(queue.Add);
                    }
                }
                return queue;
            }
        }

        /// <summary>
        /// Puts a copy of the message once into every channel of the topic, or keeps it until the
        /// topic has a channel.
        /// </summary>
        public static void Publish(string topic, byte[] body)
        {
            lock (topics)
            {
                if (topics.TryGetValue(topic, out var channels))
                {
                    foreach (var queue in channels.Values)
                    {
                        queue.Add((byte[])body.Clone());
                    }
                }
                else
                {
                    if (!waiting.TryGetValue(topic, out var bodies))
                    {
                        waiting[topic] = bodies = new List<byte[]>();
                    }
                    bodies.Add((byte[])body.Clone());
                }
            }
        }
    }
}
