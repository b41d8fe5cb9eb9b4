/*
 * Request of a TCP client command: first line, header dictionary, body data taken by a maximum
 * chunk size, and hooks around header and body.
 */
using System.Collections.Generic;

namespace Dralevio.Longinus.Client.Net.Tcp
{
	public interface IClientRequest
	{
		string FirstLine { get; }
		IDictionary<string, string> Header { get; }

		byte[] GetBodyData(long al_MaxChunkSize);
		void PrepareHeader();
		void CompleteHeader();
		void PrepareBody();
		void CompleteBody();
	}
}
