/*
 * Response outcome codes; values start at 1, so a default zero value matches no member.
 */
namespace SiteRemoteNG.Framework.Communication.Messaging
{
	public enum MessageResponseStatus
	{
		Ok = 1,
		NotFound = 2,
		Error = 3,
		Busy = 4
	}
}
