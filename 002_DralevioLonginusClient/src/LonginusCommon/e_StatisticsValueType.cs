/*
 * The value types a stream can declare through IStreamDefinition.ValueType.
 */
namespace Dralevio.Longinus.Common
{
	public enum e_StatisticsValueType
	{
		Bool,
		Int32,
		Int64,
		Float32,
		Float64
	}
}
