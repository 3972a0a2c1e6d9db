/*
 * Immutable record of one lookup's state: progress and status fields, plus an optional raw JSON
 * result.
 */
using System.Text.Json;

namespace BelviNex.Core.Contracts;

public sealed record ConnectorLookupDto(
    long Id,
    string Store,
    string Portal,
    string QueryType,
    string QueryValue,
    string ScanMode,
    string Status,
    int Percent,
    string Stage,
    string Message,
    JsonElement? Result,
    string CreatedAt,
    string UpdatedAt);
