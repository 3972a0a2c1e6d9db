/*
 * Immutable lookup outcome holding raw JSON elements; Error defaults to null when omitted.
 */
using System.Text.Json;

namespace BelviNex.Core.Contracts;

public sealed record ConnectorLookupResult(
    string AgentId,
    string Status,
    JsonElement Fields,
    JsonElement[] Services,
    JsonElement[] Offers,
    string? Error = null);
