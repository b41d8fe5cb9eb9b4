using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using Dralevio.Configuration.ReaderWriter;

namespace Dralevio.Configuration
{
	/// <summary>
	/// k_ConfigurationSourceBase is the base class for all classes implementing
	/// the IConfigurationSource interface.
	/// </summary>
	/// <remarks>
	/// While the IConfigurationSource interface offers great flexibility, this
	/// class implements a lot of common algorithms. Separation of concerns is
	/// achieved as much as possible, meaning implementation of certain logic is
	/// moved to the appropriate class.
	/// </remarks>
	public abstract class k_ConfigurationSourceBase : IConfigurationSource 
	{
		#region Private data members

		/// <summary>
		/// At most one writer; null means the source is read-only.
		/// </summary>
		private IConfigurationElementWriter mk_Writer;
		/// <summary>
		/// Keyed and ordered by priority, so ReaderInfos returns readers from lowest to highest
		/// priority and each priority may hold only one reader.
		/// </summary>
		private SortedDictionary<int, k_ReaderInfo> mk_ReaderInfos = 
			new SortedDictionary<int, k_ReaderInfo>();

		#endregion Private data members

		#region Construction

		protected k_ConfigurationSourceBase()
		{
		}

		#endregion Construction

		#region Implementation of IConfigurationSource

		/// <summary>
		/// Values come in ascending key order, that is, by increasing priority.
		/// </summary>
		public IEnumerable<k_ReaderInfo> ReaderInfos
		{
			get {return mk_ReaderInfos.Values; }
		}

		public IConfigurationElementWriter Writer
		{
			get { return mk_Writer; }
			private set { mk_Writer = value; }
		}

		public virtual void PreRead()
		{
		}

		public virtual void PreWrite()
		{
		}

		public virtual void PostRead()
		{
		}

		public virtual void PostWrite()
		{
		}

		#endregion

		#region Management of the IConfigurationElementReader

		/// <summary>
		/// Add a new reader to this configuration source. The newly created
		/// source will have the given reader for processing, with the
		/// given priority, with the given 'required' flag. In this context,
		/// required means that reading will throw an exception if the reader cannot be loaded.
		/// </summary>
		/// <param name="ak_Reader">The configuration reader to be used
		/// together with this source</param>
		/// <param name="ab_Required">True if loading the reader is required,
		/// meaning reading should throw an exception if the reader fails to
		/// load</param>
		/// <param name="ai_Priority">The priority of the reader, the higher
		/// the priority, the more it "wins" when configuration values are the
		/// same in all readers</param>
		protected virtual void AddReader(IConfigurationElementReader ak_Reader, 
										 bool ab_Required,
										 int ai_Priority)
		{
			try
			{
				// Dictionary.Add rejects a duplicate key with ArgumentException, which is rethrown
				// as a configuration error naming the priority.
				mk_ReaderInfos.Add(ai_Priority, 
										new k_ReaderInfo(ak_Reader, 
														 ab_Required));
			}
			catch (ArgumentException kas_Exception)
			{
				throw new k_ConfigurationErrorsException
					("Configuration reader with priority " + 
					 ai_Priority + 
					 " already exists." , 
					 kas_Exception);
			}
		}

		/// <summary>
		/// Remove the given reader from the list of readers used by this manager.
		/// </summary>
		/// <param name="ak_Reader">The reader to remove. Not having called
		/// required functions such as Open() will cause exceptions from any
		/// call from here on.</param>
		protected virtual void RemoveReader(IConfigurationElementReader ak_Reader)
		{
			// null marks "not found", so a reader under any priority, -1 included, is removed.
			int? i_Key = null;

			foreach (KeyValuePair<int, k_ReaderInfo> kp_Entry in mk_ReaderInfos)
			{
				// Matches by reference; removing a reader that was never added does nothing.
				if ((kp_Entry.Value.Reader == ak_Reader))
				{
					i_Key = kp_Entry.Key;
					break;
				}
			}

			if (i_Key != null)
				mk_ReaderInfos.Remove(i_Key.Value);
		}

		/// <summary>
		/// Remove the configuration writer, making this a read only
		/// configuration source
		/// </summary>
		protected virtual void RemoveWriter()
		{
			Writer = null;
		}

		/// <summary>
		/// Set the given configuration writer, meaning this configuration
		/// source will support writing after this call.
		/// </summary>
		/// <param name="ak_Writer">The writer to use for writing to this
		/// configuration source</param>
		protected virtual void SetWriter(IConfigurationElementWriter ak_Writer)
		{
			Writer = ak_Writer;
		}

		#endregion
	}
}
