/*
 * Sends a client command synchronously, or asynchronously to a given receiver address.
 */
using System;
using System.Threading.Tasks;

namespace Dralevio.Common
{
	public interface IClientCommandSender : IDisposable
	{
		void SendCommand(IClientCommand command);

		Task SendCommandAsync(IClientCommand command, String receiverAddress);
	}
}
