/*
 * Exposes the next packet time and accepts a data state and a base delay.
 */
using System;

namespace SiteRemoteNG.Framework.DataSource
{
	public interface IDataSourceDelay
	{
		TimeSpan NextPacketTime { get; }

		void SetDataState(bool has);

		void SetBaseDelaying(TimeSpan delaying);
	}
}
