using System;
using Microsoft;

namespace SiteRemoteNG.Framework.DataSource
{
	/// <summary>
	/// Arguments of a processed or failed data source.
	/// </summary>
	public class DataSourceProcessedEventArgs : EventArgs
	{
		/// <summary>
		/// .ctor
		/// </summary>
		public DataSourceProcessedEventArgs(IDataSource source, object responseData)
		{
			Requires.NotNull(source, nameof(source));
			// The null check runs on the boxed response value as an object.
			Requires.NotNull(responseData, nameof(responseData));

			Source = source;
			ResponseData = responseData;
		}

		/// <summary>
		/// .ctor
		/// </summary>
		public DataSourceProcessedEventArgs(IDataSource source, DataSourceException ex)
		{
			Requires.NotNull(source, nameof(source));
			Requires.NotNull(ex, nameof(ex));

			Source = source;
			Exception = ex;
		}

		/// <summary>
		/// Exception of data transmission.
		/// </summary>
		public DataSourceException Exception { get; private set; }

		/// <summary>
		/// Got from the object.
		/// </summary>
		public object ResponseData { get; private set; }

		/// <summary>
		/// Data source causing the event.
		/// </summary>
		public IDataSource Source { get; private set; }

		/// <summary>
		/// If data sending has failed.
		/// </summary>
		public bool Failed { get { return Exception != null; } }
	}
}
