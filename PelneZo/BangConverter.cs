/*
 * Binding converter that negates a bool; a null or non-bool value makes the cast throw, and
 * ConvertBack always gives null.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace PelneZo
{
	public class BangConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo cultureInfo)
		{
			return !(bool)value;
		}

		public object ConvertBack(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo cultureInfo)
		{
			return null;
		}
	}
}
