namespace Dralevio.Common
{
	/// <summary>
	/// The client found the server's answer to a command wrong.
	/// </summary>
	public class k_ClientCommandException : k_CommandException
	{
		public k_ClientCommandException(string as_CommandName, string as_Message)
			: base(as_CommandName, 0, as_Message, false, null)
		{
		}
	}
}
