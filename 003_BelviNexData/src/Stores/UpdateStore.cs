/*
 * Stores signed software updates in SQLite and drives them: it imports verified release manifests,
 * assigns releases to terminals or to the server, tracks the progress each device reports and
 * summarises rollouts for display. Each operator action (Assign, AdvanceRollout, StopRollout,
 * CancelTarget, DeferTarget, WithdrawRelease) and each device report (Report,
 * CompleteServerAfterRestart) runs in one database transaction. That transaction writes
 * signed_update_targets rows, records an event through Event and, when a rollout is involved,
 * re-derives the rollout state through RefreshRollout. Upsert is the only path that creates or
 * reuses a per-device target, so its checks gate every assignment. Throughout, a null terminal id
 * stands for the server itself rather than a terminal.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

/// <summary>
/// Holds no mutable state of its own: every method opens its own read or transaction through db,
/// and all times come from the injected clock.
/// </summary>
public sealed class UpdateStore
{
    /// <summary>
    /// A terminal counts as online in Devices when its last_seen_at is no older than this window.
    /// For example, at 10:00 a terminal last seen at 09:55 is online, while one last seen at 09:53
    /// is not.
    /// </summary>
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(6);
    private readonly SqliteDatabase db;
    private readonly IClock clock;

    public UpdateStore(SqliteDatabase db, IClock clock)
    {
        this.db = db;
        this.clock = clock;
    }

    /// <summary>
    /// Mirrors a row of signed_update_releases. Verified is a long, and ToDto and Assign treat only
    /// the value 1 as verified.
    /// </summary>
    private sealed class ReleaseRow
    {
        public string Version { get; set; } = "";
        public string Channel { get; set; } = "";
        public string PublishedAt { get; set; } = "";
        public string CommitSha { get; set; } = "";
        public string Notes { get; set; } = "";
        public string FileName { get; set; } = "";
        public long SizeBytes { get; set; }
        public string Sha256 { get; set; } = "";
        public string MinServerVersion { get; set; } = "";
        public string MinClientVersion { get; set; } = "";
        public int SchemaVersion { get; set; }
        public string MinGatewayVersion { get; set; } = "";
        public string MinExtensionVersion { get; set; } = "";
        public string ManifestJson { get; set; } = "";
        public long Verified { get; set; }
        public string KeyId { get; set; } = "";
        public string PackagePath { get; set; } = "";
        public string Status { get; set; } = "";
        public string ImportedAt { get; set; } = "";
        public long? ImportedBy { get; set; }
    }

    /// <summary>
    /// Mirrors signed_update_rollouts. State moves through pilot, pilot_ok, rolling, done and
    /// stopped, as written by Assign, RefreshRollout, AdvanceRollout, StopRollout and
    /// WithdrawRelease.
    /// </summary>
    private sealed class RolloutRow
    {
        public long Id { get; set; }
        public string ReleaseVersion { get; set; } = "";
        public string Mode { get; set; } = "";
        /// <summary>
        /// For progressive rollouts this is the pilot. For the other modes Assign stores the
        /// requested single terminal here, and RefreshRollout ignores it because those rollouts
        /// start in the rolling state.
        /// </summary>
        public long? PilotTerminalId { get; set; }
        public string State { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
        public long? CreatedBy { get; set; }
    }

    /// <summary>
    /// Mirrors signed_update_targets: one assignment of a release to one device, where a null
    /// TerminalId means the server.
    /// </summary>
    private sealed class TargetRow
    {
        public long Id { get; set; }
        public long? TerminalId { get; set; }
        public string ReleaseVersion { get; set; } = "";
        public long? RolloutId { get; set; }
        public string State { get; set; } = "";
        public long Progress { get; set; }
        public string? Message { get; set; }
        public string? Error { get; set; }
        /// <summary>
        /// Set by DeferTarget or by a deferred report; Report clears it whenever it stores any
        /// other state.
        /// </summary>
        public string? DeferredUntil { get; set; }
        public string? InstalledVersion { get; set; }
        public string AssignedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
        public long? AssignedBy { get; set; }
    }

    private sealed class TerminalRow
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string? SiteCode { get; set; }
        public string Status { get; set; } = "";
        public string? ClientVersion { get; set; }
        public string? LastSeenAt { get; set; }
    }

    /// <summary>
    /// DeviceName is not a column of signed_update_events; Events fills it from the joined
    /// terminals name.
    /// </summary>
    private sealed class EventRow
    {
        public long Id { get; set; }
        public string At { get; set; } = "";
        public long? TerminalId { get; set; }
        public string? ReleaseVersion { get; set; }
        public string Kind { get; set; } = "";
        public string Message { get; set; } = "";
        public string? DetailsJson { get; set; }
        public string? DeviceName { get; set; }
    }

    // --- release ---

    public UpdateReleaseDto SaveRelease(ReleaseManifest manifest, string keyId, string packagePath, string serverVersion, long? operatorId)
    {
        // The timestamp is computed once so that the release row and its event share the same
        // value.
        var now = Iso.Now(clock);
        var json = ReleaseSigning.Serialize(manifest);
        // The comparison with the stored manifest and the write share one transaction, so they
        // take effect or fail together.
        db.InTransaction((c, t) =>
        {
            var existing = c.QuerySingleOrDefault<string>(
                """
                SELECT manifest_json FROM signed_update_releases WHERE version=@version
                """, new { version = manifest.Version }, t);
            // Re-importing a version is allowed only when its signed statement matches the stored
            // one; a different statement under the same version is rejected. If the stored JSON
            // does not parse, the check is skipped and the row is overwritten.
            if (existing != null)
            {
                var other = ReleaseSigning.Parse(existing);
                if (other != null && ReleaseSigning.Statement(other) != ReleaseSigning.Statement(manifest))
                    throw new ConcurrencyException("Questa versione identifica già un rilascio diverso: pubblicare una nuova versione.");
            }
            // On conflict, only the manifest, key, path, status, import data, notes, hash, size
            // and file name are rewritten; channel, published_at, commit_sha and the compatibility
            // columns keep their stored values. Because status is set back to 'verified', this
            // also re-enables a release that had been withdrawn.
            c.Execute(
                """
                INSERT INTO signed_update_releases(version, channel, published_at, commit_sha, notes, file_name, size_bytes,
                    sha256, min_server_version, min_client_version, schema_version, min_gateway_version, min_extension_version,
                    manifest_json, verified, key_id, package_path, status, imported_at, imported_by)
                VALUES (@version, @channel, @publishedAt, @commit, @notes, @fileName, @size, @sha256, @minServer, @minClient,
                    @schema, @minGateway, @minExtension, @json, 1, @keyId, @path, 'verified', @now, @op)
                ON CONFLICT(version) DO UPDATE SET manifest_json = excluded.manifest_json, verified = 1, key_id = excluded.key_id,
                    package_path = excluded.package_path, status = 'verified', imported_at = excluded.imported_at,
                    imported_by = excluded.imported_by, notes = excluded.notes, sha256 = excluded.sha256,
                    size_bytes = excluded.size_bytes, file_name = excluded.file_name
                """, new
                {
                    version = manifest.Version, channel = manifest.Channel, publishedAt = manifest.PublishedAt,
                    commit = manifest.Commit, notes = manifest.Notes, fileName = manifest.Package.FileName,
                    size = manifest.Package.SizeBytes, sha256 = manifest.Package.Sha256.ToLowerInvariant(),
                    minServer = manifest.Compatibility.MinServerVersion, minClient = manifest.Compatibility.MinClientVersion,
                    schema = manifest.Compatibility.SchemaVersion, minGateway = manifest.Compatibility.MinGatewayVersion,
                    minExtension = manifest.Compatibility.MinExtensionVersion, json, keyId, path = packagePath, now, op = operatorId,
                }, t);
            // The size in the message uses integer division by 1048576, so 3,500,000 bytes shows
            // as 3 MB and anything under 1 MiB shows as 0 MB.
            Event(c, t, now, null, manifest.Version, "release",
                $"Release {manifest.Version} ({manifest.Channel}) importata e verificata (chiave {keyId}, {manifest.Package.SizeBytes / 1048576} MB)");
        });
        // The row is re-read after the transaction so the result includes the applicability fields
        // from ToDto; the null-forgiving operator relies on the row written just before.
        return Release(manifest.Version, serverVersion)!;
    }

    public void WithdrawRelease(string version, Principal principal)
    {
        // Marking a release withdrawn also stops PackagePath from returning its package and makes
        // Assign refuse the release.
        principal.Require(Permission.ServerControl);
        var now = Iso.Now(clock);
        db.InTransaction((c, t) =>
        {
            // Zero updated rows means the version does not exist, which aborts before any target
            // or rollout is touched.
            if (c.Execute("UPDATE signed_update_releases SET status = 'withdrawn' WHERE version = @version", new { version }, t) == 0)
                throw new NotFoundException("Release non trovata.");
            // Targets already installing are left unchanged, as are targets in final states; every
            // other open assignment of this release is cancelled.
            c.Execute(
                """
                UPDATE signed_update_targets SET state = 'cancelled', message = 'Release ritirata dall''amministratore',
                    updated_at = @now WHERE release_version = @version
                      AND state NOT IN ('installed','failed','cancelled','installing')
                """, new { version, now }, t);
            // Rollouts of this release that are not already done or stopped become stopped, so
            // RefreshRollout will not change them again.
            c.Execute(
                """
                UPDATE signed_update_rollouts SET state = 'stopped', updated_at = @now
                WHERE release_version = @version AND state NOT IN ('done','stopped')
                """, new { version, now }, t);
            Event(c, t, now, null, version, "withdraw", $"Release {version} ritirata: assegnazioni non ancora installate annullate", principal.OperatorId);
        });
    }

    public UpdateReleaseDto? Release(string version, string serverVersion)
    {
        // Returns null for an unknown version. serverVersion is needed only to compute the
        // applicability fields.
        var row = db.Read(c => c.QuerySingleOrDefault<ReleaseRow>(
            "SELECT * FROM signed_update_releases WHERE version = @version", new { version }));
        return row == null ? null : ToDto(row, serverVersion);
    }

    public ReleaseManifest? Manifest(string version)
    {
        // Yields null both when the version is unknown and when ReleaseSigning.Parse returns null
        // for the stored JSON.
        var json = db.Read(c => c.ExecuteScalar<string>(
            "SELECT manifest_json FROM signed_update_releases WHERE version = @version", new { version }));
        return json == null ? null : ReleaseSigning.Parse(json);
    }

    /// <summary>
    /// Only verified releases expose a package path, so a withdrawn release yields null just like
    /// an unknown one.
    /// </summary>
    public string? PackagePath(string version) => db.Read(c => c.ExecuteScalar<string>(
        "SELECT package_path FROM signed_update_releases WHERE version = @version AND status = 'verified'", new { version }));

    /// <summary>
    /// Lists releases with the newest import first.
    /// </summary>
    public IReadOnlyList<UpdateReleaseDto> Releases(string serverVersion) => db.Read(
        c => c.Query<ReleaseRow>("SELECT * FROM signed_update_releases ORDER BY imported_at DESC")
            .Select(r => ToDto(r, serverVersion)).ToList());

    /// <summary>
    /// A release is applicable when the running server meets its minimum server version. With the
    /// server at 2.3.0 and a minimum of 2.4.0, Compare is negative, poAggiorna is false and motivo
    /// asks to update the server first. When the release is applicable, motivo still flags a
    /// version that is not above the server's (for example release 2.5.0 against server 2.5.0);
    /// otherwise motivo is null.
    /// </summary>
    private static UpdateReleaseDto ToDto(ReleaseRow r, string serverVersion)
    {
        var poAggiorna = ReleaseSigning.Compare(serverVersion, r.MinServerVersion) >= 0;
        var motivo = !poAggiorna
            ? $"Richiede un server almeno {r.MinServerVersion}: aggiornare prima il server."
            : ReleaseSigning.Compare(r.Version, serverVersion) <= 0 ? "Versione non più recente di quella del server." : null;
        return new UpdateReleaseDto(r.Version, r.Channel, r.PublishedAt, r.CommitSha, r.Notes, r.FileName, r.SizeBytes, r.Sha256,
            r.Verified == 1, r.KeyId, r.Status, r.ImportedAt, null, r.SchemaVersion, r.MinServerVersion, r.MinClientVersion,
            r.MinGatewayVersion, r.MinExtensionVersion, poAggiorna, motivo);
    }

    // --- distribuzione ---

    public UpdateRolloutDto Assign(UpdateAssignRequest request, Principal principal)
    {
        principal.Require(Permission.ServerControl);
        // Distributing requires an administrator as well as the permission; the other operator
        // actions in this class check only the permission.
        if (!principal.IsAdmin) throw new ForbiddenException("Solo l'amministratore può distribuire aggiornamenti.");
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            var release = c.QuerySingleOrDefault<ReleaseRow>(
                "SELECT * FROM signed_update_releases WHERE version = @version", new { version = request.ReleaseVersion }, t)
                ?? throw new NotFoundException("Release non trovata.");
            // Both the status text and the verified flag must agree, so a withdrawn release cannot
            // be distributed.
            if (release.Status != "verified" || release.Verified != 1)
                throw new ValidationException("La release non è verificata o è stata ritirata.");
            // Any mode other than the three listed throws before anything is written.
            var mode = request.Mode is "single" or "progressive" or "all"
                ? request.Mode
                : throw new ValidationException("Modalità di distribuzione non valida (single | progressive | all).");
            // The rollout row is inserted first so that targets can reference its id, and
            // last_insert_rowid in the same command returns that id. A progressive rollout starts
            // in 'pilot'; the others start directly in 'rolling'.
            var rolloutId = c.ExecuteScalar<long>(
                """
                INSERT INTO signed_update_rollouts(release_version, mode, pilot_terminal_id, state, created_at, created_by, updated_at)
                VALUES (@version, @mode, @pilot, @state, @now, @op, @now);
                SELECT last_insert_rowid();
                """, new
                {
                    version = release.Version, mode,
                    pilot = mode == "progressive" ? request.PilotTerminalId : request.TerminalId,
                    state = mode == "progressive" ? "pilot" : "rolling",
                    now, op = principal.OperatorId,
                }, t);
            // Each entry is a device to assign, and a null entry stands for the server.
            var targets = new List<long?>();
            switch (mode)
            {
                case "single":
                    // Single mode needs a terminal, the server, or both. With both, two targets
                    // are created under one rollout.
                    if (request.TerminalId == null && !request.IncludeServer)
                        throw new ValidationException("Indica la postazione da aggiornare (o il server).");
                    if (request.TerminalId != null) targets.Add(request.TerminalId.Value);
                    if (request.IncludeServer) targets.Add(null);
                    break;
                case "progressive":
                    if (request.PilotTerminalId == null)
                        throw new ValidationException("Indica la postazione pilota.");
                    targets.Add(request.PilotTerminalId.Value);
                    break;
                case "all":
                    // All mode takes every terminal approved at this moment; terminals approved
                    // later are not added to this rollout.
                    targets.AddRange(ApprovedTerminals(c, t).Select(id => (long?)id));
                    if (request.IncludeServer) targets.Add(null);
                    break;
            }
            // Upsert throws for a device that has a different release installing or an open entry
            // in update_targets. The exception leaves the transaction body, so the whole
            // assignment fails rather than skipping that device.
            foreach (var id in targets) Upsert(c, t, id, release.Version, rolloutId, now, principal.OperatorId);
            // The reported count is the number of devices passed to Upsert, including targets that
            // were reused or already installed.
            Event(c, t, now, null, release.Version, "assign",
                $"Distribuzione {mode} della release {release.Version} a {targets.Count} dispositivi", principal.OperatorId);
            // Refreshing at once lets the rollout become done immediately when every target is
            // already installed, or when all mode found no device at all. A progressive rollout
            // whose pilot already had the release becomes pilot_ok.
            RefreshRollout(c, t, rolloutId, now);
            return Rollout(c, rolloutId, t);
        }, false);
    }

    /// <summary>Estende la distribuzione graduale alle postazioni rimaste, se la pilota è già stata aggiornata.</summary>
    public UpdateRolloutDto AdvanceRollout(long rolloutId, bool includeServer, Principal principal)
    {
        principal.Require(Permission.ServerControl);
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            var rollout = c.QuerySingleOrDefault<RolloutRow>(
                "SELECT * FROM signed_update_rollouts WHERE id = @id", new { id = rolloutId }, t)
                ?? throw new NotFoundException("Distribuzione non trovata.");
            if (rollout.Mode != "progressive") throw new ValidationException("Solo una distribuzione graduale può proseguire.");
            // Any state other than done or stopped may advance, including 'pilot' before
            // RefreshRollout has marked it pilot_ok.
            if (rollout.State is "done" or "stopped") throw new ValidationException("Distribuzione già conclusa.");
            // The pilot check reads the targets directly instead of trusting the rollout state, so
            // it also passes while the rollout is still 'pilot'. A rollout without a pilot id can
            // never advance.
            var pilotOk = rollout.PilotTerminalId is long pilot && c.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM signed_update_targets WHERE rollout_id = @id AND terminal_id = @pilot AND state = 'installed'",
                new { id = rolloutId, pilot }, t) > 0;
            if (!pilotOk)
                throw new ValidationException("La postazione pilota non risulta ancora aggiornata: attendere l'esito prima di proseguire.");
            var count = 0;
            // Every approved terminal except the pilot is assigned in id order, and each one goes
            // through Upsert and its checks.
            foreach (var id in ApprovedTerminals(c, t)
                .Where(id => rollout.PilotTerminalId == null || id != rollout.PilotTerminalId.Value))
            {
                Upsert(c, t, id, rollout.ReleaseVersion, rolloutId, now, principal.OperatorId);
                count++;
            }
            if (includeServer)
            {
                Upsert(c, t, null, rollout.ReleaseVersion, rolloutId, now, principal.OperatorId);
                count++;
            }
            // The rollout becomes rolling. RefreshRollout is not called here, so the rollout moves
            // to done only when a later RefreshRollout call finds no open target.
            c.Execute("UPDATE signed_update_rollouts SET state = 'rolling', updated_at = @now WHERE id = @id", new { id = rolloutId, now }, t);
            Event(c, t, now, null, rollout.ReleaseVersion, "advance",
                $"Distribuzione graduale {rolloutId}: pilota aggiornato, release {rollout.ReleaseVersion} assegnata ad altri {count} dispositivi",
                principal.OperatorId);
            return Rollout(c, rolloutId, t);
        }, false);
    }

    public void StopRollout(long rolloutId, Principal principal)
    {
        principal.Require(Permission.ServerControl);
        var now = Iso.Now(clock);
        db.InTransaction((c, t) =>
        {
            // Once stopped, a rollout is left unchanged by RefreshRollout.
            c.Execute("UPDATE signed_update_rollouts SET state = 'stopped', updated_at = @now WHERE id = @id", new { id = rolloutId, now }, t);
            // Open targets are cancelled except those already installing, which stay until the
            // device reports. A later Report on a cancelled target gets a ConcurrencyException
            // telling the device to stop.
            c.Execute(
                """
                UPDATE signed_update_targets SET state = 'cancelled', message = 'Distribuzione interrotta dall''amministratore',
                    updated_at = @now WHERE rollout_id = @id AND state NOT IN ('installed','failed','cancelled','installing')
                """, new { id = rolloutId, now }, t);
            // The event carries no release version because only the rollout id is known here.
            Event(c, t, now, null, null, "stop", $"Distribuzione {rolloutId} interrotta", principal.OperatorId);
        });
    }

    public void CancelTarget(long targetId, Principal principal)
    {
        principal.Require(Permission.ServerControl);
        var now = Iso.Now(clock);
        db.InTransaction((c, t) =>
        {
            // The target is loaded first so the cancel event can name its device and release.
            var target = c.QuerySingleOrDefault<TargetRow>(
                "SELECT * FROM signed_update_targets WHERE id = @id", new { id = targetId }, t)
                ?? throw new NotFoundException("Assegnazione non trovata.");
            // Non si revoca mentre l'aggiornamento è già in mano all'installer: sarebbe solo contabilità falsa.
            if (target.State == "installing")
                throw new ValidationException("Installazione già consegnata al dispositivo: attendere l'esito.");
            // States that UpdateStates treats as final cannot be cancelled; the installing case
            // gets its own message before this check.
            if (UpdateStates.IsFinal(target.State)) throw new ValidationException("Assegnazione già conclusa.");
            c.Execute("UPDATE signed_update_targets SET state = 'cancelled', message = 'Annullata dall''amministratore', updated_at = @now WHERE id = @id", new { id = targetId, now }, t);
            Event(c, t, now, target.TerminalId, target.ReleaseVersion, "cancel", "Assegnazione annullata dall'amministratore", principal.OperatorId);
        });
    }

    public void DeferTarget(long targetId, int minutes, Principal principal)
    {
        principal.Require(Permission.ServerControl);
        // Raw clock time is used because the end of the deferral is computed from it, so both
        // stored timestamps come from the same instant.
        var now = clock.UtcNow;
        db.InTransaction((c, t) =>
        {
            // The state filter sits in the WHERE clause, so the check and the update happen in one
            // statement. Requested minutes are clamped to between 5 and 10080 (seven days): for
            // example, 1 becomes 5 and 20000 becomes 10080.
            var changed = c.Execute(
                """
                UPDATE signed_update_targets SET state = 'deferred', deferred_until = @until, message = @msg, updated_at = @now
                WHERE id = @id AND state NOT IN ('installed','failed','cancelled','installing')
                """, new { id = targetId, until = Iso.Format(now.AddMinutes(Math.Clamp(minutes, 5, 10080))), msg = $"Rinviato dall'amministratore di {minutes} minuti", now = Iso.Format(now) }, t);
            // Zero changed rows covers both an unknown id and a target that is installed, failed,
            // cancelled or installing.
            if (changed == 0) throw new ValidationException("Assegnazione non rinviabile nello stato attuale.");
        });
    }

    /// <summary>
    /// Id order keeps the assignment order of all mode and of AdvanceRollout stable.
    /// </summary>
    private static IEnumerable<long> ApprovedTerminals(System.Data.IDbConnection c, System.Data.IDbTransaction t)
        => c.Query<long>("SELECT id FROM terminals WHERE status = 'approved' ORDER BY id", transaction: t);

    // --- stati e rapporti del dispositivo ---

    private static void Upsert(System.Data.IDbConnection c, System.Data.IDbTransaction t, long? terminalId, string version, long rolloutId, string now, long? operatorId)
    {
        // Upsert first refuses the device if the separate update_targets table has an open entry
        // for it. For the server (null id) that table is matched by component='server'; for a
        // terminal it is matched by terminal_id.
        var pendenti = c.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM update_targets WHERE state NOT IN ('installed','failed','withdrawn') AND ((@terminalId IS NULL AND component='server') OR terminal_id=@terminalId)",
            new { terminalId }, t);
        if (pendenti > 0) throw new ConcurrencyException("La postazione ha un aggiornamento precedente ancora aperto: completarlo o ritirarlo prima di assegnare un rilascio firmato.");
        // The form '(@terminalId IS NULL AND terminal_id IS NULL) OR terminal_id = @terminalId' is
        // needed because SQL equality with NULL is never true; it lets one query address either
        // the server or one terminal. A different release already installing blocks the
        // assignment, while the same release installing is reused further on.
        var inCorso = c.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM signed_update_targets WHERE ((@terminalId IS NULL AND terminal_id IS NULL) OR terminal_id=@terminalId) AND state='installing' AND release_version<>@version",
            new { terminalId, version }, t);
        if (inCorso > 0)
            throw new ConcurrencyException("Installazione già in corso sulla postazione: attendere l'esito.");
        // Una stessa release non viene assegnata due volte ad un dispositivo con un'assegnazione gia' aperta: si riutilizza
        // quella, oppure si ripartirebbe da capo (e si riscaricherebbe l'intero pacchetto) ad ogni nuovo abbinamento.
        c.Execute(
            """
            UPDATE signed_update_targets SET state = 'cancelled', message = 'Sostituita da una nuova assegnazione', updated_at = @now
            WHERE ((@terminalId IS NULL AND terminal_id IS NULL) OR terminal_id = @terminalId)
              AND release_version <> @version AND state NOT IN ('installed','failed','cancelled','installing')
            """, new { terminalId, version, now }, t);
        // Finds the newest target of this same release, ignoring cancelled and failed ones, so a
        // device whose earlier attempt failed gets a fresh 'assigned' row.
        var gia = c.QueryFirstOrDefault<TargetRow>(
            "SELECT * FROM signed_update_targets WHERE ((@terminalId IS NULL AND terminal_id IS NULL) OR terminal_id = @terminalId) AND release_version = @version AND state NOT IN ('cancelled','failed') ORDER BY id DESC LIMIT 1",
            new { terminalId, version }, t);
        // An open target for the same release is reused, even when it belongs to an earlier
        // rollout. It is moved to this rollout so that it counts toward it.
        if (gia != null && gia.State != "installed")
        {
            // Only the rollout id changes, so the reused row keeps its state, progress and
            // deferral and carries on instead of starting over.
            c.Execute("UPDATE signed_update_targets SET rollout_id = @rolloutId, updated_at = @now WHERE id = @id",
                new { rolloutId, now, id = gia.Id }, t);
            // The earlier rollout has just lost a target, so it is refreshed and may now count as
            // done if that was its last open target.
            if (gia.RolloutId is long oldRollout && oldRollout != rolloutId) RefreshRollout(c, t, oldRollout, now);
            return;
        }
        if (gia != null && gia.State == "installed")
        {
            // A release that is already installed gets a new installed row in this rollout, with
            // progress 100 and the recorded installed version, so the rollout counts the device as
            // done without reinstalling.
            c.Execute(
                """
                INSERT INTO signed_update_targets(terminal_id, release_version, rollout_id, state, progress, message, installed_version, assigned_at, assigned_by, updated_at)
                VALUES (@terminalId, @version, @rolloutId, 'installed', 100, 'Versione già installata', @installed, @now, @op, @now)
                """, new { terminalId, version, rolloutId, installed = gia.InstalledVersion, now, op = operatorId }, t);
            return;
        }
        // With no reusable row, a fresh assignment starts at progress 0 in state 'assigned'.
        c.Execute(
            """
            INSERT INTO signed_update_targets(terminal_id, release_version, rollout_id, state, progress, assigned_at, assigned_by, updated_at)
            VALUES (@terminalId, @version, @rolloutId, 'assigned', 0, @now, @op, @now)
            """, new { terminalId, version, rolloutId, now, op = operatorId }, t);
    }

    /// <summary>L'aggiornamento in corso per il chiamante; null se nessuno.</summary>
    public UpdateTargetDto? ActiveTarget(long? terminalId) => db.Read(c =>
    {
        // Picks the newest target of the device that is not installed, failed or cancelled, so
        // 'installing' and 'deferred' targets are returned as well; deferred_until is not checked
        // here.
        var row = c.QueryFirstOrDefault<TargetRow>(
            "SELECT * FROM signed_update_targets WHERE ((@terminalId IS NULL AND terminal_id IS NULL) OR terminal_id = @terminalId) AND state NOT IN ('installed','failed','cancelled') ORDER BY id DESC LIMIT 1",
            new { terminalId });
        // The site code is left null here; Devices is the method that supplies it.
        return row == null ? null : ToDto(row, DeviceName(c, row.TerminalId), null);
    });

    public UpdateTargetDto Report(long? terminalId, UpdateReportRequest report)
    {
        // The reported state is validated before the transaction opens, so an unknown state writes
        // nothing.
        if (!UpdateStates.All.Contains(report.State)) throw new ValidationException("Stato non valido.");
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            // Matches the newest target for this device and release whatever its state, so a
            // report on an installed or failed target updates that row again.
            var target = c.QueryFirstOrDefault<TargetRow>(
                "SELECT * FROM signed_update_targets WHERE ((@terminalId IS NULL AND terminal_id IS NULL) OR terminal_id = @terminalId) AND release_version = @version ORDER BY id DESC LIMIT 1",
                new { terminalId, version = report.ReleaseVersion }, t)
                ?? throw new NotFoundException("Nessuna assegnazione per questa versione sul dispositivo.");
            // A cancelled target is not updated; the exception tells the device that its
            // assignment was revoked.
            if (target.State == "cancelled")
                throw new ConcurrencyException("Assegnazione annullata dall'amministratore: interrompere l'aggiornamento.");
            var state = report.State;
            var installed = target.InstalledVersion;
            // An 'installed' report is accepted only when the device states exactly the release
            // version. For example, release 1.4.0 reported as 1.3.9, or with no version, is stored
            // as failed with an error naming both versions, while installed_version still records
            // what was reported.
            if (state == "installed")
            {
                installed = report.InstalledVersion;
                if (report.InstalledVersion == null || ReleaseSigning.Compare(report.InstalledVersion, report.ReleaseVersion) != 0)
                {
                    state = "failed";
                    report = report with { Error = $"Dopo il riavvio la versione è {report.InstalledVersion ?? "sconosciuta"}, attesa {report.ReleaseVersion}." };
                }
            }
            // deferred_until keeps an existing deferral, such as one set by DeferTarget, and
            // otherwise becomes 15 minutes from now; any state other than deferred clears it.
            // Progress is clamped to 0 to 100, so a reported 120 is stored as 100.
            c.Execute(
                """
                UPDATE signed_update_targets SET state = @state, progress = @progress, message = @message, error = @error,
                    deferred_until = CASE WHEN @state = 'deferred' THEN COALESCE(deferred_until, @defer) ELSE NULL END,
                    installed_version = @installed, updated_at = @now
                WHERE id = @id
                """, new
                {
                    id = target.Id, state, progress = Math.Clamp(report.Progress, 0, 100),
                    message = report.Message, error = report.Error, defer = Iso.Format(clock.UtcNow.AddMinutes(15)), installed, now,
                }, t);
            // Events are written only when the state changes, plus on every failed report, so
            // repeated progress reports add no entries. The message prefers the error, then the
            // device message, then the state label.
            if (state != target.State || state == "failed")
                Event(c, t, now, terminalId, report.ReleaseVersion, state,
                    report.Error ?? report.Message ?? UpdateStates.Label(state));
            // Only a terminal's recorded client version is updated here; a server report with a
            // null id leaves terminals untouched.
            if (state == "installed" && terminalId is long id)
                c.Execute("UPDATE terminals SET client_version = @v WHERE id = @id", new { v = report.InstalledVersion, id = terminalId }, t);
            // The report may move the rollout to pilot_ok or done.
            if (target.RolloutId is long rid) RefreshRollout(c, t, rid, now);
            // The row is read back so the returned DTO shows the clamped progress and the
            // resulting deferral.
            return ToDto(c.QuerySingle<TargetRow>("SELECT * FROM signed_update_targets WHERE id = @id",
                new { id = target.Id }, t), DeviceName(c, terminalId, t), null);
        }, false);
    }

    /// <summary>
    /// Chiude l'installazione del server rimasta in corso confrontando la versione effettiva con quella attesa.
    /// Restituisce la versione della release quando l'aggiornamento è riuscito, null altrimenti.
    /// </summary>
    public string? CompleteServerAfterRestart(string serverVersion)
    {
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            // The serverVersion passed in is compared with the release of the newest server target
            // still in 'installing'.
            var target = c.QueryFirstOrDefault<TargetRow>(
                "SELECT * FROM signed_update_targets WHERE terminal_id IS NULL AND state = 'installing' ORDER BY id DESC LIMIT 1", transaction: t);
            if (target == null) return null;   // nessuna installazione del server in corso
            // Exact version equality decides success. For example, a target for 2.6.0 with the
            // server running 2.5.1 is marked failed and records 2.5.1 as the installed version.
            var ok = ReleaseSigning.Compare(serverVersion, target.ReleaseVersion) == 0;
            c.Execute(
                """
                UPDATE signed_update_targets SET state = @state, progress = 100, installed_version = @v, message = @msg, error = @err, updated_at = @now
                WHERE id = @id
                """, new
                {
                    id = target.Id, state = ok ? "installed" : "failed", v = serverVersion,
                    msg = ok ? "Server riavviato con la versione attesa" : null,
                    err = ok ? null : $"Server riavviato con la versione {serverVersion}, attesa {target.ReleaseVersion}: verificare il registro dell'Updater",
                    now
                }, t);
            Event(c, t, now, null, target.ReleaseVersion, ok ? "installed" : "failed",
                ok ? $"Server aggiornato alla versione {serverVersion}" : $"Aggiornamento del server non riuscito: versione {serverVersion}, attesa {target.ReleaseVersion}");
            // Refreshing may mark the rollout done when this was its last open target.
            if (target.RolloutId is var rid && rid != null) RefreshRollout(c, t, rid.Value, now);
            return ok ? target.ReleaseVersion : null;
        }, false);
    }

    /// <summary>
    /// Derives the rollout state from its targets. Stopped and done rollouts are final and never
    /// change here, and calling this again with unchanged targets makes no further change.
    /// </summary>
    private static void RefreshRollout(System.Data.IDbConnection c, System.Data.IDbTransaction t, long rolloutId, string now)
    {
        var rollout = c.QuerySingleOrDefault<RolloutRow>("SELECT * FROM signed_update_rollouts WHERE id = @id", new { id = rolloutId }, t);
        if (rollout == null || rollout.State is "stopped" or "done") return;
        // Any target that is not installed, failed or cancelled counts as open, so deferred and
        // installing targets keep a rolling rollout open.
        var open = c.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM signed_update_targets WHERE rollout_id = @id AND state NOT IN ('installed','failed','cancelled')", new { id = rolloutId }, t);
        // Decisions use the state read at the start, so one call makes at most one transition. A
        // pilot rollout becomes pilot_ok but is not checked for done in the same call, and a
        // pilot_ok rollout stays that way until AdvanceRollout sets it to rolling.
        if (rollout.State == "pilot" && rollout.PilotTerminalId is long pilot)
        {
            var ok = c.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM signed_update_targets WHERE rollout_id = @id AND terminal_id = @pilot AND state = 'installed'",
                new { id = rolloutId, pilot }, t);
            if (ok > 0) c.Execute("UPDATE signed_update_rollouts SET state = 'pilot_ok', updated_at = @now WHERE id = @id", new { id = rolloutId, now }, t);
        }
        if (rollout.State == "rolling" && open == 0)
            c.Execute("UPDATE signed_update_rollouts SET state = 'done', updated_at = @now WHERE id = @id", new { id = rolloutId, now }, t);
    }

    /// <summary>
    /// Each check adds a readable reason only when its count is positive, so an empty list means
    /// none of these activities was found.
    /// </summary>
    public IReadOnlyList<string> ServerBusyReasons() => db.Read(c =>
    {
        var reasons = new List<string>();
        var pending = c.ExecuteScalar<long>("SELECT COUNT(*) FROM pos_payments WHERE status = 'pending'");
        if (pending > 0) reasons.Add($"{pending} pagamenti POS in attesa di esito");
        var fiscal = c.ExecuteScalar<long>("SELECT COUNT(*) FROM fiscal_jobs WHERE status IN ('printing','queued','pending')");
        if (fiscal > 0) reasons.Add($"{fiscal} scontrini in emissione");
        var next = c.ExecuteScalar<long>("SELECT COUNT(*) FROM portal_activation_jobs WHERE status = 'working' AND inflight_step IS NOT NULL");
        if (next > 0) reasons.Add($"{next} pratiche Next a metà di un passaggio");
        var printJobs = c.ExecuteScalar<long>("SELECT COUNT(*) FROM print_jobs WHERE status IN ('in_stampa','incerto')");
        if (printJobs > 0) reasons.Add($"{printJobs} stampe in corso o da verificare");
        // Counts sales whose created_at string is at or after the formatted time two minutes
        // before the clock's current time.
        var recent = c.ExecuteScalar<long>("SELECT COUNT(*) FROM sales WHERE created_at >= @since", new { since = Iso.Format(clock.UtcNow.AddMinutes(-2)) });
        if (recent > 0) reasons.Add($"{recent} vendite registrate negli ultimi 2 minuti");
        var closures = c.ExecuteScalar<long>("SELECT COUNT(*) FROM fiscal_daily_closures WHERE status IN ('awaiting_confirmation','pending')");
        if (closures > 0) reasons.Add($"{closures} chiusure fiscali non concluse");
        return reasons;
    });

    /// <summary>
    /// The server is listed first as a device that is always online, with the current time as last
    /// seen and the passed server version.
    /// </summary>
    public IReadOnlyList<UpdateDeviceDto> Devices(string serverVersion) => db.Read(c =>
    {
        var since = Iso.Format(clock.UtcNow - OnlineWindow);
        var terminals = c.Query<TerminalRow>(
            "SELECT id, name, site_code, status, client_version, last_seen_at FROM terminals WHERE status IN ('approved','revoked') ORDER BY name").ToList();
        // Targets are sorted newest first, so each FirstOrDefault yields that device's latest
        // assignment that is not cancelled.
        var targets = c.Query<TargetRow>("SELECT * FROM signed_update_targets WHERE state NOT IN ('cancelled') ORDER BY id DESC").ToList();
        var result = new List<UpdateDeviceDto>
        {
            new("server", null, "Server (HP)", null, true, Iso.Now(clock), serverVersion, "approved",
                targets.FirstOrDefault(x => x.TerminalId is null) is { } tServer ? ToDto(tServer, "Server (HP)", null) : null),
        };
        foreach (var d in terminals)
        {
            var t = targets.FirstOrDefault(x => x.TerminalId == d.Id);
            // A terminal is online when last_seen_at is no older than OnlineWindow. The strings
            // are compared ordinally, so both sides need the same Iso format for that order to
            // follow time.
            result.Add(new UpdateDeviceDto("terminal", d.Id, d.Name, d.SiteCode,
                d.LastSeenAt != null && string.CompareOrdinal(d.LastSeenAt, since) >= 0, d.LastSeenAt, d.ClientVersion, d.Status,
                t == null ? null : ToDto(t, d.Name, d.SiteCode)));
        }
        return result;
    });

    /// <summary>
    /// Returns only the 20 newest rollouts, each summarised through Rollout with its own queries.
    /// </summary>
    public IReadOnlyList<UpdateRolloutDto> Rollouts() => db.Read(c =>
        c.Query<RolloutRow>("SELECT * FROM signed_update_rollouts ORDER BY id DESC LIMIT 20")
            .Select(r => Rollout(c, r.Id)).ToList());

    /// <summary>
    /// Events without a terminal are labelled as the server unless their kind is release, assign,
    /// advance, stop or withdraw, which are operator actions with no device.
    /// </summary>
    public IReadOnlyList<UpdateEventDto> Events(int limit = 50) => db.Read(c =>
        c.Query<EventRow>("SELECT e.*, t.name device_name FROM signed_update_events e LEFT JOIN terminals t ON t.id = e.terminal_id ORDER BY e.id DESC LIMIT @limit", new { limit })
            .Select(e => new UpdateEventDto(e.Id, e.At, e.TerminalId,
                e.TerminalId == null && e.Kind is not ("release" or "assign" or "advance" or "stop" or "withdraw") ? "Server (HP)" : e.DeviceName,
                e.ReleaseVersion, e.Kind, e.Message)).ToList());

    /// <summary>
    /// Counts targets by state, where open is every state except installed, failed and cancelled.
    /// For example, {installed 3, failed 1, assigned 2, deferred 1, cancelled 4} gives ok 3, failed
    /// 1 and open 3, and cancelled targets appear in no count. QuerySingle throws if the id does
    /// not exist.
    /// </summary>
    private static UpdateRolloutDto Rollout(System.Data.IDbConnection c, long id, System.Data.IDbTransaction? t = null)
    {
        var row = c.QuerySingle<RolloutRow>("SELECT * FROM signed_update_rollouts WHERE id = @id", new { id }, t);
        var counts = c.Query<(string State, long N)>("SELECT state, COUNT(*) FROM signed_update_targets WHERE rollout_id = @id GROUP BY state", new { id }, t)
            .ToDictionary(x => x.State, x => (int)x.N);
        var ok = counts.GetValueOrDefault("installed");
        var failed = counts.GetValueOrDefault("failed");
        var open = counts.Where(k => k.Key is not ("installed" or "failed" or "cancelled")).Sum(k => k.Value);
        return new UpdateRolloutDto(row.Id, row.ReleaseVersion, row.Mode, row.PilotTerminalId, row.State, ok, failed, open, row.CreatedAt, row.UpdatedAt);
    }

    /// <summary>
    /// A terminal id with no matching row falls back to 'Postazione {id}', and a null id is the
    /// server.
    /// </summary>
    private static string? DeviceName(System.Data.IDbConnection c, long? terminalId, System.Data.IDbTransaction? t = null)
        => terminalId is long id ? c.ExecuteScalar<string>("SELECT name FROM terminals WHERE id = @id", new { id = terminalId }, t) ?? $"Postazione {id}" : "Server (HP)";

    /// <summary>
    /// Progress is narrowed to int; every writer in this class stores a value between 0 and 100.
    /// </summary>
    private static UpdateTargetDto ToDto(TargetRow r, string? deviceName, string? siteCode) => new(r.Id, r.TerminalId, deviceName, siteCode,
        r.ReleaseVersion, r.State, (int)r.Progress, r.Message, r.Error, r.DeferredUntil, r.InstalledVersion, r.RolloutId, r.AssignedAt, r.UpdatedAt);

    /// <summary>
    /// details_json holds only the operator id, for example {"operatorId":7}, or null when no
    /// operator is given, as for device reports.
    /// </summary>
    private static void Event(System.Data.IDbConnection c, System.Data.IDbTransaction t, string now, long? terminalId, string? version, string kind, string message, long? operatorId = null)
        => c.Execute(
            "INSERT INTO signed_update_events(at, terminal_id, release_version, kind, message, details_json) VALUES (@now, @terminalId, @version, @kind, @message, @details)",
            new { now, terminalId, version, kind, message, details = operatorId == null ? null : $"{{\"operatorId\":{operatorId}}}" }, t);
}
