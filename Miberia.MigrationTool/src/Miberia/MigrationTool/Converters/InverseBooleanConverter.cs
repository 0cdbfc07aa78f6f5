/*
 * WPF value converter that negates a bound boolean for bool or nullable bool targets and throws
 * for any other target type; ConvertBack returns the value unchanged, so it does not invert back.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Miberia.MigrationTool.Converters
{
	[ValueConversion(typeof(bool), typeof(bool?))]
	public class InverseBooleanConverter : IValueConverter
	{
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(targetType == typeof(bool)
              || targetType == typeof(bool?)))
                throw new InvalidOperationException("The target must be a boolean");

            if (targetType == typeof(bool))
                return !(bool)value;

			if (targetType == typeof(bool?))
			{
				bool? b = (bool?)value;
				// A null input becomes true, so null and false both yield true, and true yields
				// false.
				return b.HasValue ? !b : true;
			}
			throw new InvalidOperationException("The target must be a boolean");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        #endregion
    }
}
