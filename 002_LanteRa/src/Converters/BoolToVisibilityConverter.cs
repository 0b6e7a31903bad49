/*
 * Maps a bool to Visible or Collapsed for WPF bindings, with any non-bool input giving Collapsed.
 * On the way back only Visible turns into true, so Hidden, Collapsed and non-Visibility values all
 * give false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LanteRa.Converters
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b)
                return b ? Visibility.Visible : Visibility.Collapsed;
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Visibility v)
                return v == Visibility.Visible;
            return false;
        }
    }
}
