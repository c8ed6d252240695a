/*
 * Maps an enum value to true when it equals the converter parameter, and maps true back to that
 * parameter; false is ignored, so unchecking leaves the source unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace cytaRia
{
	/// <summary>Конвертер enum - bool.</summary>
	public class EnumToBoolConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return parameter.Equals(value) ? true : false;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is bool && !(bool)value) return Binding.DoNothing;
			return parameter;
		}
	}
}
