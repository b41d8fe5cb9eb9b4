/*
 * Declares no members, so any type can implement it as a marker.
 */
namespace Dralevio.Common
{
	public interface IClientCommandFactory
	{
	}
}
