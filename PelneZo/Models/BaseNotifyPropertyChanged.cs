using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelneZo.Models
{
	/// <summary>
	/// Base of the bindable models: raises PropertyChanged, by default for the calling property.
	/// </summary>
	public abstract class BaseNotifyPropertyChanged : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
