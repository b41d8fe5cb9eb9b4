/*
 * Recovery choices; None is the first member and the zero default.
 */
namespace SiteRemoteNG.Framework.Service
{
	public enum RecoverAction
    {
        None,
        Restart,
        Reboot,
        RunCommand
    }
}
