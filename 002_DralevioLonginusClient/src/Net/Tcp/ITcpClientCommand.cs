using Dralevio.Common;

namespace Dralevio.Longinus.Client.Net.Tcp
{
	/// <summary>
	/// A command sent over the TCP connection: its request, its response and the steps around them.
	/// </summary>
	public interface ITcpClientCommand : IClientCommand
	{
		int Version { get; }
		IClientRequest Request { get; }
		IClientResponse Response { get; }

		void PrepareRequest();
		void CompleteRequest();
		void PrepareResponse();
		void CompleteResponse();
	}
}
