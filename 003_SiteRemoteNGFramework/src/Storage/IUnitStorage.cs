namespace SiteRemoteNG.Framework.Storage
{
	/// <summary>
	/// Provides persistent storage for a given unit (or collection of bytes)
	/// </summary>
	public interface IUnitStorage<TUnit>
	{
		/// <summary>
		/// Returns the stored unit.
		/// </summary>
		TUnit Load();

		void Save(TUnit unitToSave);
	}
}
