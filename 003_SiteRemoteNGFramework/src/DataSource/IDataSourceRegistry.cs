/*
 * Registers typed data sources whose data and result types match the registry.
 */
namespace SiteRemoteNG.Framework.DataSource
{
	public interface IDataSourceRegistry<TData, TResult>
	{
		void Register(IDataSource<TData, TResult> packetSource);
	}
}
