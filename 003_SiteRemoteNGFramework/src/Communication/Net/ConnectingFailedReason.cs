/*
 * Reasons a connection attempt failed, passed to IReconnectPolicy; Unknown is the zero default.
 */
namespace SiteRemoteNG.Framework.Communication.Net
{
	public enum ConnectingFailedReason
	{
        Unknown,
        NotAuthorized,
        NotServiced
    }
}
