namespace BelviNex.Client.Infrastructure;

/// <summary>
/// Interfaccia per le finestre di dialogo — permette il mocking nei test
/// </summary>
public interface IDialogHandler
{
    /// <summary>
    /// Returns true only when the user confirms; callers should treat false as cancel.
    /// </summary>
    bool Confirm(string message, string title);
    /// <summary>
    /// Only informs the user; it returns nothing and gives no choice.
    /// </summary>
    void Alert(string message, string title);
    /// <summary>
    /// A null result means the user cancelled, which is distinct from an empty string entered. With
    /// password set, the input should be masked.
    /// </summary>
    string? Prompt(string title, string message, string initial, bool multiline, bool password);

    /// <summary>Apre un file picker in modalità Open. `filter` in formato WPF (es. "File PDF|*.pdf|Tutti|*.*").
    /// Ritorna il path scelto, o `null` se l'utente annulla.</summary>
    string? OpenFile(string filter, string title);

    /// <summary>Apre un folder picker. Ritorna il path della cartella scelta, o `null` se l'utente annulla.</summary>
    string? OpenFolder(string title);

    /// <summary>Apre un file picker in modalità Save: l'utente sceglie dove salvare.
    /// `defaultName` è il nome del file proposto in apertura (es. "Scheda-2026-08.pdf").
    /// Ritorna il path scelto, o `null` se l'utente annulla.</summary>
    string? SaveFile(string filter, string defaultName);

    /// <summary>Apre una risorsa con l'applicazione predefinita di Windows: file o URL.</summary>
    void OpenExternal(string target);
}
