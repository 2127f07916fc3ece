/*
 * Turns a bound integer into a background colour, transparent for zero and red for any other
 * value; converting back always returns null.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace PelneZo
{
	public class BackgroundColorConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo cultureInfo)
		{
			const int Blank = 0;

			return (int)value == Blank ? Color.Transparent : Color.Red;
		}

		public object ConvertBack(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo cultureInfo)
		{
			return null;
		}
	}
}
