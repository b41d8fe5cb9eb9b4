/*
 * Pushes received T items to ReceivedAsync handlers; reception is started and stopped
 * asynchronously.
 */
using System;
using System.Threading.Tasks;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
	public interface IReceiver<T> 
	{
		event Func<T, Task> ReceivedAsync;

		Task StartReceivingAsync();

		Task StopReceivingAsync();
	}
}
