namespace BelviNex.Core.Logic;

/// <summary>
/// Numerazione operativa: una sequenza per `(tipo, sede, anno)`.
/// Lo scope è una chiave stabile.
/// </summary>
public static class Numbering
{
    /// <summary>Scope di vendita: prefisso per tipo di documento, sede e anno.</summary>
    public static string SaleScope(string documentType, string siteCode, int year)
    {
        // Any unknown type falls into "VB". The "RI-INC" prefix keeps internal records apart from
        // RepairScope's "RI-…".
        var prefix = documentType switch
        {
            "ricevuta" => "RC",
            "scontrino_fiscale" => "SF",
            "fattura" => "FT",
            "registrazione_interna" => "RI-INC",
            _ => "VB"
        };
        return $"{prefix}-{siteCode}-{year}";
    }

    public static string RepairScope(string siteCode, int year)
        => $"RI-{siteCode}-{year}";

    /// <summary>Ricostruisce la forma visibile dal numero grezzo.</summary>
    public static string Display(string numbering, long number) =>
        $"{numbering.Split('-')[0]} {number}/{numbering.Split('-')[^1]}";
}
