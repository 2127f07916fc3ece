/*
 * Formats a millisecond span truncated to hundredths, using the shortest h:mm:ss layout that fits
 * and a leading minus for negatives.
 */
using System;

namespace PelneZo.Models
{
	class Utils : Base
	{
		public static string FormatMS(long ms, bool full, bool secOnly = false)
		{
			string result = "";

			// Convert to time
			var val = ms < 0 ? -ms : ms;
			val -= val % 10;

			var answer = TimeSpan.FromTicks(val * TimeSpan.TicksPerMillisecond);

			var format = secOnly ? "h\\:mm\\:ss" : "h\\:mm\\:ss\\.ff";
			// Example: 5430 ms gives "5.43", or "0:05.43" when full, since full only skips the
			// seconds-only layout.
			if (val < 60000 && !full)
			{
				format = secOnly ? "%s" : "s\\.ff";
			}
			else if (val < 3600000)
			{
				format = secOnly ? "m\\:ss" : "m\\:ss\\.ff";
			}

			result = answer.ToString(format);

			if (ms < 0)
			{
				result = "-" + result;
			}

			return result;
		}
	}
}
