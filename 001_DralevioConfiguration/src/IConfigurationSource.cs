using System.Collections.Generic;
using Dralevio.Configuration.ReaderWriter;

namespace Dralevio.Configuration
{
	/// <summary>
	/// The readers (lowest priority first) and the optional writer a configuration uses, with hooks
	/// run around each read and write.
	/// </summary>
	public interface IConfigurationSource
	{
		IEnumerable<k_ReaderInfo> ReaderInfos { get; }
		IConfigurationElementWriter Writer { get; }
		void PreRead();
		void PostRead();
		void PreWrite();
		void PostWrite();
	}
}
