/*
 * Names a statistics stream and the e_StatisticsValueType of its values.
 */
namespace Dralevio.Longinus.Common
{
	public interface IStreamDefinition
	{
		string Name { get; }
		e_StatisticsValueType ValueType { get; }
	}
}
