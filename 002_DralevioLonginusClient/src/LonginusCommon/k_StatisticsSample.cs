/*
 * Immutable IStatisticsSample whose time stamp and value are fixed by the constructor; the time
 * stamp is stored as given and not converted to UTC.
 */
using System;

namespace Dralevio.Longinus.Common
{
	public class k_StatisticsSample<T> : IStatisticsSample<T>
	{
		private readonly DateTime mr_UtcTimeStamp;
		private readonly T mk_Value;

		public k_StatisticsSample(DateTime ar_UtcTimeStamp, T ak_Value)
		{
			mr_UtcTimeStamp = ar_UtcTimeStamp;
			mk_Value = ak_Value;
		}

		public DateTime UtcTimeStamp
		{
			get { return mr_UtcTimeStamp; }
		}

		public T Value
		{
			get { return mk_Value; }
		}
	}
}
