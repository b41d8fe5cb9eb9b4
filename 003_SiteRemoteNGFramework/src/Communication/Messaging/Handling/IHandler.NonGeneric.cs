namespace SiteRemoteNG.Framework.Communication.Messaging.Handling
{
	/// <summary>
	/// Any handler, whatever command type it handles; what IHandlerRegistry registers.
	/// </summary>
	public interface IHandler
	{
	}
}
