/*
 * Maps a count or a collection to Visibility, so an element is shown only when there is something
 * to show; converting back is not supported.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BelviNex.Client.Converters
{
    /// <summary>Visibility.Visible se il conteggio è > 0, altrimenti Collapsed.</summary>
    public sealed class CountToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Only a positive int, long or double, or a non-empty ICollection, gives Visible; zero,
        /// negatives, null and any other type collapse the element.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value switch
            {
                int i     => i > 0 ? Visibility.Visible : Visibility.Collapsed,
                long l    => l > 0 ? Visibility.Visible : Visibility.Collapsed,
                double d  => d > 0 ? Visibility.Visible : Visibility.Collapsed,
                ICollection ic => ic.Count > 0 ? Visibility.Visible : Visibility.Collapsed,
                _         => Visibility.Collapsed
            };

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
