using System;

namespace PelneZo.Models
{
	/// <summary>
	/// Thrown by GpsTime.UpdateTimeResult when a lookup is already running.
	/// </summary>
	public class GpsTimeInProgressException : Exception
	{
	}
}
