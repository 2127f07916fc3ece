/*
 * Holds the bindable timing state and the list of recorded starts, and turns millisecond times
 * into six-digit gun codes whose last digit is a checksum. Each property setter raises a change
 * notification only when the value actually changes. SetStarts installs a collection, and
 * UpdateStarts recomputes each start's result as the wrapped millisecond gap from KnownGunCode to
 * that start's code, reporting problems through Status.
 */
using System;
using System.Linq;

using System.Collections.ObjectModel;


namespace PelneZo.Models
{
	public class Data : BaseNotifyPropertyChanged
	{
		public Data()
		{
		}

		public bool TimerRunning
		{
			get => _timerRunning;
			set
			{
				if (value != _timerRunning)
				{
					_timerRunning = value;
					OnPropertyChanged();
				}
			}
		}

		public string SyncTime
		{
			get => _syncTime;
			set
			{
				if (value != _syncTime)
				{
					_syncTime = value;
					OnPropertyChanged();
				}
			}
		}

		public DateTime UtcGpsTimer
		{
			get => _utcGpsTimer;
			set
			{
				if (value != _utcGpsTimer)
				{
					_utcGpsTimer = value;
					OnPropertyChanged();
				}
			}
		}

		public long TimerStartSW
		{
			get => _timerStartSW;
			set
			{
				if (value != _timerStartSW)
				{
					_timerStartSW = value;
					OnPropertyChanged();
				}
			}
		}

		public bool TimeSynced
		{
			get => _timeSynced;
			set
			{
				if (value != _timeSynced)
				{
					_timeSynced = value;
					OnPropertyChanged();
				}
			}
		}

		public string TimerString
		{
			get => _timerString;
			set
			{
				if (value != _timerString)
				{
					_timerString = value;
					OnPropertyChanged();
				}
			}
		}

		public string KnownGunCode
		{
			get => _knownGunCode;
			set
			{
				if (value != _knownGunCode)
				{
					_knownGunCode = value;
					OnPropertyChanged();
				}
			}
		}

		public bool UseGps
		{
			get => _useGps;
			set
			{
				if (value != _useGps)
				{
					_useGps = value;
					OnPropertyChanged();
				}
			}
		}

		public bool SyncOnStart
		{
			get => _syncOnStart;
			set
			{
				if (value != _syncOnStart)
				{
					_syncOnStart = value;
					OnPropertyChanged();
				}
			}
		}

		public int StartPendingCount
		{
			get => _startPendingCount;
			set
			{
				if (value != _startPendingCount)
				{
					_startPendingCount = value;
					OnPropertyChanged();
				}
			}
		}

		public string Status
		{
			get => _status;
			set
			{
				if (value != _status)
				{
					_status = value;
					OnPropertyChanged();
				}
			}
		}

		public string DebugStatus
		{
			get => _debugStatus;
			set
			{
				if (value != _debugStatus)
				{
					_debugStatus = value;
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// Keeps the low six digits of the time and drops the units digit, giving 10 ms resolution.
		/// It then picks a new units digit so the digit sum ends in 1. Example: 1234567891 gives
		/// 567891, then 567890, with digit sum 35 and shift 6, so the result is 567896, whose
		/// digits sum to 41.
		/// </summary>
		public int ConvertGps1970ToGunCode(long gpsTime1970MS)
		{
			// Start from the ms time
			long gunCode = gpsTime1970MS;

			// Keep the low six digits
			gunCode %= StopWatchChunk;

			// Remove checksum digit
			gunCode -= gunCode % 10;

			// Calc checksum
			long sum = 0;

			for (long a = gunCode; a != 0; a /= 10)
			{
				sum += a % 10;
			}

			// This is the low output digit in gunCode form
			sum %= 10;

			// Final sum now shows where to go to have the lowest digit be 1
			long shift = (11 - sum);

			// Now shift it to make the lowest digit 1
			gunCode += shift % 10;

			return (int)gunCode;
		}

		private const int StopWatchChunk = 1000000; // Wrap-around span of the six-digit time code in MS

		/// <summary>
		/// Accepts a code only if its digit sum ends in 1, the rule ConvertGps1970ToGunCode builds;
		/// 0 sums to 0, so it is never valid.
		/// </summary>
		public static bool ValidateGunCode(long gunCode)
		{
			// Calc checksum
			int sum = 0;

			for (; gunCode != 0; gunCode /= 10)
			{
				sum += (int)(gunCode % 10);
			}

			return (sum % 10) == 1;
		}

		/// <summary>
		/// Returns the forward gap in ms from start to end within the six-digit wrap. Example: time
		/// codes 999900 and 120 give -999780, and adding 1000000 makes 220.
		/// </summary>
		public static long CalculateGunCodeDeltaMS(long gunCodeStart, long gunCodeEnd)
		{
			// Strip low digit
			var normStart = ConvertGunCodeToTimeCode(gunCodeStart);
			var normEnd = ConvertGunCodeToTimeCode(gunCodeEnd);

			long result = normEnd - normStart;

			// Artifical 0 crossing handling
			if (result < 0)
			{
				result += StopWatchChunk;
			}

			return result;
		}

		public static long ConvertGunCodeToTimeCode(long gunCode) => gunCode - (gunCode % 10);

		// If SetStarts[UpdateStarts] were called before KnownGunCode or GpsReadings are valid, they should be called again
		public ObservableCollection<Start> Starts => _starts;

		// Use Data.SetStarts() before using it
		public void SetStarts(ObservableCollection<Start> starts)
		{
			_starts = starts;

			UpdateStarts();
		}

		public void UpdateStarts(bool updateStatus = true)
		{
			int knownGunCode = 0;

			// An empty or blank KnownGunCode leaves knownGunCode at 0, so each result below is
			// cleared instead of computed.
			if ((KnownGunCode ?? "").Trim() != "")
			{
				try
				{
					knownGunCode = Convert.ToInt32(_knownGunCode);
				}
				catch (Exception)
				{
					if (updateStatus)
					{
						Status = "Bad GunCode";
					}
				}

				// A parse failure also leaves 0, which fails this check too, so Status ends as the
				// checksum message.
				if (!ValidateGunCode(knownGunCode))
				{
					knownGunCode = 0;
					if (updateStatus)
					{
						Status = "Bad GunCode checksum";
					}
				}
			}

			foreach (var start in _starts)
			{
				if (knownGunCode != 0)
				{
					// Handle sign
					long delta = CalculateGunCodeDeltaMS(knownGunCode, start.GunCode);

					start.TimeResult = Utils.FormatMS(delta, false);
				}
				else
				{
					// With updateStatus false, existing results stay as they were when no valid
					// code is known.
					if (updateStatus)
					{
						start.TimeResult = "";
					}
				}
			}

			if (knownGunCode != 0)
			{
				if (updateStatus)
				{
					Status = "Time results updated";
				}
			}

			// Raised on every call, whatever the outcome above.
			OnPropertyChanged("Starts");
		}



		// Variables


		private bool _timerRunning;

		private string _syncTime;
		private DateTime _utcGpsTimer;
		private long _timerStartSW;
		private bool _timeSynced;

		private string _timerString;

		private string _knownGunCode;

		private bool _useGps;

		private bool _syncOnStart;

		private int _startPendingCount;

		/// <summary>
		/// Starts out empty, so calling UpdateStarts before SetStarts only touches Status.
		/// </summary>
		private ObservableCollection<Start> _starts = new ObservableCollection<Start>();

		private string _status;
		private string _debugStatus;
	}
}
