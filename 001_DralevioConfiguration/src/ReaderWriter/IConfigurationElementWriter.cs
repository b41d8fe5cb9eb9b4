namespace Dralevio.Configuration.ReaderWriter
{
	/// <summary>
	/// Writes configuration data as nested elements holding named values.
	/// </summary>
	public interface IConfigurationElementWriter
	{
		void Open();
		void Close();
		bool WriteStartDocument();
		void WriteEndDocument();
		bool WriteStartElement(string as_Name);
		bool WriteEndElement();
		/// <summary>
		/// Writes a named value of the current element; an empty name writes the element's own value.
		/// </summary>
		void WriteElement(string as_Name, object ak_Value);
	}
}
