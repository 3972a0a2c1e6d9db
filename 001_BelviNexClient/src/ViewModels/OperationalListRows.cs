using BelviNex.Client.Converters;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;

namespace BelviNex.Client.ViewModels;

/// <summary>
/// Wrapper nominale per le righe della tabella Lotti prezzi: arricchisce il DTO
/// con la label operativa leggibile dello stato.
/// </summary>
public sealed record PriceBatchRow(PriceBatchDto Item)
{
    public string State => Label(Item.State);

    /// <summary>
    /// Unknown codes fall through unchanged, so a new server state still shows its raw code instead
    /// of failing; null comes back as null.
    /// </summary>
    public static string Label(string state) => state switch
    {
        "draft" => "Da confermare",
        "applied" => "Applicato",
        "cancelled" => "Annullato",
        _ => state
    };
}

/// <summary>
/// Wrapper nominale per le righe della coda di stampa: arricchisce il DTO con le
/// label operative e mantiene l'Id per il contratto TableRowIdentity.
/// </summary>
public sealed record PrintQueueRow(PrintJobDto Job) : ITableRowIdentity
{
    /// <summary>
    /// The table tracks rows by the job Id rather than by record equality, which compares the whole
    /// DTO and changes whenever any job field changes.
    /// </summary>
    public object TableRowIdentity => Job.Id;
    public string Status => PrintJobStatus.Label(Job.Status);
    public string Kind => Labels.Generic(Job.Kind);
    public string Site => Labels.Generic(Job.SiteCode);
}
