using System;
using System.Xml;
using System.IO;

namespace Dralevio.Configuration.ReaderWriter 
{
	/// <summary>
	/// k_XmlElementReader is an adapter for the framework's System.Xml.XmlReader.
	/// For the most part, it simply offers the same interface. However to make this
	/// a suitable candidate for reading our configuration file, it must keep the
	/// XmlReader in a very specific state when, for example, a property is returned.
	/// </summary>
	/// <remarks>
	/// States and changes between states:
	/// - Start state               . Start playing right away;
	/// - Element                   . when element, forward to attribs, text, 
	///                               endelement in correct manner
	/// - EndElement                . meet all requirements
	/// - Attributes nodes          . meet all requirements
	/// - Text                      . meet all requirements
	/// - XmlReader Reads EndOfFile . meet all requirements
	/// 
	/// For each respective state, the following has to happen at succession:
	/// - Start State               -> Normal
	/// - Element State             -> Never 
	/// - EndElement State          -> Go back to where you came from, after each
	///                                And, return false to client, signifying that
	///                                this was the end of the element.
	/// - Attribute Nodes State     -> Normal
	/// - XmlReader Reads EndOfFile -> Normal, next state should be set since
	///                                the next XmlReader state will be EndOfFile
	///                                anyway
	/// - Any of above              -> Go back exactly 1 XmlReader state.
	/// </remarks>
	public class k_XmlElementReader : k_ConfigurationElementReaderBase
	{
		#region Data members

		/// <summary>
		/// Null while closed; Reset recreates it for the Uri and Document sources.
		/// </summary>
		private XmlReader mk_Reader;
		/// <summary>
		/// Set once the current element's attributes are exhausted, so MoveToNext reads on instead
		/// of asking for more attributes.
		/// </summary>
		private bool mb_AttributesIterated;
		private e_ConfigurationNodeType me_Type;
		/// <summary>
		/// Remembers a self-closing element so MoveToNext can report a synthetic end element for
		/// it, since XmlReader emits no EndElement node for it.
		/// </summary>
		private bool mb_WasEmpty;
		/// <summary>
		/// Holds the URI string, document or reader, depending on me_ReaderType.
		/// </summary>
		private object mk_Reference;
		private ReaderType me_ReaderType;

		private enum ReaderType
		{
			Uri = 0,
			Document = 1,
			Reader = 2,
		}

		#endregion Data members

		#region Construction and Initialization

		/// <summary>
		/// Construct an k_XmlElementReader that uses the configuration file specified
		/// by the given parameter.
		/// </summary>
		/// <param name="as_Uri">The URI to use, specified in the form of an
		/// URI. This URI can be anything if supported by XmlReader. Typically this
		/// would be a filename.</param>
		public k_XmlElementReader(string as_Uri)
		{
			me_ReaderType = ReaderType.Uri;
			mk_Reference = as_Uri;
		}

		/// <summary>
		/// Constructor usable if someone provided an open XmlReader
		/// to contain configuration information.
		/// </summary>
		/// <remarks>
		/// The XmlReader is immediately positioned to its first element upon
		/// construction. It is assumed this element conforms to the object you
		/// are trying to read.
		/// </remarks>
		/// <param name="ak_XmlReader">The XmlReader to use.</param>
		public k_XmlElementReader(XmlReader ak_XmlReader)
		{
			me_ReaderType = ReaderType.Reader;
			mk_Reference = ak_XmlReader;
			mk_Reader = ak_XmlReader;

			// A supplied reader cannot be reset, so it is positioned on its first element here
			// instead of in Reset.
			this.SearchForNextElement();
		}

		/// <summary>
		/// Construct an k_XmlElementReader that uses the given XmlDocument as
		/// its configuration source. 
		/// </summary>
		/// <param name="ak_XmlDocument">The object containing the XML data</param>
		/// <remarks>
		/// The XmlDocument should be opened before using this reader, if not,
		/// opening is performed when you start reading
		/// </remarks>
		public k_XmlElementReader(XmlDocument ak_XmlDocument)
		{
			me_ReaderType = ReaderType.Document;
			mk_Reference = ak_XmlDocument;
		}
		#endregion

		#region Auxiliary functions
		/// <summary>
		/// Maps the XmlReader node to this reader's node type; attributes and text are reported as
		/// elements so values read the same way. Other node types leave the previous type
		/// unchanged.
		/// </summary>
		private void HandleState()
		{
			// We have to set our configuration element type to the corresponding one
			switch (mk_Reader.NodeType)
			{
				// Element start tag: the - for this reader - most ineteresting
				// configuration element type. Can be the element enclosing
				// attributes and/or text or the first element of a list of
				// elements.
				case XmlNodeType.Element:
					me_Type = e_ConfigurationNodeType.Element;
					mb_WasEmpty = mk_Reader.IsEmptyElement;
					break;
				
				// Attrbute currently being read; return as element
				case XmlNodeType.Attribute:
					me_Type = e_ConfigurationNodeType.Element;
					break;

				// XmlReader is now reading textual data encompassed by an
				// element tag: consider this the same as attribute value
				// reading
				case XmlNodeType.Text:
					me_Type = e_ConfigurationNodeType.Element;
					break;

				// Same as element
				case XmlNodeType.EndElement:
					me_Type = e_ConfigurationNodeType.EndElement;
					break;
			}
			
		}

		/// <summary>
		/// Find the next element to read. If one could not be found, search for
		/// an element consisting only of attributes
		/// </summary>
		private bool SearchForNextElement()
		{
			// Skips declarations, comments and whitespace up to the first element; false means the
			// input has no element left.
			while (mk_Reader.NodeType != XmlNodeType.Element)
			{
				// We didn't find an element, try again.
				if (! mk_Reader.Read())
					return false;                           // End of file
			}
			
			if (mk_Reader.IsEmptyElement)
				mb_WasEmpty = true;
			else
				mb_WasEmpty = false;

			return true;
		}
		#endregion

