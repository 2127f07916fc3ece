/*
 * Pairs a stopwatch with the offset that maps its readings to UTC milliseconds, captured once at
 * construction, plus fields for a GPS delta and latency.
 */
using System;
using System.Diagnostics;

namespace PelneZo.Models
{
	public class TimeResult
	{
		public DateTime LocalTime;
		public long Delta;
		public long Latency;
		public long StopwatchDelta;

		private Stopwatch _stopwatch;

		public TimeResult(Stopwatch stopwatch)
		{
			// Recalc this
			_stopwatch = stopwatch;
			// UTC ms at which the stopwatch read zero; adding it to a later reading converts that
			// reading to UTC ms.
			StopwatchDelta = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond - _stopwatch.ElapsedMilliseconds;
		}

		public long ConvertSWToStopwatchUtcMS(long timeSW)
		{
			return timeSW + StopwatchDelta;
		}

		public DateTime ConvertSWToGpsLocalDateTime(long timeSW)
		{
			var utc = new DateTime(ConvertSWToStopwatchUtcMS(timeSW) * TimeSpan.TicksPerMillisecond);
			return utc.ToLocalTime();
		}

		public static long ConvertUtcTo1970MS(long timeMS)
		{
			timeMS -= 62135596800000;

			return timeMS;
		}

		public Stopwatch Stopwatch => _stopwatch;
	}
}
