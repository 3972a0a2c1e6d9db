namespace BelviNex.Client.Infrastructure;

/// <summary>
/// Unknown is the first member, so it is also the default value of an unset field of this type.
/// </summary>
public enum ConnectionState { Unknown, Online, Offline, Unpaired, Pending, Revoked }

/// <summary>Una pagina implementa questa interfaccia per sapere quando viene attivata,
/// così ricarica i dati dalla cache senza aspettare la sincronizzazione.</summary>
public interface INavigationAware
{
    /// <summary>
    /// Called when the page becomes active, so it should reload from the local cache rather than
    /// wait for synchronisation.
    /// </summary>
    void OnNavigatedTo();
}

/// <summary>Una finestra-dettaglio implementa questa interfaccia per esporre la chiave
/// della riga che mostra, così può riconoscere i cambiamenti che la riguardano.</summary>
public interface ITableRowIdentity
{
    /// <summary>Chiave della riga mostrata.</summary>
    object TableRowIdentity { get; }
}
