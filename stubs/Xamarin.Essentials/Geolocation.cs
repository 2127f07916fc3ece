// Stand-in for Xamarin.Essentials.Geolocation and the GPS device: every request answers a fix
// stamped with the machine's current UTC time. The exceptions are the ones the app catches.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
	public static class Geolocation
	{
		public static Task<Location> GetLocationAsync(GeolocationRequest request) =>
			Task.FromResult(new Location { Timestamp = DateTimeOffset.UtcNow });
	}

	public class GeolocationRequest
	{
		public GeolocationRequest(GeolocationAccuracy accuracy)
		{
		}
	}

	public enum GeolocationAccuracy
	{
		High = 4
	}

	public class Location
	{
		public DateTimeOffset Timestamp { get; set; }
	}

	public class FeatureNotSupportedException : NotSupportedException
	{
	}

	public class FeatureNotEnabledException : InvalidOperationException
	{
	}

	public class PermissionException : UnauthorizedAccessException
	{
	}
}
