using System;
using Microsoft;

namespace SiteRemoteNG.Framework.DataSource
{
	/// <summary>
	/// Date, time, or relative duration is not a fixed point of time on the time scale, and a period of time having a known duration, but unknown starting or ending point, or with neither.
	/// </summary>
	public class DelayStrategy : IDataSourceDelay
	{
		private bool hasData;
		private TimeSpan minDelayBetweenPackets;
		private DateTime noDataSinceUtc;
		private readonly TimeSpan delayAfterHasDataChangedBeforeSendPacketwaitAfterFirstPacket;

		/// <summary>
		/// Gets the core date period, or, if there is nothing to send, then the minimum date period.
		/// </summary>
		public TimeSpan NextPacketTime
		{
			get
			{
				// Without data the full minimum delay is reported, so the poller keeps waiting.
				if (!this.hasData)
				{
					return minDelayBetweenPackets;
				}

				var timeSpan = DateTime.UtcNow - noDataSinceUtc;
				// A negative span means the clock went backwards; sending is then allowed at once
				// rather than waiting longer.
				if (timeSpan > minDelayBetweenPackets || timeSpan.Ticks < 0)
				{
					return TimeSpan.Zero;
				}

				// For example, with a 10 s minimum and 4 s since noDataSinceUtc, 6 s remain.
				return minDelayBetweenPackets - timeSpan;
			}
		}

		/// <summary>
		/// .ctor
		/// </summary>
		/// <param name="minDelayBetweenPackets">Min delay.</param>
		/// <param name="delayAfterHasDataChangedBeforeSendPacket">Delay before send.</param>
		/// <param name="firstSendingImmediately">If first sending should be made immediately</param>
		public DelayStrategy(TimeSpan minDelayBetweenPackets, TimeSpan delayAfterHasDataChangedBeforeSendPacket, bool firstSendingImmediately)
		{
			this.SetBaseDelaying(minDelayBetweenPackets);
			// MinValue puts the reference far in the past, so the first packet is due at once.
			noDataSinceUtc = firstSendingImmediately ? DateTime.MinValue : DateTime.UtcNow;
			delayAfterHasDataChangedBeforeSendPacketwaitAfterFirstPacket = delayAfterHasDataChangedBeforeSendPacket;
		}

		/// <summary>
		/// Delegate constructor without second parameter.
		/// </summary>
		/// <param name="delaying">Min delay.</param>
		/// <param name="firstSendingImmediately">If first sending should be made immediately</param>
		public DelayStrategy(TimeSpan delaying, bool firstSendingImmediately)
			: this(delaying, TimeSpan.Zero, firstSendingImmediately) {}

		/// <summary>
		/// The date of <see cref="DateTime.UtcNow"/> to send the status of the object.
		/// </summary>
		/// <param name="hasData">If you have an object to send</param>
		public void SetDataState(bool hasData)
		{
			// The moment data runs out starts the pacing interval.
			if (this.hasData && !hasData)
			{
				this.noDataSinceUtc = DateTime.UtcNow;
			}
			else if (!this.hasData && hasData && this.delayAfterHasDataChangedBeforeSendPacketwaitAfterFirstPacket != TimeSpan.Zero && DateTime.UtcNow - this.noDataSinceUtc > this.minDelayBetweenPackets)
			{
				this.noDataSinceUtc = DateTime.UtcNow - this.minDelayBetweenPackets + this.delayAfterHasDataChangedBeforeSendPacketwaitAfterFirstPacket;
			}

			this.hasData = hasData;
		}

		/// <summary>
		/// The distance between the date of sending packets, so how often can I ping the recipient.
		/// </summary>
		public void SetBaseDelaying(TimeSpan delaying)
		{
			// Zero or negative values throw, so the pacing delay is always positive.
			Requires.Range(delaying > TimeSpan.Zero, nameof(delaying));

			this.minDelayBetweenPackets = delaying;
		}
	}
}
