using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft;

namespace SiteRemoteNG.Framework.DataSource
{
	/// <summary>
	/// Provides a container for times and its contents to interact with the collection as a whole.
	/// </summary>
	public class DataSourceCollection<TData, TResult> : IEnumerable<IDataSource<TData, TResult>>, IDisposable
	{
		private List<DataSourceInfo> dataSources = new List<DataSourceInfo>(10);

		private class DataSourceInfo
		{
			public IDataSource<TData, TResult> Source { get; set; }

			public DateTime UnblockedAt { get; set; }

			/// <summary>
			/// A source that does not implement IBlockable can always be blocked.
			/// </summary>
			public bool CanBeBlocked => !(Source is IBlockable) || ((IBlockable)Source).CanBeBlockedNow;
		}

		/// <summary>
		/// Adds an item to the collection
		/// </summary>
		public void Add(IDataSource<TData, TResult> dataSource)
		{
			ValidateDisposed();

			this.dataSources.Add(new DataSourceInfo
			{
				Source = dataSource,
				UnblockedAt = DateTime.MinValue
			});
		}

		/// <summary>
		/// Retrieves from the collection array items that are not locked to send.
		/// </summary>
		public IEnumerable<IDataSource<TData, TResult>> GetUnblocked()
		{
			ValidateDisposed();
			var now = DateTime.UtcNow;
			// The result is copied into an array so callers can iterate it while blocks change.
			return this.dataSources.Where(s => s.UnblockedAt <= now).Select(s => s.Source).ToArray();
		}

		/// <summary>
		/// Gets the number of array items in the collection
		/// </summary>
		public int Count
		{
			get
			{
				ValidateDisposed();
				return this.dataSources.Count;
			}
		}

		/// <summary>
		/// Gets point in time that has elapsed since the last call of the method until the data transfer
		/// </summary>
		public TimeSpan GetNextChangeTime()
		{
			ValidateDisposed();
			var now = DateTime.UtcNow;
			// Throws InvalidOperationException on an empty collection. A source that is blocked
			// and still blockable reports its remaining block time; otherwise its own NextDataTime
			// is used.
			return dataSources.Min(s => s.CanBeBlocked && s.UnblockedAt > now ? s.UnblockedAt - now : s.Source.NextDataTime);
		}

		/// <summary>
		/// Adds a method to the array that is triggered when the array items change the data, calling a message <see cref="IDataSource.Changed"/>
		/// </summary>
		public void RegisterChangesListener(Action<IDataSource> changedAction)
		{
			Requires.NotNull(changedAction, nameof(changedAction));
			ValidateDisposed();

			// Only sources present now are subscribed; sources added later do not get the
			// listener.
			this.dataSources.ForEach(it => it.Source.Changed += changedAction);
		}

		/// <summary>
		/// Removes the method from the array that is triggered when the array items change the data, calling a message <see cref="IDataSource.Changed"/>.
		/// </summary>
		public void UnregisterChangesListener(Action<IDataSource> changedAction)
		{
			Requires.NotNull(changedAction, nameof(changedAction));
			ValidateDisposed();

			this.dataSources.ForEach(it => it.Source.Changed -= changedAction);
		}

		/// <summary>
		/// Block sending data source for some time.
		/// </summary>
		/// <param name="source">Data source that should be blokced</param>
		/// <param name="delay">Time to block sending. Should be greater than TimeSpan.Zero.</param>
		public void TryBlockSource(IDataSource<TData, TResult> source, TimeSpan delay)
		{
			Requires.NotNull(source, nameof(source));
			Requires.Range(delay > TimeSpan.Zero, nameof(delay));
			// Sources that refuse blocking right now are left untouched. Every entry holding the
			// same source is moved.
			var dataSources = this.dataSources.Where(it => it.Source == source && it.CanBeBlocked);
			var utcTime = DateTime.UtcNow + delay;
			foreach (var dataSource in dataSources)
			{
				dataSource.UnblockedAt = utcTime;
			}
		}

		private void ValidateDisposed()
		{
			if(this.dataSources == null)
			{
				throw new ObjectDisposedException("DataSourceCollection");
			}
		}

		/// <summary>
		/// Disposes all data sources of the collection through <see cref="IDisposable.Dispose"/>
		/// </summary>
		public void Dispose()
		{
			if (this.dataSources == null)
			{
				return;
			}

			foreach (var item in this.dataSources)
			{
				item.Source.Dispose();
			}

			// A null list marks the collection disposed; ValidateDisposed then throws and a second
			// Dispose does nothing.
			this.dataSources = null;
		}

		/// <summary>
		/// Enumeration does not check for disposal and fails on the null list after Dispose.
		/// </summary>
		public IEnumerator<IDataSource<TData, TResult>> GetEnumerator() { return this.dataSources.Select(it => it.Source).GetEnumerator(); }

		IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}
}
