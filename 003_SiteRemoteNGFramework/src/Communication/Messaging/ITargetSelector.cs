/*
 * Picks the TargetInfo for a message within a security context, reporting success through a bool.
 */
using SiteRemoteNG.Framework.Communication.Net.Security;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
	public interface ITargetSelector
	{
		bool TryGet(ISecurityContext context, Message message, out TargetInfo info);
	}
}
