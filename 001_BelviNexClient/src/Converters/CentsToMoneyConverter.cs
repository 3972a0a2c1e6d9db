/*
 * Formats integer cent amounts as money text for WPF bindings and parses edited text back into
 * cents.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using BelviNex.Core.Logic;

namespace BelviNex.Client.Converters
{
    /// <summary>Converte centesimi (long) in stringa monetaria.</summary>
    public sealed class CentsToMoneyConverter : IValueConverter
    {
        /// <summary>
        /// A double is rounded to the nearest cent, while a decimal is truncated toward zero; null
        /// shows a dash.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value switch
            {
                long c => Money.Format(c),
                int i => Money.Format(i),
                double d => Money.Format((long)Math.Round(d)),
                decimal m => Money.Format((long)m),
                null => "—",
                _ => value.ToString() ?? ""
            };

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Text that cannot be parsed yields Binding.DoNothing, so the bound source value stays
            // unchanged.
            if (Money.TryParseCents(value as string, out var cents)) return cents;
            return Binding.DoNothing;
        }
    }
}
