using System;
using SiteRemoteNG.Framework.Diagnostic;

namespace SiteRemoteNG.Framework.DataSource
{
	/// <summary>
	/// Realization of object, that transfers data with delay.
	/// </summary>
	public abstract class DelayedDataSource<TData, TResult> : DataSourceBase<TData, TResult>
	{
		private readonly IDataSourceDelay delay;

		/// <summary>
		/// .ctor
		/// </summary>
		protected DelayedDataSource(ILogger logger, string name, IDataSourceDelay delay, bool hasData)
			: base (logger, name)
		{
			this.delay = delay;
			// The cache is set directly so construction raises no Changed event.
			cachedHasData = hasData;
			this.delay.SetDataState(hasData);
		}

		protected override void UpdateHasData(bool has)
		{
			// The delay is updated before the base raises Changed, so listeners see the new
			// pacing.
			delay.SetDataState(has);
			base.UpdateHasData(has);
		}

		/// <summary>
		/// Set base value of time delay between data sending.
		/// </summary>
		protected void SetDelaying(TimeSpan delaying) { delay.SetBaseDelaying(delaying); }

		/// <summary>
		/// Overrides <see cref="DataSourceBase{TData, TResult}.NextDataTime"/> with the NextPacketTime of the delay.
		/// </summary>
		public override TimeSpan NextDataTime { get { return delay.NextPacketTime; } }

		/// <summary>
		/// Returns true if there is data to send and <see cref="NextDataTime"/> has elapsed.
		/// </summary>
		public override bool HasData { get { return cachedHasData && NextDataTime <= TimeSpan.Zero; } }

		/// <summary>
		/// <see cref="DataSourceBase{TData, TResult}"/>
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0}. Data: {1}; NextTime: {2}; HasData: {3}", Name, cachedHasData, NextDataTime, HasData);
		}
	}
}
