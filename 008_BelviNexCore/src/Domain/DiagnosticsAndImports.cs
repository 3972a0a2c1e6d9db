namespace BelviNex.Core.Domain;

/// <summary>Evento diagnostico strutturato.</summary>
public class DiagnosticEvent
{
    public long Id { get; set; }
    public string At { get; set; } = "";
    public string Level { get; set; } = "info";
    public string Area { get; set; } = "";
    public string Message { get; set; } = "";
    public string? Code { get; set; }
    public long? TerminalId { get; set; }
    public long? OperatorId { get; set; }
    public string? DetailsJson { get; set; }
}

/// <summary>Run di importazione da archivi sorgente: ogni import è auditable e
/// rieseguibile.</summary>
public class ImportRun
{
    public long Id { get; set; }
    public string Source { get; set; } = "";
    public string? FileName { get; set; }
    /// <summary>
    /// The file hash is nullable, so runs that are not file-based leave it empty.
    /// </summary>
    public string? Sha256 { get; set; }
    public string StartedAt { get; set; } = "";
    public string? FinishedAt { get; set; }
    /// <summary>
    /// A run starts as "in_corso", and FinishedAt stays null until it ends.
    /// </summary>
    public string Status { get; set; } = "in_corso";
    public string? ReferenceDate { get; set; }
    public string? SummaryJson { get; set; }
    public long? OperatorId { get; set; }
}

/// <summary>Riga di audit per record di un run: mappatura sorgente→canonico e
/// stato (importato/conflitto/segnalazione/scartato), per il piano anomalie.</summary>
public class ImportItem
{
    public long Id { get; set; }
    /// <summary>
    /// Every audit row belongs to a single run through RunId.
    /// </summary>
    public long RunId { get; set; }
    public string SourceType { get; set; } = "";
    /// <summary>
    /// SourceType and SourceKey identify the source record. TargetTable and TargetId point to the
    /// canonical row and stay null when nothing was written.
    /// </summary>
    public string SourceKey { get; set; } = "";
    public string Status { get; set; } = "importato";
    public string? TargetTable { get; set; }
    public long? TargetId { get; set; }
    public string? Message { get; set; }
}
