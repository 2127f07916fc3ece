/*
 * Measures how far a high-accuracy location fix's timestamp lies from the device clock and stores
 * that gap, with the local time, into a TimeResult. Only one measurement may run at once; an
 * overlapping call throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelneZo.Models
{
	class GpsTime
	{
		private static int _inProgress = 0;
		public static async Task UpdateTimeResult(TimeResult timeResult)
		{
			if (Interlocked.CompareExchange(ref _inProgress, 1, 0) != 0)
			{
				throw new GpsTimeInProgressException();
			}

			try
			{
				var request = new GeolocationRequest(GeolocationAccuracy.High);

				var location = await Geolocation.GetLocationAsync(request);

				if (location != null)
				{
					var utc = DateTime.UtcNow;
					timeResult.LocalTime = utc.ToLocalTime();
					// Delta is fix time minus device UTC in ms; a null fix leaves timeResult
					// unchanged.
					timeResult.Delta = (location.Timestamp.ToUniversalTime().Ticks - utc.Ticks) / TimeSpan.TicksPerMillisecond;
				}
			}
			finally
			{
				Interlocked.Exchange(ref _inProgress, 0);
			}
		}
	}
}
