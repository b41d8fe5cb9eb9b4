/*
 * Empty interface; IStatisticsManager.GetData hands out stream data as this type.
 */
namespace Dralevio.Longinus.Common
{
	public interface IStreamData
	{
	}
}
