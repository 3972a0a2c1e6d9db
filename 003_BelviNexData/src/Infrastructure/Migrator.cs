/*
 * Finds SQL scripts embedded as assembly resources, reads their text and runs those whose version
 * is not yet recorded in eo_schema_migrations. Apply first reconciles older databases in a single
 * transaction, then passes every script to ApplyScripts, which commits each script together with
 * its record row. CurrentVersion and AppliedVersions check that the migrations table exists before
 * querying it, so a fresh database reads as version 0 and an empty set.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using BelviNex.Core.Logic;

namespace BelviNex.Data.Infrastructure;

/// <summary>
/// Applies the embedded SQL migrations in name order. Versions already present in the
/// migrations table are skipped; the rest run each in its own transaction so a failing
/// script leaves no partial changes behind.
/// </summary>
public sealed class Migrator(SqliteDatabase database)
{
    /// <summary>
    /// Only the suffix is matched, so the namespace prefix of a resource is ignored. Three digits
    /// are required: "…V011__connettori.sql" gives version 11 and name "connettori". Resources that
    /// do not match are dropped.
    /// </summary>
    private static readonly Regex NamePattern = new(
        @"V(?<version>\d{3})__(?<name>[\w-]+)\.sql$", RegexOptions.Compiled);

    /// <summary>Every migration embedded in the assembly, oldest first.</summary>
    public IReadOnlyList<(int Version, string Name)> Available() =>
        typeof(Migrator).Assembly.GetManifestResourceNames()
            .Select(resource => (resource, match: NamePattern.Match(resource)))
            .Where(item => item.match.Success)
            .Select(item => (
                Version: int.Parse(
                    item.match.Groups["version"].Value, CultureInfo.InvariantCulture),
                item.match.Groups["name"].Value))
            .OrderBy(item => item.Version)
            .ToList();

    /// <summary>Highest version already applied; 0 for a database that was never migrated.</summary>
    public int CurrentVersion()
    {
        using var connection = database.Open();
        var tableExists = connection.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='eo_schema_migrations'");
        // Querying a missing table would fail, so this checks for the table first. COALESCE also
        // turns an empty table into 0.
        return tableExists == 0
            ? 0
            : (int)connection.ExecuteScalar<long>(
                "SELECT COALESCE(MAX(version), 0) FROM eo_schema_migrations");
    }

    /// <summary>Versions already recorded in the migrations table.</summary>
    public IReadOnlySet<int> AppliedVersions()
    {
        using var connection = database.Open();
        var tableExists = connection.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='eo_schema_migrations'");
        return tableExists == 0
            ? new HashSet<int>()
            : connection.Query<long>("SELECT version FROM eo_schema_migrations")
                .Select(v => (int)v).ToHashSet();
    }

    public IReadOnlyList<string> Apply()
    {
        // Reconciliation must run before ApplyScripts reads the applied versions. Version rows it
        // renumbers or removes, such as 21, then count as unapplied, and those scripts run.
        ReconcilePublishedBranches();
        var assembly = typeof(Migrator).Assembly;
        // This Select is lazy, but the OrderBy in ApplyScripts buffers the whole sequence. Every
        // script, including those already applied, is read before the first one runs.
        var scripts = Available().Select(item =>
        {
            // The suffix is rebuilt with D3 padding from the parsed version, so it reproduces the
            // name that Available matched.
            var resource = assembly.GetManifestResourceNames()
                .First(r => r.EndsWith($"V{item.Version:D3}__{item.Name}.sql", StringComparison.Ordinal));
            using var stream = assembly.GetManifestResourceStream(resource)!;
            using var reader = new StreamReader(stream);
            return (item.Version, item.Name, Sql: reader.ReadToEnd());
        });

        return ApplyScripts(scripts);
    }

    /// <summary>
    /// Reconciles databases migrated by earlier published branches: moves aside a legacy
    /// connector agents table, renumbers the old connectors migration and, for the
    /// recognised V021 update schema, renames its tables to signed_* and moves its record
    /// to the branch history.
    /// </summary>
    private void ReconcilePublishedBranches() =>
        database.InTransaction((connection, transaction) =>
        {
            // Without a migrations table there is nothing to reconcile.
            if (connection.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='eo_schema_migrations'",
                transaction: transaction) == 0) return;
            if (connection.Query<string>(
                    "SELECT name FROM pragma_table_info('connector_agents')",
                    transaction: transaction).Contains("site_code"))
                connection.Execute(
                    "ALTER TABLE connector_agents RENAME TO legacy_connector_agents",
                    transaction: transaction);
            // This only touches the exact old pair, so it changes nothing on later runs.
            connection.Execute(
                "UPDATE eo_schema_migrations SET version=11, name='V011__connettori' "
                    + "WHERE version=10 AND name='V010__connettori'",
                transaction: transaction);
            // A missing row comes back as null, so any version 21 not named V021__aggiornamenti
            // stops here.
            if (connection.QuerySingleOrDefault<string>(
                    "SELECT name FROM eo_schema_migrations WHERE version=21",
                    transaction: transaction) != "V021__aggiornamenti")
                return;
            var columns = connection.Query<string>(
                "SELECT name FROM pragma_table_info('update_releases')",
                transaction: transaction).ToHashSet();
            // The recognised schema has manifest_json but no id column. Anything else throws,
            // which stops Apply before any script runs.
            if (!columns.Contains("manifest_json") || columns.Contains("id"))
                throw new InvalidOperationException(
                    "V021 aggiornamenti: schema non riconosciuto; migrazione interrotta senza modificare i dati.");
            // update_releases becomes signed_update_releases, and likewise for the other three
            // tables.
            foreach (var table in new[] {
                "update_releases", "update_rollouts", "update_targets", "update_events" })
                connection.Execute($"ALTER TABLE {table} RENAME TO signed_{table}",
                    transaction: transaction);
            // The version 21 row is copied with the reconciliation time and then deleted, so
            // ApplyScripts later treats version 21 as unapplied.
            connection.Execute(
                "CREATE TABLE IF NOT EXISTS eo_schema_branch_history ("
                + "version INTEGER NOT NULL, name TEXT NOT NULL, applied_at TEXT NOT NULL,"
                + "reconciled_at TEXT NOT NULL, PRIMARY KEY(version,name));"
                + "INSERT INTO eo_schema_branch_history SELECT version,name,"
                + "applied_at,@now FROM eo_schema_migrations WHERE version=21;"
                + "DELETE FROM eo_schema_migrations WHERE version=21;",
                new { now = Iso.Format(DateTimeOffset.UtcNow) }, transaction);
        });

    /// <summary>
    /// Callers passing scripts directly skip the reconciliation step.
    /// </summary>
    public IReadOnlyList<string> ApplyScripts(
        IEnumerable<(int Version, string Name, string Sql)> scripts)
    {
        var applied = new List<string>();
        // The applied set is read once, before any script runs.
        var current = AppliedVersions();
        foreach (var (version, name, sql) in scripts.OrderBy(s => s.Version))
        {
            if (current.Contains(version)) continue;
            using var connection = database.Open();
            // The script and its record row share this transaction. If either fails, disposal
            // without Commit rolls both back and the exception ends the loop, while earlier
            // scripts stay committed.
            using var transaction = connection.BeginTransaction();
            connection.Execute(sql, transaction: transaction);
            // OR IGNORE: a script that already registered its own version must not abort the run.
            connection.Execute(
                "INSERT OR IGNORE INTO eo_schema_migrations(version, name, applied_at) " +
                "VALUES (@version, @name, @at)",
                new { version, name = $"V{version:D3}__{name}", at = Iso.Format(DateTimeOffset.UtcNow) },
                transaction);
            transaction.Commit();
            // The padded name is returned: version 7 named "x" gives "V007__x".
            applied.Add($"V{version:D3}__{name}");
        }
        return applied;
    }
}
