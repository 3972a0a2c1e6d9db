using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelviNex.Danea;

/// <summary>
/// Riepilogo dell'esecuzione di import con conteggi per area.
/// </summary>
public sealed record ImportReport(
    long RunId,
    string Source,
    string ReferenceDate,
    Dictionary<string, int> SourceCounts,
    Dictionary<string, int> Imported,
    Dictionary<string, int> Existing,
    Dictionary<string, int> Excluded,
    List<string> Errors,
    Dictionary<string, object> Reconciliation,
    List<string> Notes,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt);
