using System.Xml;

namespace Dralevio.Configuration.ReaderWriter
{
	/// <summary>
	/// k_XmlElementWriter is the counterpart of k_XmlElementReader over System.Xml.XmlWriter: a
	/// named value becomes an attribute of the current element, a value with an empty name its
	/// text, so k_XmlElementReader reads back what is written.
	/// </summary>
	public class k_XmlElementWriter : IConfigurationElementWriter
	{
		private readonly string ms_Uri;
		/// <summary>
		/// Null while closed.
		/// </summary>
		private XmlWriter mk_Writer;

		/// <summary>
		/// Writes to the file named by as_Uri, replacing it on every Open.
		/// </summary>
		public k_XmlElementWriter(string as_Uri)
		{
			ms_Uri = as_Uri;
		}

		public void Open()
		{
			Close();
			XmlWriterSettings lk_Settings = new XmlWriterSettings();
			lk_Settings.Indent = true;
			mk_Writer = XmlWriter.Create(ms_Uri, lk_Settings);
		}

		public void Close()
		{
			if (mk_Writer == null)
				return;
			mk_Writer.Close();
			mk_Writer = null;
		}

		public bool WriteStartDocument()
		{
			mk_Writer.WriteStartDocument();
			return true;
		}

		public void WriteEndDocument()
		{
			mk_Writer.WriteEndDocument();
		}

		public bool WriteStartElement(string as_Name)
		{
			mk_Writer.WriteStartElement(as_Name);
			return true;
		}

		public bool WriteEndElement()
		{
			mk_Writer.WriteEndElement();
			return true;
		}

		/// <summary>
		/// Values are written in their XML schema form (XmlConvert), the form
		/// k_XmlElementReader.TryReadValue parses.
		/// </summary>
		public void WriteElement(string as_Name, object ak_Value)
		{
			if (as_Name.Length > 0)
				mk_Writer.WriteStartAttribute(as_Name);
			mk_Writer.WriteValue(ak_Value);
			if (as_Name.Length > 0)
				mk_Writer.WriteEndAttribute();
		}
	}
}
