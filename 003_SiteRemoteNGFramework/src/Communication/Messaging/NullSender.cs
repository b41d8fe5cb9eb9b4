/*
 * A sender that discards everything and always reports itself active, so a Bus built on it never
 * raises NotConnectedException.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
    public class NullSender<T> : ISender<T>
    {
        public bool IsActive
        {
            get { return true; }
        }

        public Task SendAsync(IEnumerable<T> messages)
        {
            return Task.CompletedTask;
        }

        public Task SendAsync(T message)
        {
            return Task.CompletedTask;
        }
    }
}
