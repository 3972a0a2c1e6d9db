/*
 * Shows double quantities with Italian number formatting and reads edited text back into a double.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BelviNex.Client.Converters
{
    /// <summary>double → stringa con al più 2 decimali e separatore italiano.</summary>
    public sealed class QuantityConverter : IValueConverter
    {
        /// <summary>
        /// "0.##" drops trailing zeros and rounds to two decimals with a comma separator, so 2.5
        /// shows as 2,5 and 1.256 as 1,26.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value switch
            {
                double d => d.ToString("0.##", CultureInfo.GetCultureInfo("it-IT")),
                null => "",
                _ => value.ToString() ?? ""
            };

        /// <summary>
        /// Commas become dots before invariant parsing, and text that fails to parse becomes 0.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => double.TryParse((value as string)?.Replace(',', '.'),
                   System.Globalization.NumberStyles.Any,
                   CultureInfo.InvariantCulture, out var d) ? d : 0d;
    }
}
