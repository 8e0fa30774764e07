using System;
using System.Globalization;
using System.Windows.Data;

namespace PC_ALTADOR
{
    /// <summary>
    /// A switch bound to a "0"/"1" scale setting is on for "1". With a ConverterParameter, a radio
    /// button is on while the value equals it, and checking it sets that value.
    /// </summary>
    public class SwitchConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Equals(value?.ToString(), (parameter ?? "1").ToString());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (parameter == null) { return (bool)value ? "1" : "0"; }
            return (bool)value ? System.Convert.ChangeType(parameter, targetType, CultureInfo.InvariantCulture) : Binding.DoNothing;
        }
    }
}
