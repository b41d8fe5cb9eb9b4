// Stand-in for NsqSharp.Producer: publishes to the in-process broker; the nsqd address is not used.
using System.Threading.Tasks;
using NsqSharp.Core;

namespace NsqSharp
{
    public class Producer
    {
        public Producer(string nsqdAddress, ILogger logger)
        {
        }

        public void Publish(string topic, byte[] message)
        {
            Broker.Publish(topic, message);
        }

        public Task PublishAsync(string topic, byte[] message)
        {
            Broker.Publish(topic, message);
            return Task.CompletedTask;
        }

        public void Stop()
        {
        }
    }
}
