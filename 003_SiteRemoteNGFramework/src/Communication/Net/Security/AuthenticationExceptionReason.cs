/*
 * Reason codes for authentication exceptions; NotFound is the zero default.
 */
namespace SiteRemoteNG.Framework.Communication.Net.Security
{
	public enum AuthenticationExceptionReason
	{
		NotFound,
		Disabled
	}
}
