using System.Collections.Generic;

namespace BelviNex.Danea;

/// <summary>Codici tipo documento Easyfatt/Danea (<c>DocumentType</c>).</summary>
public static class DaneaDocumentTypes
{
    /// <summary>Descrizione leggibile di un codice tipo (fallback: <c>tipo X</c>).</summary>
    public static string Label(string type) => Labels.TryGetValue(type, out string? l) ? l : $"tipo {type}";

    /// <summary>
    /// Lookups are case-sensitive, so a lowercase code such as "i" is not found and gets the
    /// fallback label. U and V share the same label.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Labels = new Dictionary<string, string>
    {
        ["A"] = "Avviso di parcella", ["B"] = "Vendita al banco", ["C"] = "Ordine cliente", ["D"] = "DDT",
        ["E"] = "Ordine fornitore", ["F"] = "Fattura accompagnatoria", ["G"] = "Rapporto d'intervento",
        ["H"] = "Arrivo merce", ["I"] = "Fattura", ["J"] = "Fattura d'acconto", ["L"] = "Pro-forma",
        ["M"] = "Autofattura", ["N"] = "Nota di credito", ["O"] = "Nota di debito", ["P"] = "Parcella",
        ["Q"] = "Preventivo", ["R"] = "Ricevuta fiscale", ["S"] = "Preventivo fornitore",
        ["T"] = "Registrazione corrispettivi", ["U"] = "Registrazione fornitore", ["V"] = "Registrazione fornitore",
        ["W"] = "Registrazione spese"
    };

    /// <summary>Codici tipo documento di VENDITA.</summary>
    public static readonly IReadOnlySet<string> SaleTypes = new HashSet<string> { "B", "R", "I", "F" };

    /// <summary>Codici tipo documento di RIPARAZIONE.</summary>
    public static readonly IReadOnlySet<string> RepairTypes = new HashSet<string> { "G" };

    /// <summary>Codici tipo documento di NOTA DI CREDITO.</summary>
    public static readonly IReadOnlySet<string> CreditTypes = new HashSet<string> { "N" };
}
