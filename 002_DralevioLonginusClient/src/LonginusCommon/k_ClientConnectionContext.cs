/*
 * Empty implementation of IClientConnectionContext, with no state and no added members.
 */
namespace Dralevio.Longinus.Common
{
	public class k_ClientConnectionContext : IClientConnectionContext
	{
	}
}
