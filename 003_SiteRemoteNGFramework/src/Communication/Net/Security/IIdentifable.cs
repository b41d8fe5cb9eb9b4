/*
 * Exposes an integer ClientId for objects that carry a client identity.
 */
namespace SiteRemoteNG.Framework.Communication.Net.Security
{
	public interface IIdentifable
	{
		int ClientId { get; }
	}
}
