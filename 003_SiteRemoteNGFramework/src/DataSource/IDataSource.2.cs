/*
 * Typed data source: TryGetData yields data, and DataProcessed receives its result.
 */
using System;

namespace SiteRemoteNG.Framework.DataSource
{
	public interface IDataSource<T, TResult> : IDataSource, IDisposable
	{
		bool TryGetData(out T data);

		void DataProcessed(TResult resultData);
	}
}
