namespace Dralevio.Common.Components
{
	/// <summary>
	/// Forwards to the service of type T that the service locator gives.
	/// </summary>
	public abstract class ServiceProxyBase<T>
	{
		private readonly IServiceLocator mk_ServiceLocator;

		protected ServiceProxyBase(IServiceLocator ak_ServiceLocator)
		{
			mk_ServiceLocator = ak_ServiceLocator;
		}

		protected T Inner
		{
			get { return mk_ServiceLocator.GetService<T>(); }
		}
	}
}
