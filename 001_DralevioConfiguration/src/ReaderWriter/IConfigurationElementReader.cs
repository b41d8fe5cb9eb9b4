using System;

namespace Dralevio.Configuration.ReaderWriter
{
	/// <summary>
	/// Walks configuration data node by node; see k_ConfigurationElementReaderBase.
	/// </summary>
	public interface IConfigurationElementReader : IDisposable
	{
		void Open();
		void Close();
		bool Reset();
		bool MoveTo(string as_SymbolicPath);
		bool MoveToNext();
		bool Skip();
		e_ConfigurationNodeType Type { get; }
		string Name { get; }
		bool TryReadValue(Type ak_Type, ref object ak_Object);
	}
}
