/*
 * Maps a bound value to Visibility. Non-null gives Visible. Null gives Collapsed, or the
 * Visibility named by a string parameter such as "Hidden". ConvertBack always returns UnsetValue.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Sg1000Reporter
{
    public class NullVisibilityConverter : IValueConverter
    {
        public object Convert(Object value, Type targetType, object parameter, CultureInfo culture)
        {
            var visibilityOnNull = (parameter is String) ? (Visibility)Enum.Parse(typeof(Visibility), (string)parameter) : Visibility.Collapsed;
            return (value == null) ? visibilityOnNull : Visibility.Visible;
        }
        public object ConvertBack(Object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
