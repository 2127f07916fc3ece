/*
 * Holds one recorded start: its fixed display time, a gun code and a formatted result text,
 * raising change notifications for the latter two only when they change.
 */
namespace PelneZo.Models
{
	public class Start : BaseNotifyPropertyChanged
	{
		public Start(string time, int gunCode)
		{
			_time = time;
			_gunCode = gunCode;
		}

		public string Time => _time;

		public int GunCode
		{
			get => _gunCode;
			set
			{
				if (value != _gunCode)
				{
					_gunCode = value;
					OnPropertyChanged();
				}
			}
		}

		public string TimeResult
		{
			get => _timeResult;
			set
			{
				if (value != _timeResult)
				{
					_timeResult = value;
					OnPropertyChanged();
				}
			}
		}

		// Variables

		private string _time;
		private int _gunCode;

		// Result

		private string _timeResult;
	}
}
