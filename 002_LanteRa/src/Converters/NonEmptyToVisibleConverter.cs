/*
 * One-way WPF converter that shows an element only for a string of one or more characters; null,
 * empty and non-string values collapse it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LanteRa.Converters
{
    /// <summary>Visible when string is non-empty, Collapsed when empty/null.</summary>
    public class NonEmptyToVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
            => value is string s && s.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Binding back is not supported and always throws.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }
}
