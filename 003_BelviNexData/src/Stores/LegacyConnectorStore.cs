/*
 * Keeps the SQLite state shared by the dashboard and the desktop connector agents, using Dapper
 * over SqliteDatabase. It stores agent heartbeats, portal connections, DOM mapping snapshots and
 * extracted customer records. It also runs two work queues: live lookup jobs and guided activation
 * jobs. A lookup is created by an operator, claimed by an agent through ClaimLookup, advanced with
 * LookupProgress, optionally paused for a one-time code (OtpRequest, then OtpSubmit, then
 * OtpNext), and closed by LookupResult. ImportLookup or CreateActivation can then use its stored
 * result and offers. Progress and one-time codes live only in two in-memory dictionaries keyed by
 * lookup id, so they are visible only to callers of the same store instance and vanish when it is
 * discarded.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Text.RegularExpressions;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

/// <summary>
/// Strato store del legacy connector: coda lookup, catalogo offerte live e importazioni anagrafiche estratte dai portali WindTre NG POS e Vodafone Next.
/// </summary>
public sealed class LegacyConnectorStore(SqliteDatabase db, IClock clock)
{
    /// <summary>Finestra oltre la quale un agente è considerato offline.</summary>
    public const int OnlineSeconds = 90;
    /// <summary>Minuti oltre i quali una richiesta in carico torna accodabile.</summary>
    public const int LookupRequeueMinutes = 20;
    /// <summary>Minuti oltre i quali una pratica di attivazione senza risposta del gateway è resa riaccodabile.</summary>
    public const int ActivationRecoveryMinutes = 5;
    /// <summary>Identificativo che il gateway gestionale usa come browser nell'heartbeat.</summary>
    public const string GatewayBrowser = "ELRAVIA Next Gateway";
    /// <summary>
    /// Latest progress per lookup id. It is written by ClaimLookup, LookupProgress, OtpRequest and
    /// OtpSubmit, and removed by LookupResult. When a working job has no entry here, ToDto shows a
    /// 3% placeholder.
    /// </summary>
    private readonly ConcurrentDictionary<long, PortalLookupProgressDto> _progress = new();
    /// <summary>
    /// At most one one-time code challenge per lookup id. OtpRequest creates it, OtpSubmit fills in
    /// the code, OtpNext hands the code out once and removes it, and LookupResult drops whatever is
    /// left.
    /// </summary>
    private readonly ConcurrentDictionary<long, OtpChallenge> _otp = new();

    /// <summary>
    /// Mutable challenge state that is changed in place through the dictionary entry. Otp stays
    /// null until the dashboard submits a code. Consumed is set when the agent has taken the code.
    /// </summary>
    private sealed class OtpChallenge
    {
        public string AgentId = "";
        public DateTimeOffset CreatedAt;
        public DateTimeOffset ExpiresAt;
        public string? Otp;
        public bool Consumed;
    }

    #region Stato, heartbeat e dashboard

    /// <summary>Pagina rilevata dal connettore: origine, percorso, titolo e stato di accesso.</summary>
    public sealed record PortalPage(string? Origin, string? Path, string? Title, string? AccessState);

    /// <summary>Registra/aggiorna l'heartbeat di un agente e, se presenti, le connessioni ai portali.</summary>
    public void UpsertAgent(string agentId, string deviceName, string siteCode, string version, string? browser,
        IEnumerable<(string portal, PortalPage page)>? portals = null)
    {
        // The time is taken once, so the agent row and every connection row written by this
        // heartbeat share the same timestamp.
        var now = Iso.Now(clock);
        db.InTransaction((c, t) =>
        {
            // Upsert keyed by agent_id, so created_at is only written on the first heartbeat. An
            // empty device name falls back to "PC certificato", and an empty version or browser is
            // stored as NULL. The stored browser matters later: ClaimLookup compares it with
            // GatewayBrowser to detect a gateway.
            c.Execute("INSERT INTO legacy_connector_agents(agent_id, device_name, site_code, version, browser, last_seen, created_at, updated_at) VALUES (@agentId, @device, @siteCode, @version, @browser, @now, @now, @now)\r\n                ON CONFLICT(agent_id) DO UPDATE SET device_name = excluded.device_name, site_code = excluded.site_code, version = excluded.version, browser = excluded.browser, last_seen = excluded.last_seen, updated_at = excluded.updated_at",
                new { agentId, device = PortalText.Redact(deviceName, 100) is { Length: > 0 } device ? device : "PC certificato", siteCode, version = PortalText.Clean(version, 30) is { Length: > 0 } cleanVersion ? cleanVersion : null, browser = PortalText.Clean(browser, 80) is { Length: > 0 } cleanBrowser ? cleanBrowser : null, now }, t);
            // This return only ends the transaction body. The agent row written above is still
            // committed.
            if (portals == null) return;
            // At most 12 portal entries are taken per heartbeat, and all of them are written in
            // the same transaction as the agent row.
            foreach (var (portal, page) in portals.Take(12))
                UpsertConnection(c, t, agentId, portal, page, now);
        });
    }
    /// <summary>
    /// Upserts one (agent, portal) connection row. A null origin or path, or an empty title, keeps
    /// the stored value through COALESCE. access_state and last_seen are always overwritten.
    /// Example: a heartbeat with title "" after an earlier "Home" leaves "Home" in place.
    /// </summary>
    private static void UpsertConnection(IDbConnection c, IDbTransaction t, string agentId, string portal, PortalPage page, string now)
    {
        // The title is redacted and capped at 180 characters before storage. The access state is
        // normalised by PortalText.AccessState.
        c.Execute("INSERT INTO connector_portal_connections(agent_id, portal, page_origin, page_path, page_title, access_state, last_seen, created_at, updated_at) VALUES (@agentId, @portal, @origin, @path, @title, @state, @now, @now, @now)\r\n            ON CONFLICT(agent_id, portal) DO UPDATE SET page_origin = COALESCE(excluded.page_origin, page_origin), page_path = COALESCE(excluded.page_path, page_path), page_title = COALESCE(NULLIF(excluded.page_title, ''), page_title), access_state = excluded.access_state, last_seen = excluded.last_seen, updated_at = excluded.updated_at",
            new { agentId, portal, origin = PortalText.Origin(page.Origin), path = PortalText.Path(page.Path), title = PortalText.Redact(page.Title, 180) is { Length: > 0 } title ? title : null, state = PortalText.AccessState(page.AccessState), now }, t);
    }
    /// <summary>Identificativo e sede dell'agente, se presente in registro.</summary>
    public (string AgentId, string SiteCode)? Agent(string agentId)
    {
        // Returns null when the agent has never sent a heartbeat. Otherwise only the id and site
        // code are exposed.
        var row = db.Read(c => c.QuerySingleOrDefault<AgentRow>("SELECT * FROM legacy_connector_agents WHERE agent_id = @agentId", new { agentId }));
        return row == null ? null : (row.AgentId, row.SiteCode);
    }
    /// <summary>
    /// Used for plain agent-table reads in Agent, Snapshot and OnlineAgents.
    /// </summary>
    private sealed class AgentRow { public string AgentId { get; set; } = ""; public string DeviceName { get; set; } = ""; public string SiteCode { get; set; } = ""; public string LastSeen { get; set; } = ""; public string? Version { get; set; } public string? Browser { get; set; } }
    /// <summary>
    /// Row shape of the connection-to-agent join in Snapshot. AgentLastSeen and MappingCount come
    /// from the SQL aliases agent_last_seen and mapping_count.
    /// </summary>
    private sealed class ConnectionRow
    {
        public long Id { get; set; }
        public string AgentId { get; set; } = "";
        public string Portal { get; set; } = "";
        public string? PageOrigin { get; set; }
        public string? PagePath { get; set; }
        public string? PageTitle { get; set; }
        public string AccessState { get; set; } = "";
        public string LastSeen { get; set; } = "";
        public string? LastMappingAt { get; set; }
        public string DeviceName { get; set; } = "";
        public string SiteCode { get; set; } = "";
        public string? Version { get; set; }
        public string? Browser { get; set; }
        public string? AgentLastSeen { get; set; }
        public int MappingCount { get; set; }
    }

    /// <summary>Fotografia dashboard dei connettori: catalogo portali, connessioni e agenti.</summary>
    public ConnectorSnapshotDto Snapshot(string? onlySite)
    {
        // A single reference time is used, so every connection and agent in one snapshot is judged
        // online against the same instant.
        var now = clock.UtcNow;
        return db.Read(c =>
        {
            // A null site means all sites. mapping_count counts the stored snapshots for the same
            // agent and portal; identical re-imports reuse a row, so they do not raise it. The
            // online flag is based on the agent's last_seen, not the connection's. Rows are sorted
            // by portal, then by the most recently seen agent.
            var connections = c.Query<ConnectionRow>("SELECT k.id, k.agent_id, k.portal, k.page_origin, k.page_path, k.page_title, k.access_state, k.last_seen, k.last_mapping_at, a.device_name, a.site_code, a.version, a.browser, a.last_seen agent_last_seen,\r\n                (SELECT COUNT(*) FROM connector_portal_mappings m WHERE m.agent_id = k.agent_id AND m.portal = k.portal) mapping_count\r\n                FROM connector_portal_connections k JOIN legacy_connector_agents a ON a.agent_id = k.agent_id WHERE (@site IS NULL OR a.site_code = @site) ORDER BY k.portal, a.last_seen DESC", new { site = onlySite })
                .Select(r => new ConnectorPortalConnectionDto(r.Id, r.AgentId, r.DeviceName, r.SiteCode, r.Portal, r.PageOrigin, r.PagePath, r.PageTitle, r.AccessState, r.LastSeen, r.LastMappingAt, r.MappingCount, IsOnline(r.AgentLastSeen, now), r.Browser, r.Version)).ToList();
            // Agents are listed separately from connections, so an agent that has reported no
            // portal still appears in the snapshot.
            var agents = c.Query<AgentRow>("SELECT * FROM legacy_connector_agents WHERE (@site IS NULL OR site_code = @site) ORDER BY last_seen DESC", new { site = onlySite })
                .Select(a => new LegacyConnectorAgentDto(a.AgentId, a.DeviceName, a.SiteCode, a.Version, a.Browser, a.LastSeen, IsOnline(a.LastSeen, now))).ToList();
            // The static portal catalogue is added to every snapshot unchanged.
            return new ConnectorSnapshotDto(CarrierPortals.Definitions, connections, agents);
        });
    }
    /// <summary>Elenco agenti connettore online per sede, con filtro opzionale sulla versione.</summary>
    public IReadOnlyList<LegacyConnectorAgentDto> OnlineAgents(string siteCode, Func<string?, bool>? versionFilter = null)
    {
        // The online window is applied in SQL as a text comparison against now minus
        // OnlineSeconds. This keeps time order because both values are produced by the same Iso
        // formatter.
        var now = clock.UtcNow;
        // versionFilter runs in memory after the query, and a null filter keeps every agent. The
        // online flag is set to true because the SQL has already excluded older heartbeats.
        return db.Read(c => c.Query<AgentRow>("SELECT * FROM legacy_connector_agents WHERE site_code = @siteCode AND last_seen >= @since ORDER BY device_name", new { siteCode, since = Iso.Format(now.AddSeconds(-OnlineSeconds)) })
            .Where(a => versionFilter == null || versionFilter(a.Version))
            .Select(a => new LegacyConnectorAgentDto(a.AgentId, a.DeviceName, a.SiteCode, a.Version, a.Browser, a.LastSeen, true)).ToList());
    }
    /// <summary>
    /// A null or unparsable timestamp counts as offline. Example: last seen 60 s ago is online,
    /// while last seen 90 s ago is not, because the comparison is strict.
    /// </summary>
    private static bool IsOnline(string? lastSeen, DateTimeOffset now) => Iso.TryParse(lastSeen, out var parsed) && now - parsed < TimeSpan.FromSeconds(OnlineSeconds);
    #endregion

    #region Mappature DOM

    /// <summary>Importa la mappatura dei controlli DOM della pagina del portale dell'agente.</summary>
    public (long Id, int ControlCount, bool Unchanged) SaveMapping(string agentId, string portal, string? origin, PortalPage page, IEnumerable<IReadOnlyDictionary<string, object?>> controls)
    {
        // At most 300 controls are read. Each text field is redacted and capped, and tag, type and
        // role are lower-cased, so "PASSWORD" is filtered like "password".
        var cleaned = controls.Take(300).Select(item =>
        {
            var tag = PortalText.Redact(S(item, "tag"), 20).ToLowerInvariant();
            var type = PortalText.Redact(S(item, "type"), 30).ToLowerInvariant();
            var role = PortalText.Redact(S(item, "role"), 40).ToLowerInvariant();
            var id = PortalText.Redact(S(item, "id"), 100);
            var name = PortalText.Redact(S(item, "name"), 100);
            var label = PortalText.Redact(S(item, "label"), 180);
            var placeholder = PortalText.Redact(S(item, "placeholder"), 160);
            var href = PortalText.Path(S(item, "hrefPath"));
            // Options are used only when the value is an IEnumerable<object?>. A plain string does
            // not match, because it is an IEnumerable<char>, so it yields no options.
            var options = (item.TryGetValue("options", out var raw) ? raw as IEnumerable<object?> : null) ?? Array.Empty<object?>();
            // Up to 80 options are kept, each cut to 120 characters, and options that are empty
            // after redaction are dropped.
            var sampled = options.Take(80).Select(v => PortalText.Redact(v?.ToString(), 120)).Where(v => v.Length > 0).ToList();
            return new { tag, type, role, id, name, label, placeholder, href, options = sampled };
        }).Where(i => i.type != "password" && (i.tag.Length > 0 || i.role.Length > 0 || i.label.Length > 0 || i.name.Length > 0 || i.id.Length > 0)).ToList();
        // The serialized form of this object is what gets hashed. Any change to the property order
        // or the schema tag changes the hash of otherwise identical pages.
        var snapshot = new { schema = "BELVINEX_PORTAL_MAPPING_V1", portal, pageOrigin = origin, path = PortalText.Path(page.Path), title = PortalText.Redact(page.Title, 180), accessState = PortalText.AccessState(page.AccessState), controls = cleaned };
        var json = Json.Serialize(snapshot);
        // The 500,000-byte UTF-8 limit is checked before the transaction opens, so an oversized
        // mapping writes nothing, not even a heartbeat.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > 500_000) throw new ValidationException("Mappatura troppo grande.");
        // Lower-case hex SHA-256 of the exact JSON text (64 characters). Two identical captures
        // produce the same value, and that is used to reuse the existing row.
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            // The newest earlier snapshot with the same agent, portal and hash is taken as the
            // duplicate.
            var existing = c.QuerySingleOrDefault<long?>("SELECT id FROM connector_portal_mappings WHERE agent_id = @agentId AND portal = @portal AND snapshot_sha256 = @sha ORDER BY id DESC LIMIT 1", new { agentId, portal, sha }, t);
            // A duplicate reuses the existing id. Otherwise a new row is inserted, and
            // last_insert_rowid is read in the same command.
            var id = existing ?? c.ExecuteScalar<long>("INSERT INTO connector_portal_mappings(agent_id, portal, page_origin, page_path, page_title, access_state, controls_json, snapshot_sha256, created_at) VALUES (@agentId, @portal, @origin, @path, @title, @state, @json, @sha, @now); SELECT last_insert_rowid();", new { agentId, portal, origin, path = snapshot.path, title = snapshot.title.Length > 0 ? snapshot.title : null, state = snapshot.accessState, json, sha, now }, t);
            // The connection is upserted before the UPDATE below. On a portal's first mapping
            // there is no connection row yet, and the UPDATE alone would match nothing.
            UpsertConnection(c, t, agentId, portal, page, now);
            // last_mapping_at is refreshed even for an unchanged snapshot.
            c.Execute("UPDATE connector_portal_connections SET last_mapping_at = @now, updated_at = @now WHERE agent_id = @agentId AND portal = @portal", new { agentId, portal, now }, t);
            // Unchanged is true only when an identical snapshot was found. ControlCount is the
            // number of controls kept after filtering.
            return (id, cleaned.Count, existing.HasValue);
        });
    }
    /// <summary>
    /// Returns null for a missing key or a null value. Any other value is turned into text with
    /// ToString.
    /// </summary>
    private static string? S(IReadOnlyDictionary<string, object?> item, string key) => item.TryGetValue(key, out var v) ? v?.ToString() : null;
    #endregion

    #region Anagrafiche estratte

    /// <summary>Salva o aggiorna un'anagrafica estratta, collegandola al cliente esistente se codice fiscale o telefono coincidono.</summary>
    public PortalCustomerImportDto SavePortalCustomer(string portal, string siteCode, PortalText.CustomerFields fields, string? pagePath, string? agentId, Actor actor)
    {
        // The external key is derived before any database work. A record with no tax code, phone
        // or customer code is rejected outright.
        var key = PortalText.CustomerKey(fields) ?? throw new ValidationException("Non ho trovato codice fiscale, telefono o codice cliente. Completa almeno uno di questi campi.");
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            // Read before the upsert only to decide between the "create" and "update" audit action
            // and the Created flag in the result.
            var existing = c.QuerySingleOrDefault<long?>("SELECT id FROM portal_customers WHERE portal = @portal AND site_code = @siteCode AND external_key = @key", new { portal, siteCode, key }, t);
            // Upsert keyed by portal, site and external key. NULLIF plus COALESCE means an
            // incoming empty string never erases a stored value, while source_path and
            // captured_by_agent are always replaced. Example: a second capture with an empty email
            // keeps the first email.
            c.Execute("INSERT INTO portal_customers(portal, site_code, external_key, external_ref, full_name, first_name, last_name, tax_code, phone, email, address, city, postal_code, province, birth_date, sim_serial, imei, source_path, captured_by_agent, created_at, updated_at)\r\n                VALUES (@portal, @siteCode, @key, @ExternalRef, @FullName, @FirstName, @LastName, @TaxCode, @Phone, @Email, @Address, @City, @PostalCode, @Province, @BirthDate, @SimSerial, @Imei, @path, @agentId, @now, @now)\r\n                ON CONFLICT(portal, site_code, external_key) DO UPDATE SET external_ref = COALESCE(NULLIF(excluded.external_ref, ''), external_ref), full_name = COALESCE(NULLIF(excluded.full_name, ''), full_name), first_name = COALESCE(NULLIF(excluded.first_name, ''), first_name),\r\n                last_name = COALESCE(NULLIF(excluded.last_name, ''), last_name), tax_code = COALESCE(NULLIF(excluded.tax_code, ''), tax_code), phone = COALESCE(NULLIF(excluded.phone, ''), phone), email = COALESCE(NULLIF(excluded.email, ''), email), address = COALESCE(NULLIF(excluded.address, ''), address),\r\n                city = COALESCE(NULLIF(excluded.city, ''), city), postal_code = COALESCE(NULLIF(excluded.postal_code, ''), postal_code), province = COALESCE(NULLIF(excluded.province, ''), province), birth_date = COALESCE(NULLIF(excluded.birth_date, ''), birth_date),\r\n                sim_serial = COALESCE(NULLIF(excluded.sim_serial, ''), sim_serial), imei = COALESCE(NULLIF(excluded.imei, ''), imei), source_path = excluded.source_path, captured_by_agent = excluded.captured_by_agent, updated_at = excluded.updated_at", new { portal, siteCode, key, fields.ExternalRef, fields.FullName, fields.FirstName, fields.LastName, fields.TaxCode, fields.Phone, fields.Email, fields.Address, fields.City, fields.PostalCode, fields.Province, fields.BirthDate, fields.SimSerial, fields.Imei, path = PortalText.Path(pagePath), agentId, now }, t);
            // Re-read so that linking works on the merged values, not only on this call's fields.
            var row = c.QuerySingle<PortalCustomerRow>("SELECT * FROM portal_customers WHERE portal = @portal AND site_code = @siteCode AND external_key = @key", new { portal, siteCode, key }, t);
            var linked = row.CustomerId;
            // An existing link is never replaced. Tax code matching is exact, and with several
            // matches the first row returned wins.
            if (linked == null && !string.IsNullOrEmpty(row.TaxCode)) linked = c.QuerySingleOrDefault<long?>("SELECT id FROM customers WHERE tax_code = @tax LIMIT 1", new { tax = row.TaxCode }, t);
            if (linked == null)
            {
                // The phone fallback runs only when the tax code gave no link.
                var phoneKey = PortalText.PhoneKey(row.Phone);
                if (phoneKey.Length > 0)
                {
                    // Stored phone and phone2 are stripped of spaces, dashes and plus signs, then
                    // matched by suffix. LIMIT 2 is enough to tell one match from many. Example: a
                    // key of 3331234567 matches "+39 333 123 4567", which becomes 393331234567.
                    var matches = c.Query<long>("SELECT id FROM customers WHERE active = 1 AND (replace(replace(replace(COALESCE(phone,''),' ',''),'-',''),'+','') LIKE @like OR replace(replace(replace(COALESCE(phone2,''),' ',''),'-',''),'+','') LIKE @like) LIMIT 2", new { like = "%" + phoneKey }, t).ToList();
                    // Two or more active customers sharing the suffix leave the record unlinked,
                    // rather than picking one.
                    if (matches.Count == 1) linked = matches[0];
                }
            }
            // customer_id is written only when a link was newly found. A record that was already
            // linked is left untouched.
            if (linked != null && row.CustomerId == null) c.Execute("UPDATE portal_customers SET customer_id = @linked WHERE id = @id", new { linked, id = row.Id }, t);
            // The audit payload carries the external key redacted to 80 characters, not the full
            // record.
            StoreHelpers.Audit(c, t, actor, now, existing == null ? "create" : "update", "portal_customer", row.Id, null, new { portal, siteCode, key = PortalText.Redact(key, 80), agentId });
            // The row was read before the link UPDATE, so the DTO is patched with the resolved id
            // through a record copy.
            return new PortalCustomerImportDto(ToDto(row with { CustomerId = linked }), existing == null, linked);
        });
    }

    /// <summary>Anagrafiche estratte per sede, con ricerca per nome, telefono, codice fiscale, seriale o IMEI.</summary>
    public IReadOnlyList<PortalCustomerDto> PortalCustomers(string siteCode, string? query, int limit = 300)
    {
        // A blank query disables the filter. Name fields are compared with NOCASE, and limit is
        // clamped to the range 1 to 5000. Results are newest first by updated_at.
        return db.Read(c => c.Query<PortalCustomerRow>("SELECT * FROM portal_customers WHERE site_code = @siteCode AND (@like IS NULL OR full_name LIKE @like COLLATE NOCASE OR first_name LIKE @like COLLATE NOCASE OR last_name LIKE @like COLLATE NOCASE OR tax_code LIKE @like OR phone LIKE @like OR email LIKE @like OR external_ref LIKE @like OR sim_serial LIKE @like OR imei LIKE @like) ORDER BY updated_at DESC LIMIT @limit", new { siteCode, like = string.IsNullOrWhiteSpace(query) ? null : StoreHelpers.Like(query), limit = Math.Clamp(limit, 1, 5000) }).Select(ToDto).ToList());
    }

    /// <summary>
    /// Declared as a record so that SavePortalCustomer can return a copy with CustomerId replaced.
    /// </summary>
    private sealed record PortalCustomerRow
    {
        public long Id { get; init; }
        public string Portal { get; init; } = "";
        public string SiteCode { get; init; } = "";
        public string ExternalKey { get; init; } = "";
        public string? ExternalRef { get; init; }
        public string? FullName { get; init; }
        public string? FirstName { get; init; }
        public string? LastName { get; init; }
        public string? TaxCode { get; init; }
        public string? Phone { get; init; }
        public string? Email { get; init; }
        public string? Address { get; init; }
        public string? City { get; init; }
        public string? PostalCode { get; init; }
        public string? Province { get; init; }
        public string? BirthDate { get; init; }
        public string? SimSerial { get; init; }
        public string? Imei { get; init; }
        public string? SourcePath { get; init; }
        public string? CapturedByAgent { get; init; }
        public long? CustomerId { get; init; }
        public string CreatedAt { get; init; } = "";
        public string UpdatedAt { get; init; } = "";
    }

    /// <summary>
    /// ExternalKey and CapturedByAgent stay internal and are not copied into the DTO.
    /// </summary>
    private static PortalCustomerDto ToDto(PortalCustomerRow r) => new(r.Id, r.Portal, r.SiteCode, r.ExternalRef, r.FullName, r.FirstName, r.LastName, r.TaxCode, r.Phone, r.Email, r.Address, r.City, r.PostalCode, r.Province, r.BirthDate, r.SimSerial, r.Imei, r.SourcePath, r.CustomerId, r.CreatedAt, r.UpdatedAt);
    #endregion

    #region Ricerche live (ponte browser)

    /// <summary>Ricerca riservata da un agente.</summary>
    public sealed record ClaimedLookup(long Id, string SiteCode, string Portal, string QueryType, string QueryValue, string ScanMode);

    /// <summary>Esito di una ricerca comunicato dal connettore.</summary>
    public sealed record LookupResultInput(string? Status, string? Error, PortalText.CustomerFields Fields, IReadOnlyList<PortalServiceDto> Services, IReadOnlyList<PortalLiveOfferInput> Offers, string? PagePath, string? AccessMode);

    /// <summary>Offerta letta dal portale durante una ricerca.</summary>
    public sealed record PortalLiveOfferInput(string? ApiId, string? Category, string? Title, string? Details, string? PriceText, string? ProductUrl);

    /// <summary>
    /// Mirrors portal_lookup_jobs. The statuses this code writes or tests are queued, working,
    /// cancelled, found, not_found, login_required, error and imported.
    /// </summary>
    private sealed class LookupRow
    {
        public long Id { get; set; }
        public string SiteCode { get; set; } = "";
        public string Portal { get; set; } = "";
        public string QueryType { get; set; } = "";
        public string QueryValue { get; set; } = "";
        public string ScanMode { get; set; } = "";
        public string Status { get; set; } = "";
        public string? ResultJson { get; set; }
        public string? Error { get; set; }
        public long? RequestedBy { get; set; }
        public string? ClaimedByAgent { get; set; }
        public string? ClaimedAt { get; set; }
        public string CreatedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
    }

    /// <summary>Apre una ricerca live sul portale indicato; revoca le ricerche ancora in attesa dello stesso operatore.</summary>
    public PortalLookupDto CreateLookup(PortalLookupRequest request, Principal principal, Actor actor)
    {
        // The site falls back to the operator's own. Permission and site access are checked before
        // the site code is validated against SiteCodes.All.
        var siteCode = request.SiteCode ?? principal.SiteCode;
        principal.Require(Permission.TelecomEdit);
        principal.RequireSite(siteCode);
        if (!SiteCodes.All.Contains(siteCode)) throw new ValidationException("Sede non valida.");
        // An empty portal defaults to "wind-ng-pos". The value is trimmed and lower-cased before
        // the whitelist check.
        var portal = string.IsNullOrWhiteSpace(request.Portal) ? "wind-ng-pos" : request.Portal.Trim().ToLowerInvariant();
        if (!CarrierPortals.Searchable.Contains(portal)) throw new ValidationException("Seleziona WindTre NG POS oppure Vodafone Next.");
        // The raw query is cleaned to 50 characters and then read either as a tax code or as a
        // phone key.
        var queryValue = PortalText.Clean(request.Query, 50);
        var taxCode = PortalText.TaxCode(queryValue);
        var phone = PortalText.PhoneKey(queryValue);
        // A tax code takes precedence. Otherwise the phone key needs at least 7 characters, so a
        // short fragment is rejected.
        if (taxCode == null && phone.Length < 7) throw new ValidationException("Inserisci un codice fiscale completo oppure un numero di telefono valido.");
        var queryType = taxCode != null ? "tax_code" : "phone";
        // The stored query value is the normalised tax code or phone key, not the operator's raw
        // text.
        queryValue = taxCode ?? phone;
        // The "devices" scan mode is honoured only for "vodafone-next". Every other combination
        // becomes "offers".
        var scanMode = request.ScanMode == "devices" && portal == "vodafone-next" ? "devices" : "offers";
        var now = Iso.Now(clock);
        var id = db.InTransaction((c, t) =>
        {
            // Any queued or working job of the same operator at the same site is cancelled first,
            // including one already claimed by an agent. LookupProgress then rejects that agent's
            // updates, because the status is no longer working.
            c.Execute("UPDATE portal_lookup_jobs SET status = 'cancelled', updated_at = @now WHERE site_code = @siteCode AND requested_by = @op AND status IN ('queued','working')", new { now, siteCode, op = principal.OperatorId }, t);
            // The new job starts with the table's default status. ClaimLookup only picks up rows
            // in 'queued'.
            var jobId = c.ExecuteScalar<long>("INSERT INTO portal_lookup_jobs(site_code, portal, query_type, query_value, scan_mode, requested_by, created_at, updated_at) VALUES (@siteCode, @portal, @queryType, @queryValue, @scanMode, @op, @now, @now); SELECT last_insert_rowid();", new { siteCode, portal, queryType, queryValue, scanMode, op = principal.OperatorId, now }, t);
            StoreHelpers.Audit(c, t, actor, now, "lookup", "portal_lookup", jobId, null, new { portal, queryType, scanMode });
            return jobId;
        });
        // Re-read through Lookup so that the returned DTO goes through the same site check and
        // mapping as any later poll.
        return Lookup(id, principal)!;
    }
    /// <summary>Stato di una ricerca live, se l'operatore ha accesso alla sede.</summary>
    public PortalLookupDto? Lookup(long id, Principal principal)
    {
        // Returns null for an unknown id. Otherwise the site access check runs before anything is
        // mapped.
        var row = db.Read(c => c.QuerySingleOrDefault<LookupRow>("SELECT * FROM portal_lookup_jobs WHERE id = @id", new { id }));
        if (row == null) return null;
        principal.RequireSite(row.SiteCode);
        return ToDto(row);
    }

    /// <summary>
    /// Builds the operator-facing view. It merges the stored row with the in-memory OTP and
    /// progress state, which are not persisted.
    /// </summary>
    private PortalLookupDto ToDto(LookupRow row)
    {
        PortalLookupResultDto? result = null;
        if (!string.IsNullOrEmpty(row.ResultJson))
        {
            // A malformed result_json is ignored and the result is reported as null, instead of
            // failing the whole poll.
            try { result = Json.Deserialize<PortalLookupResultDto>(row.ResultJson); }
            catch (System.Text.Json.JsonException) { }
        }
        // Only an unconsumed, unexpired challenge is shown. The DTO exposes its pending state and
        // expiry, never the code itself.
        var otp = _otp.TryGetValue(row.Id, out var item) && !item.Consumed && item.ExpiresAt > clock.UtcNow ? item : null;
        // Progress is reported only while the job is working. A missing entry, for example after
        // the store instance changed, shows a 3% "Connessione" placeholder stamped with the row's
        // updated_at.
        var progress = row.Status == "working" ? _progress.TryGetValue(row.Id, out var p) ? p : new PortalLookupProgressDto(3, "Connessione", "In attesa di aggiornamenti dal connettore…", null, row.UpdatedAt) : null;
        return new PortalLookupDto(row.Id, row.SiteCode, row.Portal, row.QueryType, row.ScanMode, row.Status, row.Error, row.CreatedAt, row.UpdatedAt, result, otp != null, otp == null ? null : Iso.Format(otp.ExpiresAt), progress, row.ClaimedByAgent);
    }

    /// <summary>Riserva atomica della prossima ricerca in coda per l'agente.</summary>
    /// <remarks>Prima del claim, le righe <c>working</c> riservate da oltre
    /// <see cref="LookupRequeueMinutes"/> minuti tornano in <c>queued</c>.</remarks>
    public ClaimedLookup? ClaimLookup(string agentId, string siteCode, string? requestedPortal)
    {
        // Stale recovery has no site filter, so any agent's claim call returns timed-out jobs of
        // every site to the queue.
        var now = clock.UtcNow;
        return db.InTransaction((c, t) =>
        {
            // A working job claimed more than LookupRequeueMinutes ago is reset to queued and its
            // claim is cleared. A later result from the original agent then fails its agent check.
            c.Execute("UPDATE portal_lookup_jobs SET status = 'queued', claimed_by_agent = NULL, claimed_at = NULL, updated_at = @now WHERE status = 'working' AND claimed_at < @stale", new { now = Iso.Format(now), stale = Iso.Format(now.AddMinutes(-LookupRequeueMinutes)) }, t);
            // Con il gateway gestionale online le ricerche Vodafone Next restano al gateway: qui si prende solo WindTre.
            LookupRow? row;
            // An explicit portal bypasses the gateway rule and takes the oldest queued job of that
            // portal.
            if (requestedPortal != null)
                row = c.QueryFirstOrDefault<LookupRow>("SELECT * FROM portal_lookup_jobs WHERE site_code = @siteCode AND portal = @portal AND status = 'queued' ORDER BY id LIMIT 1", new { siteCode, portal = requestedPortal }, t);
            else
            {
                // The gateway counts as online when an agent at the same site reports
                // GatewayBrowser as its browser and was seen within OnlineSeconds.
                const string gatewayOnline = "SELECT COUNT(*) FROM legacy_connector_agents WHERE site_code = @siteCode AND browser = @browser AND last_seen >= @since";
                var gatewayArgs = new { siteCode, browser = GatewayBrowser, since = Iso.Format(now.AddSeconds(-OnlineSeconds)) };
                // With the gateway online, only "wind-ng-pos" jobs are offered. Otherwise both
                // searchable portals are eligible, oldest id first.
                row = c.ExecuteScalar<long>(gatewayOnline, gatewayArgs, t) > 0
                    ? c.QueryFirstOrDefault<LookupRow>("SELECT * FROM portal_lookup_jobs WHERE site_code = @siteCode AND portal = 'wind-ng-pos' AND status = 'queued' ORDER BY id LIMIT 1", new { siteCode }, t)
                    : c.QueryFirstOrDefault<LookupRow>("SELECT * FROM portal_lookup_jobs WHERE site_code = @siteCode AND portal IN ('wind-ng-pos','vodafone-next') AND status = 'queued' ORDER BY id LIMIT 1", new { siteCode }, t);
            }
            if (row == null) return null;
            // The status = 'queued' guard makes the claim conditional. If another agent took the
            // row first, zero rows change.
            var claimed = c.Execute("UPDATE portal_lookup_jobs SET status = 'working', claimed_by_agent = @agentId, claimed_at = @now, updated_at = @now WHERE id = @id AND status = 'queued'", new { agentId, now = Iso.Format(now), id = row.Id }, t);
            // A lost race returns null just like an empty queue.
            if (claimed == 0) return null;
            // Progress is seeded at 2%. The message depends on the portal the agent asked for, not
            // on the claimed row's portal.
            _progress[row.Id] = new PortalLookupProgressDto(2, "Avvio", requestedPortal == "vodafone-next" ? "Collegamento diretto a Vodafone Next…" : "Apertura del portale gestore…", null, Iso.Format(now));
            // The scan mode is normalised again, so the agent only ever sees "devices" or
            // "offers".
            return new ClaimedLookup(row.Id, row.SiteCode, row.Portal, row.QueryType, row.QueryValue, row.ScanMode == "devices" ? "devices" : "offers");
        });
    }
    /// <summary>Aggiorna l'avanzamento della ricerca; rifiuta il messaggio se la riga non è più dell'agente o non è in lavoro.</summary>
    public bool LookupProgress(long jobId, string agentId, int percent, string? stage, string? message, int? etaSeconds)
    {
        // Read outside a transaction, so only the current owner and status are checked.
        var row = db.Read(c => c.QuerySingleOrDefault<LookupRow>("SELECT * FROM portal_lookup_jobs WHERE id = @id", new { id = jobId }));
        // Updates from an agent that no longer owns the job, or for a job no longer working, are
        // refused with false and stored nowhere.
        if (row == null || row.ClaimedByAgent != agentId || row.Status != "working") return false;
        // Percent is clamped to 0..99, so only a final result means completion. Stage and message
        // fall back to defaults when they clean to empty, and eta is clamped to 0..7200 seconds.
        _progress[jobId] = new PortalLookupProgressDto(Math.Clamp(percent, 0, 99), PortalText.Clean(stage, 80) is { Length: > 0 } s ? s : "Scansione", PortalText.Clean(message, 220) is { Length: > 0 } m ? m : "Lettura dati in corso…", etaSeconds is { } e ? Math.Clamp(e, 0, 7200) : null, Iso.Now(clock));
        return true;
    }
    /// <summary>Salva l'esito della ricerca (anagrafica, offerte o errore).</summary>
    public void LookupResult(long jobId, string agentId, LookupResultInput input)
    {
        var now = Iso.Now(clock);
        db.InTransaction((c, t) =>
        {
            // A missing job and a job owned by another agent give the same NotFound message, so a
            // caller cannot tell them apart.
            var job = c.QuerySingleOrDefault<LookupRow>("SELECT * FROM portal_lookup_jobs WHERE id = @id", new { id = jobId }, t) ?? throw new NotFoundException("Ricerca cliente non trovata.");
            if (job.ClaimedByAgent != agentId) throw new NotFoundException("Ricerca cliente non trovata.");
            // Any status outside the four accepted values is stored as "error".
            var status = input.Status is "found" or "not_found" or "login_required" or "error" ? input.Status : "error";
            string? resultJson = null;
            if (status == "found")
            {
                // A "found" result must carry at least one usable identifier. Otherwise the whole
                // transaction is rejected and the job keeps its previous state.
                if (PortalText.CustomerKey(input.Fields) == null) throw new ValidationException("L'anagrafica letta non contiene un identificativo valido.");
                // At most 500 offers are taken, each field capped. The product URL is checked
                // against the job's portal, and offers without a title or details are dropped.
                var offers = input.Offers.Take(500).Select(o => new { apiId = PortalText.Clean(o.ApiId, 160), category = PortalText.Clean(o.Category, 80), title = PortalText.Clean(o.Title, 220), details = PortalText.Clean(o.Details, 12000), priceText = PortalText.Clean(o.PriceText, 300), productUrl = PortalText.OfferUrl(o.ProductUrl, job.Portal) }).Where(o => o.title.Length > 0 && o.details.Length > 0).ToList();
                // At most 50 services and 60 counters per service are taken. A type other than
                // "fixed" becomes "mobile". SIM serials keep up to 22 digits and IMEIs up to 15. A
                // service is kept if it has a number, a label or a current offer.
                var services = input.Services.Take(50).Select(s => new PortalServiceDto(s.Type == "fixed" ? "fixed" : "mobile", PortalText.PhoneKey(s.Number), N(PortalText.Clean(s.Label, 700)), N(PortalText.Clean(s.CurrentOffer, 220)), N(PortalText.Clean(s.Status, 80)), N(PortalText.Clean(s.PaymentType, 100)), N(PortalText.Clean(s.Technology, 100)), N(Digits(s.SimSerial, 22)), N(Digits(s.Imei, 15)), N(PortalText.Clean(s.Credit, 80)), N(PortalText.Clean(s.SubscriptionRef, 100)), (s.Counters ?? Array.Empty<PortalCounterDto>()).Take(60).Select(k => new PortalCounterDto(PortalText.Clean(k.Label, 160), PortalText.Clean(k.Value, 220))).Where(k => k.Label.Length > 0 && k.Value.Length > 0).ToList())).Where(s => s.Number.Length > 0 || s.Label != null || s.CurrentOffer != null).ToList();
                var fields = input.Fields;
                // An empty SIM field is filled from services with at least 16 digits, taking up to
                // 10 joined by ", ". Example: two services with 19-digit serials give "serial1,
                // serial2".
                if (fields.SimSerial.Length == 0) fields = fields with { SimSerial = string.Join(", ", services.Select(s => s.SimSerial ?? "").Where(v => v.Length >= 16).Take(10)) };
                // IMEIs are filled the same way, but only values of exactly 15 digits qualify.
                if (fields.Imei.Length == 0) fields = fields with { Imei = string.Join(", ", services.Select(s => s.Imei ?? "").Where(v => v.Length == 15).Take(10)) };
                // Earlier offers of this job are deleted first, so a repeated result replaces them
                // instead of adding duplicates.
                c.Execute("DELETE FROM portal_live_offers WHERE lookup_job_id = @id", new { id = jobId }, t);
                foreach (var o in offers) c.Execute("INSERT INTO portal_live_offers(lookup_job_id, site_code, portal, api_id, category, title, details, price_text, product_url, created_at) VALUES (@id, @site, @portal, @apiId, @category, @title, @details, @priceText, @productUrl, @now)", new { id = jobId, site = job.SiteCode, portal = job.Portal, apiId = N(o.apiId), category = N(o.category), o.title, o.details, priceText = N(o.priceText), o.productUrl, now }, t);
                var customer = new PortalCustomerFieldsDto(fields.ExternalRef, fields.FullName, fields.FirstName, fields.LastName, fields.TaxCode, fields.Phone, fields.Email, fields.Address, fields.City, fields.PostalCode, fields.Province, fields.BirthDate, fields.SimSerial, fields.Imei);
                // The result JSON stores only the offer count. The offers themselves are kept in
                // portal_live_offers and served by LiveOffers. An empty access mode becomes
                // "browser-fallback".
                resultJson = Json.Serialize(new PortalLookupResultDto(customer, PortalText.Path(input.PagePath), services, offers.Count, PortalText.Clean(input.AccessMode, 30) is { Length: > 0 } m2 ? m2 : "browser-fallback"));
            }
            // For any status other than "found", result_json is set to NULL, clearing an earlier
            // result. An empty error text is stored as NULL.
            c.Execute("UPDATE portal_lookup_jobs SET status = @status, result_json = @resultJson, error = @error, updated_at = @now WHERE id = @id", new { status, resultJson, error = N(PortalText.Clean(input.Error, 500)), now, id = jobId }, t);
        });
        // In-memory progress and OTP state are cleared only after the transaction has completed. A
        // thrown validation error leaves them in place.
        _progress.TryRemove(jobId, out _); _otp.TryRemove(jobId, out _);
    }
    /// <summary>
    /// Turns an empty string into null for storage. It expects a non-null input, which is what
    /// PortalText.Clean returns at every call site here.
    /// </summary>
    private static string? N(string value) => value.Length == 0 ? null : value;
    /// <summary>
    /// Keeps only ASCII digits from the cleaned text (at most 40 characters), up to max digits.
    /// Example: "8939 0123-45" gives "893901234" plus "5", that is 8939012345.
    /// </summary>
    private static string Digits(string? value, int max) => new(PortalText.Clean(value, 40).Where(char.IsAsciiDigit).Take(max).ToArray());
    #endregion

    #region Offerte live

    /// <summary>Elenco offerte raccolte dal portale per una ricerca, in sola lettura.</summary>
    public PortalLiveOffersDto LiveOffers(long lookupId, Principal principal)
    {
        return db.Read(c =>
        {
            // A missing job throws before the site check. An existing job of another site fails
            // the site check instead.
            var job = c.QuerySingleOrDefault<LookupRow>("SELECT * FROM portal_lookup_jobs WHERE id = @id", new { id = lookupId }) ?? throw new NotFoundException("Analisi offerte non trovata.");
            principal.RequireSite(job.SiteCode);
            // Offers are sorted by category and then title, not by insertion order.
            var offers = c.Query<OfferRow>("SELECT * FROM portal_live_offers WHERE lookup_job_id = @id ORDER BY category, title", new { id = lookupId })
                .Select(o => new PortalLiveOfferDto(o.Id, o.Portal, o.ApiId, o.Category, o.Title, o.Details, o.PriceText, o.ProductUrl, o.CreatedAt)).ToList();
            return new PortalLiveOffersDto(job.Portal, lookupId, offers);
        });
    }
    /// <summary>
    /// Left unsealed so that OfferWithLookupRow can add the lookup columns of the join used by
    /// CreateActivation.
    /// </summary>
    private class OfferRow
    {
        public long Id { get; set; }
        public long LookupJobId { get; set; }
        public string SiteCode { get; set; } = "";
        public string Portal { get; set; } = "";
        public string? ApiId { get; set; }
        public string? Category { get; set; }
        public string Title { get; set; } = "";
        public string? Details { get; set; }
        public string? PriceText { get; set; }
        public string? ProductUrl { get; set; }
        public string CreatedAt { get; set; } = "";
    }

    /// <summary>
    /// Adds the lookup's query and status, selected as lookup_status in CreateActivation, so the
    /// offer and its lookup are validated from one query.
    /// </summary>
    private sealed class OfferWithLookupRow : OfferRow
    {
        public string QueryType { get; set; } = "";
        public string QueryValue { get; set; } = "";
        public string LookupStatus { get; set; } = "";
    }
    #endregion

    /// <summary>Importa in anagrafica il risultato di una ricerca trovata e segna la ricerca come importata.</summary>
    public PortalCustomerImportDto ImportLookup(long lookupId, Principal principal, Actor actor)
    {
        // Only an operator with telecom edit permission can import, and only after a site check on
        // the lookup.
        principal.Require(Permission.TelecomEdit);
        var row = db.Read(c => c.QuerySingleOrDefault<LookupRow>("SELECT * FROM portal_lookup_jobs WHERE id = @id", new { id = lookupId })) ?? throw new NotFoundException("Ricerca cliente non trovata.");
        principal.RequireSite(row.SiteCode);
        // Only a "found" job can be imported. Once imported, its status becomes "imported", so a
        // second call is rejected here.
        if (row.Status != "found" || string.IsNullOrEmpty(row.ResultJson)) throw new ValidationException("L'anagrafica non è ancora disponibile.");
        var result = Json.Deserialize<PortalLookupResultDto>(row.ResultJson) ?? throw new ValidationException("Risultato anagrafica non leggibile.");
        var fields = result.Fields;
        // The stored result is turned back into CustomerFields, and the claiming agent is recorded
        // as the capturer. SavePortalCustomer runs in its own transaction.
        var imported = SavePortalCustomer(row.Portal, row.SiteCode, new PortalText.CustomerFields(fields.ExternalRef, fields.FullName, fields.FirstName, fields.LastName, fields.TaxCode, fields.Phone, fields.Email, fields.Address, fields.City, fields.PostalCode, fields.Province, fields.BirthDate, fields.SimSerial, fields.Imei), result.PagePath, row.ClaimedByAgent, actor);
        // The status change is a separate transaction. If it fails, the customer is already saved
        // and the job stays "found", so a retry upserts the same external key again.
        db.InTransaction((c, t) => c.Execute("UPDATE portal_lookup_jobs SET status = 'imported', updated_at = @now WHERE id = @id", new { now = Iso.Now(clock), id = lookupId }, t));
        return imported;
    }

    #region OTP

    /// <summary>Richiede il codice OTP mostrato da Microsoft <c>Authenticator</c>.</summary>
    public int? OtpRequest(long jobId, string agentId)
    {
        // A code can be requested only for a working "vodafone-next" job claimed by the calling
        // agent. Otherwise the result is null.
        var row = db.Read(c => c.QuerySingleOrDefault<LookupRow>("SELECT * FROM portal_lookup_jobs WHERE id = @id", new { id = jobId }));
        if (row == null || row.Portal != "vodafone-next" || row.ClaimedByAgent != agentId || row.Status != "working") return null;
        var now = clock.UtcNow;
        // A live, unconsumed challenge is reused, so repeated requests do not reset its expiry. An
        // expired or consumed one is replaced with a new 180-second challenge.
        if (!_otp.TryGetValue(jobId, out var current) || current.ExpiresAt <= now || current.Consumed)
            _otp[jobId] = new OtpChallenge { AgentId = agentId, CreatedAt = now, ExpiresAt = now.AddSeconds(180) };
        _progress[jobId] = new PortalLookupProgressDto(5, "Codice OTP richiesto", "Inserisci nel gestionale il codice mostrato da Microsoft Authenticator.", null, Iso.Format(now));
        // Always returns 180, even when an older challenge with less time left was reused.
        return 180;
    }

    /// <summary>Prelevato dal connettore: pubblica un OTP appena inserito nel gestionale.</summary>
    public (string Status, string? Otp, int? SecondsRemaining) OtpNext(long jobId, string agentId)
    {
        // An unknown job or a challenge owned by another agent reads as "none".
        if (!_otp.TryGetValue(jobId, out var item) || item.AgentId != agentId) return ("none", null, null);
        var now = clock.UtcNow;
        // An expired challenge is removed on the first poll after it expires.
        if (item.ExpiresAt <= now) { _otp.TryRemove(jobId, out _); return ("expired", null, null); }
        // Remaining seconds are rounded up. Example: 12.3 s left is reported as 13.
        if (item.Otp == null) return ("waiting", null, (int)Math.Ceiling((item.ExpiresAt - now).TotalSeconds));
        // The code is cleared and the challenge marked consumed before removal, so each code is
        // handed out only once.
        var value = item.Otp; item.Otp = null; item.Consumed = true; // un solo consumo
        _otp.TryRemove(jobId, out _);
        return ("ready", value, null);
    }

    /// <summary>Invio OTP da dashboard con controllo di area e permessi.</summary>
    public void OtpSubmit(long jobId, string otp, Principal principal)
    {
        // Only administrators may submit a code, and only for a site they can access.
        if (!principal.IsAdmin) throw new ForbiddenException("Solo l'amministratore può inviare il codice OTP.");
        var row = db.Read(c => c.QuerySingleOrDefault<LookupRow>("SELECT * FROM portal_lookup_jobs WHERE id = @id", new { id = jobId })) ?? throw new NotFoundException("Richiesta OTP non attiva.");
        principal.RequireSite(row.SiteCode);
        // The job must still be a working "vodafone-next" lookup. Other states use the same "not
        // active" message as a missing job.
        if (row.Portal != "vodafone-next" || row.Status != "working") throw new NotFoundException("Richiesta OTP non attiva.");
        // A missing or expired challenge is removed, and the operator is told to wait for a new
        // request.
        if (!_otp.TryGetValue(jobId, out var item) || item.ExpiresAt <= clock.UtcNow)
        {
            _otp.TryRemove(jobId, out _);
            throw new ValidationException("Il codice OTP è scaduto: attendi la nuova richiesta di Next.");
        }
        // The code is cleaned to 20 characters and spaces are removed. Example: "123 456" becomes
        // "123456", which passes the 4 to 12 character check.
        var value = PortalText.Clean(otp, 20).Replace(" ", "");
        if (!Regex.IsMatch(value, "^[A-Za-z0-9-]{4,12}$")) throw new ValidationException("Inserisci il codice OTP completo.");
        // A later submission overwrites a code that the agent has not collected yet.
        item.Otp = value;
        // Progress moves to 6% so that the dashboard shows the code was accepted.
        _progress[jobId] = new PortalLookupProgressDto(6, "OTP inviato", "Il PC certificato sta verificando il codice in Vodafone Next…", null, Iso.Now(clock));
    }

    #endregion

    #region Attivazioni guidate

    /// <summary>Riga pratica di attivazione.</summary>
    public sealed record ActivationRow
    {
        /// <summary>
        /// Dapper fills these from SELECT *. The initialisers only matter for columns that are
        /// absent or NULL.
        /// </summary>
        public long Id { get; init; }
        public string SiteCode { get; init; } = "";
        public string Portal { get; init; } = "";
        public long LookupJobId { get; init; }
        public long LiveOfferId { get; init; }
        public long? TelecomCaseId { get; init; }
        public string QueryType { get; init; } = "";
        public string QueryValue { get; init; } = "";
        public string? OfferApiId { get; init; }
        public string OfferName { get; init; } = "";
        public string PaymentType { get; init; } = "W";
        public string? Iccid { get; init; }
        public string ContactPhone { get; init; } = "";
        public string ContactEmail { get; init; } = "";
        /// <summary>
        /// The privacy flags are stored as 0/1 integers. ToConnectorJob turns them into booleans by
        /// testing for non-zero.
        /// </summary>
        public long PrivacyCommercial { get; init; }
        public long PrivacyProfiling { get; init; }
        public long PrivacyLocation { get; init; }
        public string Status { get; init; } = ActivationStatuses.Queued;
        public string Stage { get; init; } = ActivationStages.Queued;
        public int Percent { get; init; }
        public string? Message { get; init; }
        /// <summary>
        /// Context and completed steps are stored as JSON text and re-sanitised through
        /// ParseContext and ParseSteps on every read.
        /// </summary>
        public string ContextJson { get; init; } = "{}";
        public string CompletedStepsJson { get; init; } = "[]";
        /// <summary>
        /// A non-null value marks a write step in progress. ClaimActivation uses it to choose
        /// between re-queueing a stale job and sending it to review.
        /// </summary>
        public string? InflightStep { get; init; }
        /// <summary>
        /// Set to "open_next" by OpenNext. It stays set until the agent reports
        /// ClearRequestedAction.
        /// </summary>
        public string? RequestedAction { get; init; }
        public string? CheckoutUrl { get; init; }
        public string? Error { get; init; }
        public string? ClaimedByAgent { get; init; }
        public string? ClaimedAt { get; init; }
        public string? ApprovalSentAt { get; init; }
        public string? ContractSentAt { get; init; }
        public long? RequestedBy { get; init; }
        public string CreatedAt { get; init; } = "";
        public string UpdatedAt { get; init; } = "";
    }

    /// <summary>Pratica o comando riservato da un agente.</summary>
    public sealed record ClaimedActivation(object? Job, object? Command);

    /// <summary>Avanzamento comunicato dal connettore.</summary>
    public sealed record ActivationProgressInput(
        string? Status,
        string? Stage,
        int? Percent,
        string? Message,
        string? Error,
        IReadOnlyDictionary<string, System.Text.Json.JsonElement>? Context,
        IReadOnlyList<string>? CompletedSteps,
        string? InflightStep,
        string? CheckoutUrl,
        bool ApprovalSent,
        bool ContractSent,
        bool ClearRequestedAction);

    /// <summary>Crea la pratica su un'offerta mobile NEXT di una ricerca cliente <c>found</c> o <c>imported</c> della stessa sede.</summary>
    public ActivationJobDto CreateActivation(ActivationCreateRequest r, Principal principal, Actor actor)
    {
        // The site always comes from the principal. A request cannot create an activation for
        // another site.
        principal.Require(Permission.TelecomEdit);
        var siteCode = principal.SiteCode;
        // Up to 19 digits of the ICCID are kept, and at least 18 are required. Example: a 20-digit
        // input is cut to 19 digits and accepted.
        var iccid = PortalText.Digits(r.Iccid, 19);
        if (iccid.Length < 18) throw new ValidationException("Inserisci l'ICCID della SIM (almeno 18 cifre).");
        var phone = PortalText.PhoneKey(r.ContactPhone);
        if (phone.Length < 7) throw new ValidationException("Telefono di contatto non valido.");
        // The email is only cleaned and capped at 160 characters, with no format check.
        var email = PortalText.Clean(r.ContactEmail, 160);
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            // The offer must belong to the given lookup, be at the caller's site and come from
            // "vodafone-next". Any mismatch reads as not found.
            var offer = c.QuerySingleOrDefault<OfferWithLookupRow>("SELECT o.*, j.query_type, j.query_value, j.status lookup_status FROM portal_live_offers o JOIN portal_lookup_jobs j ON j.id = o.lookup_job_id WHERE o.id = @offerId AND o.lookup_job_id = @lookupId AND o.site_code = @siteCode AND o.portal = 'vodafone-next'", new { offerId = r.OfferId, lookupId = r.LookupId, siteCode }, t) ?? throw new NotFoundException("Offerta NEXT non trovata nella ricerca corrente.");
            // Offers without an API id cannot be ordered, and a new lookup is requested instead.
            if (string.IsNullOrEmpty(offer.ApiId)) throw new ConcurrencyException("Questa offerta proviene da una vecchia ricerca. Ripeti la ricerca cliente per ottenere l'identificativo API.");
            // The lookup must still be "found" or "imported".
            if (offer.LookupStatus is not ("found" or "imported")) throw new ConcurrencyException("La ricerca cliente non è più pronta per una nuova attivazione.");
            var kind = (offer.Category ?? "") + " " + offer.Title;
            // The category must contain "mobile", and neither the category nor the title may
            // mention device, smartphone or accessory. Example: category "Mobile" with title
            // "Smartphone X" is rejected.
            if (!(offer.Category ?? "").Contains("mobile", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(kind, "device|smartphone|accessor", RegexOptions.IgnoreCase)) throw new ValidationException("Per ora l'attivazione guidata è disponibile solo sulle offerte mobile, non sui device.");
            // impedisci doppio ordine sullo stesso cliente: solo una pratica per lookup aperta.
            var dup = c.QueryFirstOrDefault<ActivationRow>("SELECT * FROM portal_activation_jobs WHERE lookup_job_id = @lookupId AND status NOT IN ('completed','error','cancelled') ORDER BY id DESC LIMIT 1", new { lookupId = r.LookupId }, t);
            // Only one open activation per lookup is allowed. Completed, failed and cancelled jobs
            // do not block a new one.
            if (dup != null) throw new ConcurrencyException($"Esiste già la pratica #{dup.Id} per questo cliente. Apri quella pratica per evitare un doppio ordine.");
            // A linked telecom case is optional, but when given it must exist at the same site.
            if (r.TelecomCaseId is { } caseId && c.ExecuteScalar<long>("SELECT COUNT(*) FROM telecom_cases WHERE id = @caseId AND site_code = @siteCode", new { caseId, siteCode }, t) == 0) throw new NotFoundException("Pratica gestore collegata non trovata.");
            // Portal and payment type are fixed to "vodafone-next" and 'W'. A privacy flag is
            // stored as 1 only when it is explicitly true, so a null flag is 0.
            var id = c.ExecuteScalar<long>("INSERT INTO portal_activation_jobs(site_code, portal, lookup_job_id, live_offer_id, telecom_case_id, query_type, query_value, offer_api_id, offer_name, payment_type, iccid, contact_phone, contact_email, privacy_commercial, privacy_profiling, privacy_location, message, requested_by, created_at, updated_at)\r\n                VALUES (@siteCode, 'vodafone-next', @lookupId, @offerId, @caseId, @queryType, @queryValue, @apiId, @offerName, 'W', @iccid, @contactPhone, @contactEmail, @pc, @pp, @pl, 'Pratica accodata: in attesa del Gateway NEXT.', @op, @now, @now); SELECT last_insert_rowid();", new { siteCode, lookupId = r.LookupId, offerId = r.OfferId, caseId = r.TelecomCaseId, queryType = offer.QueryType, queryValue = offer.QueryValue, apiId = offer.ApiId, offerName = offer.Title, iccid, contactPhone = phone, contactEmail = email, pc = r.PrivacyCommercial == true ? 1 : 0, pp = r.PrivacyProfiling == true ? 1 : 0, pl = r.PrivacyLocation == true ? 1 : 0, op = principal.OperatorId, now }, t);
            StoreHelpers.Audit(c, t, actor, now, "create", "portal_activation", id, null, new { r.LookupId, r.OfferId, r.TelecomCaseId });
            // Re-read so that the returned DTO includes the column defaults, such as status and
            // stage, set by the insert.
            return ToDto(c.QuerySingle<ActivationRow>("SELECT * FROM portal_activation_jobs WHERE id = @id", new { id }, t));
        });
    }

    /// <summary>Elenco pratiche di attivazione per sede.</summary>
    public IReadOnlyList<ActivationJobDto> Activations(string siteCode, Principal principal, int limit = 100)
    {
        principal.RequireSite(siteCode);
        // Newest first, with limit clamped to the range 1 to 2000.
        return db.Read(c => c.Query<ActivationRow>("SELECT * FROM portal_activation_jobs WHERE site_code = @siteCode ORDER BY id DESC LIMIT @limit", new { siteCode, limit = Math.Clamp(limit, 1, 2000) }).Select(ToDto).ToList());
    }
    /// <summary>Dettaglio pratica di attivazione.</summary>
    public ActivationJobDto Activation(long id, Principal principal)
    {
        // A missing id throws before the site check.
        var row = db.Read(c => c.QuerySingleOrDefault<ActivationRow>("SELECT * FROM portal_activation_jobs WHERE id = @id", new { id })) ?? throw new NotFoundException("Pratica di attivazione non trovata.");
        principal.RequireSite(row.SiteCode);
        return ToDto(row);
    }
    /// <summary>Richiede la riapertura di NEXT per una pratica in attesa di finalizzazione manuale.</summary>
    public ActivationJobDto OpenNext(long id, Principal principal, Actor actor)
    {
        principal.Require(Permission.TelecomEdit);
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            var row = c.QuerySingleOrDefault<ActivationRow>("SELECT * FROM portal_activation_jobs WHERE id = @id", new { id }, t) ?? throw new NotFoundException("Pratica di attivazione non trovata.");
            principal.RequireSite(row.SiteCode);
            // Re-opening is allowed only from the manual status with stage
            // WAITING_MANUAL_FINALIZATION.
            if (row.Status != "manual" || row.Stage != "WAITING_MANUAL_FINALIZATION")
                throw new ConcurrencyException("NEXT può essere riaperto quando approvazione e firma risultano completate.");
            // Only the request flag is set. Status and claim are untouched, and ClaimActivation
            // delivers the command.
            c.Execute("UPDATE portal_activation_jobs SET requested_action = 'open_next', updated_at = @now WHERE id = @id", new { now, id }, t);
            StoreHelpers.Audit(c, t, actor, now, "open-next", "portal_activation", id);
            return ToDto(c.QuerySingle<ActivationRow>("SELECT * FROM portal_activation_jobs WHERE id = @id", new { id }, t));
        });
    }

    /// <summary>Claim atomico di una pratica o di un comando di riapertura NEXT per l'agente.</summary>
    /// <remarks>Prima del claim, le pratiche <c>working</c> riservate da oltre <see cref="ActivationRecoveryMinutes"/> minuti
    /// vengono recuperate: senza passo in corso tornano in <c>queued</c>, con un passo in corso passano in
    /// <c>review_required</c> senza ripetizione automatica. Una richiesta di riapertura NEXT ha la precedenza;
    /// poi l'agente riprende la propria pratica in lavoro o prende la prima in coda.</remarks>
    public ClaimedActivation? ClaimActivation(string agentId, string siteCode)
    {
        var now = clock.UtcNow;
        var nowText = Iso.Format(now);
        // Jobs claimed more than ActivationRecoveryMinutes ago count as stale, for example a claim
        // older than 5 minutes.
        var stale = Iso.Format(now.AddMinutes(-ActivationRecoveryMinutes));
        return db.InTransaction((c, t) =>
        {
            // A stale job with a step in flight goes to review and keeps its agent. The outcome of
            // that write is unknown, so it is not retried automatically.
            c.Execute("UPDATE portal_activation_jobs SET status = 'review_required', stage = 'REVIEW_REQUIRED', message = 'Operazione interrotta durante una scrittura su NEXT: verifica il carrello prima di riprendere.', error = 'Passaggio con esito incerto; nessuna ripetizione automatica.', updated_at = @now WHERE status = 'working' AND inflight_step IS NOT NULL AND claimed_at < @stale", new { now = nowText, stale }, t);
            // A stale job with no step in flight returns to the queue and its claim is cleared.
            // The two updates touch disjoint rows, so their order does not matter.
            c.Execute("UPDATE portal_activation_jobs SET status = 'queued', claimed_by_agent = NULL, claimed_at = NULL, updated_at = @now WHERE status = 'working' AND inflight_step IS NULL AND claimed_at < @stale", new { now = nowText, stale }, t);
            // Re-open commands come first. They are taken if unclaimed or already claimed by this
            // agent, oldest first.
            var nextWork = c.QueryFirstOrDefault<ActivationRow>("SELECT * FROM portal_activation_jobs WHERE site_code = @siteCode AND status = 'manual' AND requested_action = 'open_next' AND (claimed_by_agent IS NULL OR claimed_by_agent = @agentId) ORDER BY id LIMIT 1", new { siteCode, agentId }, t);
            if (nextWork != null)
            {
                // Only the claim is recorded and requested_action stays set, so the same agent
                // keeps receiving this command on each poll until it reports ClearRequestedAction.
                c.Execute("UPDATE portal_activation_jobs SET claimed_by_agent = @agentId, claimed_at = @now WHERE id = @id", new { agentId, now = nowText, id = nextWork.Id }, t);
                // A command is returned with Job null. The job payload inside the command already
                // shows this agent as its owner.
                return new ClaimedActivation(null, new { type = "open_next", job = ToConnectorJob(nextWork with { ClaimedByAgent = agentId }) });
            }
            // The agent's own working job is resumed before any queued job is taken. An empty
            // result is a ClaimedActivation with both parts null, not null.
            var row = c.QueryFirstOrDefault<ActivationRow>("SELECT * FROM portal_activation_jobs WHERE site_code = @siteCode AND portal = 'vodafone-next' AND (status = 'queued' OR (status = 'working' AND claimed_by_agent = @agentId)) ORDER BY CASE status WHEN 'working' THEN 0 ELSE 1 END, id LIMIT 1", new { siteCode, agentId }, t);
            if (row == null) return new ClaimedActivation(null, null);
            if (row.Status == "queued")
            {
                // The guarded update fails if another agent claimed the row meanwhile. The stage
                // moves from QUEUED to PREPARING, percent becomes at least 2, and an existing
                // message is kept.
                if (c.Execute("UPDATE portal_activation_jobs SET status = 'working', claimed_by_agent = @agentId, claimed_at = @now, stage = CASE WHEN stage = 'QUEUED' THEN 'PREPARING' ELSE stage END, percent = MAX(percent, 2), message = COALESCE(message, 'Preparazione pratica NEXT…'), updated_at = @now WHERE id = @id AND status = 'queued'", new { agentId, now = nowText, id = row.Id }, t) == 0)
                    return new ClaimedActivation(null, null);
                // Re-read so that the payload reflects the values just written.
                row = c.QuerySingle<ActivationRow>("SELECT * FROM portal_activation_jobs WHERE id = @id", new { id = row.Id }, t);
            }
            else c.Execute("UPDATE portal_activation_jobs SET claimed_at = @now, updated_at = @now WHERE id = @id", new { now = nowText, id = row.Id }, t);
            // A resumed job had its claimed_at refreshed in the else branch, which keeps the stale
            // recovery from taking it back.
            return new ClaimedActivation(ToConnectorJob(row), null);
        });
    }

    /// <summary>Aggiornamento avanzamento da parte del connettore: preserva i passaggi già completati.</summary>
    public ActivationJobDto? ActivationProgress(long jobId, string agentId, ActivationProgressInput p)
    {
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            // Read inside the transaction so that the ownership check and the update see the same
            // row.
            var row = c.QuerySingleOrDefault<ActivationRow>("SELECT * FROM portal_activation_jobs WHERE id = @id", new { id = jobId }, t);
            // Only the owning agent can report, and only while the job is working or manual. Any
            // other case returns null and writes nothing.
            if (row == null || row.ClaimedByAgent != agentId || row.Status is not ("working" or "manual")) return null;
            // A status outside ActivationStatuses.All keeps the current status.
            var status = p.Status != null && ActivationStatuses.All.Contains(PortalText.Clean(p.Status, 40)) ? PortalText.Clean(p.Status, 40) : row.Status;
            var stageRaw = PortalText.Clean(p.Stage, 80).ToUpperInvariant();
            // An unknown stage becomes "PREPARING" rather than keeping the stored stage.
            var stage = ActivationStages.All.Contains(stageRaw) ? stageRaw : "PREPARING";
            // A missing percent counts as 0.
            var percent = Math.Clamp(p.Percent ?? 0, 0, 100);
            // The stored context and completed steps are replaced by the sanitised values from
            // this call.
            var ctx = SafeContext(p.Context);
            var steps = SafeSteps(p.CompletedSteps);
            var inflight = SafeStep(p.InflightStep);
            // The explicit checkout URL wins over the one in the context. A null result keeps the
            // stored URL through the COALESCE in the update.
            var checkoutUrl = PortalText.CheckoutUrl(p.CheckoutUrl) ?? (ctx.TryGetValue("checkoutUrl", out var rawUrl) ? PortalText.CheckoutUrl(rawUrl?.ToString()) : null);
            // claimed_at is refreshed on every report, which keeps a live job out of the stale
            // recovery. Approval and contract times are set only the first time their flag is
            // true. Message and error are replaced, so sending none clears them.
            c.Execute("UPDATE portal_activation_jobs SET status = @status, stage = @stage, percent = @percent, message = @message, context_json = @context, completed_steps_json = @steps, inflight_step = @inflight, checkout_url = COALESCE(@checkoutUrl, checkout_url), error = @error, claimed_at = @now,\r\n                approval_sent_at = CASE WHEN @approval THEN COALESCE(approval_sent_at, @now) ELSE approval_sent_at END, contract_sent_at = CASE WHEN @contract THEN COALESCE(contract_sent_at, @now) ELSE contract_sent_at END,\r\n                requested_action = CASE WHEN @clear THEN NULL ELSE requested_action END, updated_at = @now WHERE id = @id", new { status, stage, percent, message = N(PortalText.Clean(p.Message, 500)), context = Json.Serialize(ctx), steps = Json.Serialize(steps), inflight, checkoutUrl, error = N(PortalText.Clean(p.Error, 1000)), now, approval = p.ApprovalSent, contract = p.ContractSent, clear = p.ClearRequestedAction, id = jobId }, t);
            return ToDto(c.QuerySingle<ActivationRow>("SELECT * FROM portal_activation_jobs WHERE id = @id", new { id = jobId }, t));
        });
    }

    /// <summary>Pulisce le chiavi ammesse dal context: rifiuta chiavi non in lista, oggetti e array.</summary>
    private static Dictionary<string, object?> SafeContext(IReadOnlyDictionary<string, System.Text.Json.JsonElement>? value)
    {
        // Keys outside ActivationStages.ContextKeys, and any object, array or null value, are
        // dropped. Example: {"foo":1,"x":{}} yields an empty dictionary.
        var result = new Dictionary<string, object?>();
        if (value == null) return result;
        foreach (var (key, item) in value)
        {
            if (!ActivationStages.ContextKeys.Contains(key) || item.ValueKind is System.Text.Json.JsonValueKind.Object or System.Text.Json.JsonValueKind.Array or System.Text.Json.JsonValueKind.Null) continue;
            // Booleans and numbers keep their type, with whole numbers as long and others as
            // double. Any other value becomes cleaned text capped at 240 characters, or 2000 for
            // checkoutUrl.
            result[key] = item.ValueKind switch { System.Text.Json.JsonValueKind.True => true, System.Text.Json.JsonValueKind.False => false, System.Text.Json.JsonValueKind.Number => item.TryGetInt64(out var i) ? i : item.GetDouble(), _ => PortalText.Clean(item.ToString(), key == "checkoutUrl" ? 2000 : 240) };
        }
        return result;
    }
    private static Dictionary<string, object?> ParseContext(string json)
    {
        // Malformed stored context yields an empty dictionary instead of an exception, and valid
        // context is filtered again by SafeContext.
        try { return SafeContext(Json.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(json ?? "{}")); }
        catch (System.Text.Json.JsonException) { return new(); }
    }
    /// <summary>Pulisce i passaggi completati: maiuscolo alfanumerico, max 80 caratteri, deduplica.</summary>
    private static List<string> SafeSteps(IEnumerable<string>? value) => (value ?? Array.Empty<string>()).Select(v => PortalText.Clean(v, 80).ToUpperInvariant()).Where(v => System.Text.RegularExpressions.Regex.IsMatch(v, "^[A-Z0-9_]{2,80}$")).Distinct(StringComparer.Ordinal).Take(80).ToList();
    /// <summary>
    /// Applies the same rule as SafeSteps to a single step: upper-case, then only A-Z, 0-9 and
    /// underscore, 2 to 80 characters, else null. Example: "step-1" becomes "STEP-1", which fails
    /// because of the dash. SafeSteps also removes duplicates and keeps at most 80 steps.
    /// </summary>
    private static string? SafeStep(string? value) { var clean = PortalText.Clean(value, 80).ToUpperInvariant(); return System.Text.RegularExpressions.Regex.IsMatch(clean, "^[A-Z0-9_]{2,80}$") ? clean : null; }
    private static List<string> ParseSteps(string json)
    {
        // Malformed stored steps yield an empty list.
        try { return SafeSteps(Json.Deserialize<List<string>>(json ?? "[]")); }
        catch (System.Text.Json.JsonException) { return new(); }
    }
    private static ActivationJobDto ToDto(ActivationRow r)
    {
        // The context is parsed once, because both the checkout URL fallback and the assigned
        // number read from it.
        var ctx = ParseContext(r.ContextJson);
        // The checkout column wins over the context value, and either is validated again through
        // PortalText.CheckoutUrl. The assigned number comes only from the context, capped at 40
        // characters.
        return new ActivationJobDto(r.Id, r.SiteCode, r.Portal, r.LookupJobId, r.LiveOfferId, r.OfferName, r.TelecomCaseId, r.PaymentType, r.Iccid, r.ContactPhone, r.ContactEmail, r.Status, r.Stage, r.Percent, r.Message, r.Error, PortalText.CheckoutUrl(r.CheckoutUrl ?? (ctx.TryGetValue("checkoutUrl", out var u) ? u?.ToString() : null)), ctx.TryGetValue("assignedMsisdn", out var m) ? N(PortalText.Clean(m?.ToString(), 40)) : null, ParseSteps(r.CompletedStepsJson), r.InflightStep, r.ApprovalSentAt, r.ContractSentAt, r.ClaimedByAgent, r.CreatedAt, r.UpdatedAt);
    }
    /// <summary>
    /// Payload sent to the agent. Privacy flags become booleans, context and steps are
    /// re-sanitised, the in-flight step is validated again, and the requested action is capped at
    /// 80 characters or set to null when empty.
    /// </summary>
    public static object ToConnectorJob(ActivationRow r) => new { id = r.Id, siteCode = r.SiteCode, portal = r.Portal, queryType = r.QueryType, queryValue = r.QueryValue, offerApiId = r.OfferApiId, offerName = r.OfferName, paymentType = r.PaymentType, iccid = r.Iccid, contactPhone = r.ContactPhone, contactEmail = r.ContactEmail, privacy = new { commercial = r.PrivacyCommercial != 0, profiling = r.PrivacyProfiling != 0, location = r.PrivacyLocation != 0 }, status = r.Status, stage = r.Stage, percent = r.Percent, message = r.Message, context = ParseContext(r.ContextJson), completedSteps = ParseSteps(r.CompletedStepsJson), inflightStep = SafeStep(r.InflightStep), requestedAction = N(PortalText.Clean(r.RequestedAction, 80)) };
    #endregion
}
