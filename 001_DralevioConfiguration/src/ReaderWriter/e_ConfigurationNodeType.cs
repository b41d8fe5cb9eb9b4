namespace Dralevio.Configuration.ReaderWriter
{
	/// <summary>
	/// The kind of node a configuration reader stands on.
	/// </summary>
	public enum e_ConfigurationNodeType
	{
		Element,
		EndElement,
	}
}
