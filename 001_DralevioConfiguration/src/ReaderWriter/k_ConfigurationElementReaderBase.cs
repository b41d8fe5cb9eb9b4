using System;

namespace Dralevio.Configuration.ReaderWriter
{
	/// <summary>
	/// A k_ConfigurationElementReaderBase offers some base implementation for
	/// common reader implementations. Not all methods need to be overridden,
	/// but it is save practice to override all. Some methods are even required
	/// to be overriden as they are abstract.
	/// </summary>
	/// <remarks>
	/// All methods have to take every possibility into account, they can never
	/// rely on this class being in a specific state. A user is allowed to loop
	/// one time through all elements, only reading the values of interest. If
	/// the next call is Reset(), the method should be adapted to handle all
	/// required state change itself.
	/// </remarks>
	public abstract class k_ConfigurationElementReaderBase :
		IConfigurationElementReader
	{
		#region Implementation of IConfigurationElementReader

		public abstract void Close();

		/// <summary>
		/// Walks a slash-separated path such as "a/b/c" from the start of the data, skipping
		/// siblings until each name matches and then descending into it. Returns false when Reset
		/// fails, when a name is never found, or when there is nothing to descend into.
		/// </summary>
		public virtual bool MoveTo(string as_SymbolicPath)
		{
			// Start at the beginning
			if (!Reset() || !MoveToNext())
				return false;

			// An empty segment, as from a leading or trailing slash, has to match an element whose
			// Name is empty.
			string[] names = as_SymbolicPath.Split('/');

			int index = 0;
			bool endReached = true;
			while (index < names.Length && endReached)
			{
				// endReached is true while Skip still finds nodes; once Skip fails, the outer loop
				// stops and the path counts as not found.
				while (Name != names[index] && (endReached = Skip()))
				{
				}

				if (Name == names[index])
				{
					index++;

					// Only descend while segments remain, so the reader stays on the last matched
					// node.
					if (index < names.Length)
						if (!MoveToNext())
							return false;
				}
			}
			return (index == names.Length) ? true : false;
		}

		public abstract bool MoveToNext();

		public abstract e_ConfigurationNodeType Type { get;}

		public abstract string Name { get;}
		public abstract void Open();

		public abstract bool Reset();

		public abstract bool Skip();

		public abstract bool TryReadValue(Type ak_Type, ref object ak_Object);

		#endregion
		
		#region IDisposable Implementation		
		/// <summary>
		/// Releases the resources held by this reader.
		/// </summary>
		public abstract void Dispose();
		#endregion
	}
}
