using BelviNex.Core.Contracts;

namespace BelviNex.Client.ViewModels;

/// <summary>
/// Una riga della coda di uscita tra negozi (proiezione locale).
/// </summary>
public sealed record SiteSyncOutboxRow(SiteSyncOutboxDto Job)
{
    /// <summary>
    /// Stato leggibile del lavoro locale.
    /// </summary>
    public string State => StateLabel(Job.State);

    /// <summary>
    /// Traduce uno stato della coda in scritta leggibile.
    /// </summary>
    public static string StateLabel(string state) => state switch
    {
        "pending" => "In attesa",
        "dispatching" => "In corso",
        "uncertain" => "Esito incerto",
        "confirmed" => "Confermato dal sito",
        "confirmed_manual" => "Confermato manualmente",
        "rejected" => "Rifiutato",
        "abandoned" => "Abbandonato",
        "obsolete" => "Collegamento cambiato",
        _ => state
    };
}
