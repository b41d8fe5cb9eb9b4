/*
 * Untyped data source view with name, target, address, timing and availability, a Changed event,
 * and callbacks for sending or processing failures.
 */
using System;
using SiteRemoteNG.Framework.Communication.Messaging;

namespace SiteRemoteNG.Framework.DataSource
{
	public interface IDataSource : IDisposable
	{
		event Action<IDataSource> Changed;

		string Name { get; }

		TimeSpan NextDataTime { get; }

		bool HasData { get; }

		string Target { get; }
		string Address { get; }

		Type GetResultType();

		void DataSendingFailed(SendingFailedException ex);

		void DataProcessingFailed(TargetException ex);
	}
}
