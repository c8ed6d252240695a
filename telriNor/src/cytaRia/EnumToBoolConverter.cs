using System;
using System.Globalization;
using System.Windows.Data;

namespace cytaRia
{
	/// <summary>Конвертер enum - bool.</summary>
	public class EnumToBoolConverter : IValueConverter
	{
		/// <summary>
		/// True when the bound value equals ConverterParameter. A null parameter throws.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var param = parameter;
			var val = value;
			return param.Equals(val) ? true : false;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var param = parameter;
			if (value is bool && !(bool)value) return Binding.DoNothing;
			return param;
		}
	}
}
