using System;
using Microsoft;
using SiteRemoteNG.Framework.Diagnostic;

namespace SiteRemoteNG.Framework.DataSource
{
	/// <summary>
	/// Core class for the implementation of objects that must transfer data.
	/// </summary>
	public abstract class DataSourceBase<TData, TResult> : IDataSource<TData, TResult>
	{
		protected readonly ILogger Log;
		protected bool cachedHasData;

		/// <summary>
		/// If there is an object to send.
		/// </summary>
		public abstract bool HasData { get; }

		/// <summary>
		/// .ctor
		/// </summary>
		protected DataSourceBase(ILogger logger, string name)
		{
			// A null logger or an empty name throws, so Log and Name are never missing.
			Requires.NotNull(logger, nameof(logger));
			Requires.NotNullOrEmpty(name, nameof(name));

			this.Log = logger;
			this.Name = name;
		}

		/// <summary>
		/// if the state of the object has been changed, it will send a notification about it.
		/// </summary>
		/// <param name="has">Has or not object for sending</param>
		protected virtual void UpdateHasData(bool has)
		{
			// Changed is raised only when data goes from none to some, not when data goes away or
			// stays present.
			var raiseChanged = has && !cachedHasData;
			cachedHasData = has;
			if (raiseChanged)
			{
				Changed?.Invoke(this);
			}
		}

		/// <summary>
		///<inheritDoc/>
		/// </summary>
		public event Action<IDataSource> Changed;

		/// <summary>
		/// Gets the time of the next object check for sending.
		/// </summary>
		public virtual TimeSpan NextDataTime
		{
			get
			{
				if (!HasData)
				{
					// Without data, the next check is one minute away.
					return TimeSpan.FromMinutes(1);
				}
				return TimeSpan.Zero;
			}
		}

		/// <summary>
		/// Gets the debugging name of the object.
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// Closes the object and frees all resource. After the object will not work.
		/// </summary>
		public virtual void Close() { }

		public abstract string Target { get; }

		public abstract string Address { get; }

		public abstract void DataProcessed(TResult resultData);

		public abstract void DataProcessingFailed(TargetException ex);

		public abstract void DataSendingFailed(SendingFailedException ex);

		public abstract bool TryGetData(out TData data);

		public abstract Type GetResultType();

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents this instance.
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0}-NextTime:{1}; HasData:{2}", Name, NextDataTime, HasData);
		}

		public void Dispose()
		{
			// Dispose only calls Close; subclasses release resources by overriding Close.
			Close();
		}
	}
}
