/*
 * Starts and stops asynchronously, with IsRunning reporting the current state.
 */
using System.Threading.Tasks;

namespace SiteRemoteNG.Framework.Processing
{
	public interface IProcessor
	{
		Task StartAsync();

		Task StopAsync();

		bool IsRunning { get; }
	}
}
