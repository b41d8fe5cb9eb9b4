/*
 * Looks up a message's target by its Target name in a registry; the security context is not used.
 */
using Microsoft;
using SiteRemoteNG.Framework.Communication.Net.Security;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
    public sealed class TargetSelectorByName : ITargetSelector
    {
        private readonly ITargetRegistry registry;
        public TargetSelectorByName(ITargetRegistry registry)
        {
            Requires.NotNull(registry, nameof(registry));
            this.registry = registry;
        }

        public bool TryGet(ISecurityContext context, Message message, out TargetInfo info)
        {
            Requires.NotNull(message, nameof(message));

            // The message must not be null. The result and info come straight from the registry
            // lookup.
            return registry.TryGet(message.Target, out info);
        }
    }
}
