/*
 * One statistics value of type T with its UTC time stamp.
 */
using System;

namespace Dralevio.Longinus.Common
{
	public interface IStatisticsSample<T>
	{
		DateTime UtcTimeStamp { get; }
		T Value { get; }
	}
}
