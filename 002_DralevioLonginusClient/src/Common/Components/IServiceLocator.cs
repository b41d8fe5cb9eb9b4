/*
 * Resolves a service by its type; ServiceProxyBase calls GetService on every Inner access.
 */
namespace Dralevio.Common.Components
{
	public interface IServiceLocator
	{
		T GetService<T>();
	}
}
