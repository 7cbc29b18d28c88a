/*
 * Maps a bound value to a radio button's checked state by comparing it with the converter
 * parameter, and maps a checked button back to the value the parameter names.
 */
using System;
using System.Windows.Data;

namespace MeldeBex.View.Converters
{
    public class RadioButtonCheckedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Enums compare by name. For example, a value Mode.Auto with the parameter "Auto"
            // gives true, and any other member gives false.
            if (value.GetType().BaseType == typeof(Enum))
            {
                return value.ToString() == parameter.ToString();
            }
            return value.Equals(parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (parameter is string && value is bool && (bool)value)
            {
                // Only a checked button with a string parameter parses back to the enum member. An
                // unchecked one falls through to the later checks.
                return Enum.Parse(targetType, parameter.ToString());
            }
            if (value.GetType() == typeof(string))
            {
                return parameter.ToString();
            }
            if (parameter is null)
            {
                return value.Equals(true);
            }
            return value.Equals(true) ? parameter.Equals(true) : parameter.Equals(false);
        }
    }
}
