using System;
using System.Globalization;
using System.Windows.Data;

namespace Miberia.MigrationTool.Converters
{
    /// <summary>
    /// Maps true to True and anything else to False; ConvertBack gives true only for True.
    /// </summary>
    public class BooleanConverter<T> : IValueConverter
    {
        public BooleanConverter(T trueValue, T falseValue)
        {
            True = trueValue;
            False = falseValue;
        }

        public T True { get; set; }

        public T False { get; set; }

        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool && ((bool)value) ? True : False;
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is T && Equals((T)value, True);
        }
    }
}
