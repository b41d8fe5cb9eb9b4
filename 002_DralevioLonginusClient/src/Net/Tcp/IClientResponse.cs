/*
 * Response being filled in: a settable status line, header fields added one by one, body data
 * appended while CanAppendBodyData holds, and hooks around header and body.
 */
namespace Dralevio.Longinus.Client.Net.Tcp
{
	public interface IClientResponse
	{
		string StatusLine { get; set; }
		long RemainingBodyBytes { get; }
		bool CanAppendBodyData { get; }

		void AddHeaderField(string as_Name, string as_Value);
		void AppendBodyData(byte[] ak_DataChunk);
		void PrepareHeader();
		void CompleteHeader();
		void PrepareBody();
		void CompleteBody();
	}
}
