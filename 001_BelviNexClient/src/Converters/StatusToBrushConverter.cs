/*
 * Chooses a brush for a status code by placing it in a green, amber, red or light-blue group, with
 * yellow as the fallback. The hex colour is then converted to a brush by StringToBrushConverter.
 */
namespace BelviNex.Client.Converters;

using System.Globalization;
using System.Windows.Data;

/// <summary>Brush in base al codice di stato/fase (✅🟡❌🔵⚪).</summary>
public sealed class StatusToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Values that are null, not strings, or not listed, such as "da_pagare", all get the
        // yellow default. Codes must match exactly, including case.
        var color = (value as string) switch
        {
            "pronto" or "attiva" or "pagato" or "completata" or "completato" or "approved"
                or "disponibile" => "#FF46C275",                     // verde
            "parziale" or "attesa_conferma" or "attesa_ricambi"
                or "in_coda" or "pending" or "inviata" or "bozza" or "prenotato" => "#FFF0A73B", // ambra
            "errore" or "stornata" or "scaduto" or "revoked" or "annullato"
                or "annullata" or "rifiutata" or "eliminato" => "#FFE5533D", // rosso
            "consegnato" or "trasferito" or "resa_totale" or "venduto"
                or "storico" or "resa_parziale" => "#FF5AA9E6",    // azzurro
            _ => "#FFFFD400",     // carica / da_pagare / altro → giallo
        };
        // A new StringToBrushConverter is created on each call. It receives the ARGB hex string
        // along with the original targetType, parameter and culture.
        return new StringToBrushConverter().Convert(color, targetType, parameter, culture);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
