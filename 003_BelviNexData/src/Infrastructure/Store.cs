using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;

namespace BelviNex.Data.Infrastructure;

/// <summary>
/// Who performed an operation and from where — recorded in the audit trail.
/// </summary>
public sealed record Actor(long? OperatorId, long? TerminalId, string SiteCode, string? Ip = null)
{
    /// <summary>
    /// SiteCode is declared non-nullable but is null here, so code reading it must allow for null.
    /// </summary>
    public static readonly Actor System = new(null, null, null);
}

/// <summary>Shared persistence helpers used by every entity store.</summary>
public static class StoreHelpers
{
    /// <summary>Allocates the next number for a <c>scope</c>/<c>year</c> pair, atomically.</summary>
    public static long NextNumber(
        System.Data.IDbConnection connection, System.Data.IDbTransaction transaction,
        string scope, int year = 0)
    {
        // The first number in a new scope/year starts from a seeded 0, so it comes out as 1.
        connection.Execute(
            "INSERT INTO counters(scope, year, last_value) VALUES (@scope, @year, 0) " +
            "ON CONFLICT(scope, year) DO NOTHING",
            new { scope, year }, transaction);
        // Incrementing inside the caller's transaction keeps two writers from getting the same
        // number; for example last_value 41 gives 42.
        connection.Execute(
            "UPDATE counters SET last_value = last_value + 1 WHERE scope = @scope AND year = @year",
            new { scope, year }, transaction);
        return connection.ExecuteScalar<long>(
            "SELECT last_value FROM counters WHERE scope = @scope AND year = @year",
            new { scope, year }, transaction);
    }

    /// <summary>Appends one row to the audit trail.</summary>
    public static void Audit(
        System.Data.IDbConnection connection, System.Data.IDbTransaction transaction,
        Actor actor, string now, string action, string entity,
        object? entityId, object? before = null, object? after = null)
    {
        connection.Execute(
            "INSERT INTO audit_log(at, operator_id, terminal_id, action, entity, entity_id, " +
            "before_json, after_json, ip) " +
            "VALUES (@at, @op, @term, @action, @entity, @entityId, @before, @after, @ip)",
            new
            {
                at = now,
                op = actor.OperatorId,
                term = actor.TerminalId,
                action,
                entity,
                entityId = entityId?.ToString(),
                before = before is null ? null : Json.Serialize(before),
                after = after is null ? null : Json.Serialize(after),
                ip = actor.Ip
            },
            transaction);
    }

    /// <summary>Records one change in the feed and returns the entry so it can be pushed out.</summary>
    public static ChangeEvent Change(
        System.Data.IDbConnection connection, System.Data.IDbTransaction transaction,
        string now, string entity, object entityId, string action, string? siteCode = null)
    {
        // The returned rowid becomes Seq, so feed entries are ordered by insertion.
        var seq = connection.ExecuteScalar<long>(
            "INSERT INTO change_feed(at, entity, entity_id, action, site_code) " +
            "VALUES (@at, @entity, @id, @action, @site); SELECT last_insert_rowid();",
            new { at = now, entity, id = entityId.ToString(), action, site = siteCode },
            transaction);
        return new ChangeEvent
        {
            Seq = seq,
            At = now,
            Entity = entity,
            EntityId = entityId.ToString()!,
            Action = action,
            SiteCode = siteCode
        };
    }

    /// <summary>
    /// Optimistic concurrency check: rejects the write when the row was updated after the
    /// caller last read it. A <c>null</c> expectation skips the check.
    /// </summary>
    public static void EnsureVersion(long? expected, long actual, string what)
    {
        // With expected 3 and actual 4 the write is rejected; a null expectation always passes.
        if (expected != null && expected.Value != actual)
            throw new ConcurrencyException(
                $"{what} è stato modificato da un altro operatore (versione {actual}, attesa {expected}). Ricarica e riprova.");
    }

    /// <summary>
    /// Blank or whitespace-only input is stored as null, and anything else is trimmed.
    /// </summary>
    public static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Wraps a query for a LIKE filter, stripping the LIKE wildcards from it.</summary>
    public static string Like(string query) => "%" + query.Trim().Replace("%", "").Replace("_", "") + "%";
}

/// <summary>
/// Shared JSON settings, so audit payloads and stored JSON keep the same shape.
/// </summary>
public static class Json
{
    /// <summary>
    /// Web defaults: camelCase property names and case-insensitive reading.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// An empty or whitespace-only string gives default(T) instead of a parse error.
    /// </summary>
    public static T? Deserialize<T>(string json) =>
        string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, Options);
}
