/*
 * Turns colour code strings into frozen brushes and caches them in a shared, case-insensitive
 * dictionary, so a repeated code reuses one brush.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace BelviNex.Client.Converters
{
    /// <summary>Converte un codice colore in un SolidColorBrush con cache.</summary>
    public sealed class StringToBrushConverter : IValueConverter {
        private static readonly Dictionary<string, Brush> Cache = new(StringComparer.OrdinalIgnoreCase);
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // Any non-string value uses the fixed default code.
            string code = value as string ?? "#FFA7A9AE";
            if (!Cache.TryGetValue(code, out var brush)) {
                // A code that BrushConverter rejects with FormatException is cached as
                // Brushes.Gray, so it is not parsed again.
                try { brush = (Brush)new BrushConverter().ConvertFromString(code)!; }
                catch (FormatException) { brush = Brushes.Gray; }
                brush.Freeze();
                Cache[code] = brush;
            }
            return brush;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
