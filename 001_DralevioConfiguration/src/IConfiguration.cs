namespace Dralevio.Configuration
{
	/// <summary>
	/// Marks a configuration access point such as k_Configuration.
	/// </summary>
	public interface IConfiguration
	{
	}
}
