/*
 * Reports whether the object may be blocked at the current moment.
 */
namespace SiteRemoteNG.Framework.DataSource
{
	public interface IBlockable
	{
		bool CanBeBlockedNow { get; }
	}
}