		#region IConfigurationElementReader Members
		
		/// <summary>
		/// Close this reader, meaning Dispose() will be called on any
		/// native handles it holds.
		/// </summary>
		public override void Close()
		{
			// If we are already closed, return
			if (mk_Reader == null)
				return;

			// Now close it
			mk_Reader.Close();
			mk_Reader = null;
		}

		public override void Dispose()
		{
			Close();
		}

		/// <summary>
		/// Regarding empty elements:
		/// Note that when we encounter an empty element, we first return
		/// it as a regular begin element, meaning the user has to call
		/// MoveNext() one more time to get the end element. The following 
		/// forms are supported:
		/// <para/> &lt;Element Attribute="X"/&gt;
		/// <para/> &lt;Element&gt;Text&lt;/Element&gt;
		/// <para/> &lt;Element Attribute="X"&gt;Text&lt;/Element&gt;
		/// <para/> In the latest form, all attributes must all come before
		/// the text segment of the element.
		/// </summary>
		/// <returns></returns>
		public override bool MoveToNext()
		{
			// Order per element: each attribute, then for a self-closing element a synthetic end
			// element, else the next real node. Node kinds other than element, attribute, end
			// element and text are read past.
			while (true)
			{
				// Return the next attribute of the current element, if any
				if (mb_AttributesIterated ||
					(mk_Reader.NodeType != XmlNodeType.Element &&
					mk_Reader.NodeType != XmlNodeType.Attribute) ||
					!mk_Reader.MoveToNextAttribute())
				{
					// A self-closing element has no real end node, so one is reported here once
					// and the flag is cleared to avoid repeating it.
					if (mb_AttributesIterated == false &&
						mb_WasEmpty)
					{
						// Go for end element next
						mb_AttributesIterated = true;
						mb_WasEmpty = false;
						me_Type = e_ConfigurationNodeType.EndElement;
						return true;
					}

					if (!mk_Reader.Read())
						return false;

					mb_AttributesIterated = false;
				}

				if (mk_Reader.NodeType == XmlNodeType.Element)
					break;

				if (mk_Reader.NodeType == XmlNodeType.Attribute)
					break;

				if (mk_Reader.NodeType == XmlNodeType.EndElement)
					break;

				if (mk_Reader.NodeType == XmlNodeType.Text)
					break;
			}

			HandleState();
			mb_AttributesIterated = false;
			
			return true;
		}

		/// <summary>
		/// Only valid while open; after Close this throws.
		/// </summary>
		public override string Name { get { return mk_Reader.Name;} }


		public override void Open()
		{
			// Open the file internally, 
			bool b_Result = Reset();
		}

		/// <summary>
		/// Reopens from scratch for URI and document sources; a supplied reader cannot rewind, so
		/// Reset returns false and MoveTo always fails for it.
		/// </summary>
		public override bool Reset()
		{
			switch (me_ReaderType)
			{
				case ReaderType.Uri:
					// Open our file
					Close();
					mk_Reader = XmlReader.Create(mk_Reference as string);
					break;

				case ReaderType.Document:
					Close();
					mk_Reader = new XmlNodeReader(
						mk_Reference as XmlDocument);
					break;

				case ReaderType.Reader:
					return false;	// Cannot reset reader
			}

			// Take first ready element, if not then no elements are available,
			// return
			return SearchForNextElement();
		}

		/// <summary>
		/// On an attribute, XmlReader.Skip does not move to the next sibling, so the next attribute
		/// or node is reached through MoveToNext instead.
		/// </summary>
		public override bool Skip()
		{
			// If we are attribute nodes, MoveToNext is the right way to go
			if (mk_Reader.NodeType == XmlNodeType.Attribute)
				return MoveToNext();

			mk_Reader.Skip();
			mb_WasEmpty = false;			// The skipped element's pending end is skipped with it

			// Moves past nodes this reader does not report, such as comments and whitespace.
			while (mk_Reader.NodeType != XmlNodeType.Element &&
				mk_Reader.NodeType != XmlNodeType.Attribute &&
				mk_Reader.NodeType != XmlNodeType.EndElement &&
				mk_Reader.NodeType != XmlNodeType.Text)
			{
				if (! mk_Reader.Read())
					return false;
			}

			HandleState();
			return true;
		}

		public override bool TryReadValue(Type ak_Type,
										  ref object ak_Object)
		{
			try
			{
				switch (mk_Reader.NodeType)
				{
					case XmlNodeType.Element:
						// Reading element content consumes the whole element, end tag included, so
						// no synthetic end element is pending after it.
						ak_Object = mk_Reader.ReadElementContentAs(ak_Type, null);
						mb_WasEmpty = false;			// We've read all element, so its empty
						break;

					case XmlNodeType.Attribute:
					case XmlNodeType.Text:
						ak_Object = mk_Reader.ReadContentAs(ak_Type, null);
						break;
						
					default:
						return false;
				}
			}
			catch (Exception)
			{
				return false;
			}

			// Unfortunately after reading attribute(s), we can't return
			// XmlReader.NodeType directly. We first have to go to our parent
			// element. Check for this here.
			if (mk_Reader.NodeType == XmlNodeType.Element ||
				mk_Reader.NodeType == XmlNodeType.EndElement ||
				mk_Reader.NodeType == XmlNodeType.Text)
			{
				// Set the correct state
				HandleState();
			}
			else
			{
				MoveToNext();
			}
			return true;
		}

		public override e_ConfigurationNodeType Type
		{
			get
			{ 
				return me_Type;
			}
		}

		#endregion

	}
}
