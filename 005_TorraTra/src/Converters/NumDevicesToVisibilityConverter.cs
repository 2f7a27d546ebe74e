/*
 * Two one-way WPF value converters that read a bound int; ConvertBack returns null in both.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TorraTra.Converters
{
    public class NumDevicesToVisibilityConverter : IValueConverter
    {
        public object Convert(object aValue, Type aTargetType, object aParameter, CultureInfo aCulture)
        {
            var value = (int)aValue;
            // Visible only for values from 2 to 98; 1 or 99 hide the element, and a non-int value
            // makes the cast throw.
            return value <= 1 || value >= 99 ? Visibility.Hidden : Visibility.Visible;
        }
        public object ConvertBack(object aValue, Type aTargetType, object aParameter, CultureInfo aCulture)
        {
            return null;
        }
    }
    public class StartupProgressToBooleanConverter : IValueConverter
    {
        public object Convert(object aValue, Type aTargetType, object aParameter, CultureInfo aCulture)
        {
            var value = (int)aValue;
            // True only when the value is exactly 100.
            return value == 100;
        }
        public object ConvertBack(object aValue, Type aTargetType, object aParameter, CultureInfo aCulture)
        {
            return null;
        }
    }
}
