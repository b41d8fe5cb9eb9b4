/*
 * Empty interface, which k_ClientConnectionContext implements without adding members.
 */
namespace Dralevio.Longinus.Common
{
	public interface IClientConnectionContext
	{
	}
}
