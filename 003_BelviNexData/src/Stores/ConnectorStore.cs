/*
 * Keeps the server-side records for the connector agents that run on store PCs, the portal lookups
 * they run and the guided activations they prepare. An operator enrolls an agent and gets a key
 * once. The agent authenticates with it, sends heartbeats and claims queued work under a
 * time-limited lease. It reports progress and results, and each write re-checks the claim. Lookups
 * and activations are created idempotently by request id. Activations record completed and
 * in-flight steps, so an interrupted write goes to review instead of being resent. An operator
 * records each final completed or cancelled outcome through Reconcile.
 */
namespace BelviNex.Data.Stores;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;

/// <summary>
/// All reads go through db.Read and all writes through db.InTransaction. Time comes only from the
/// injected clock, so leases and freshness windows follow it.
/// </summary>
public sealed class ConnectorStore(SqliteDatabase db, IClock clock) {
    public const string Protocol = "elravia-native-connectors-v1";
    /// <summary>
    /// The lease checks compare these strings ordinally against stored lease_until values, so they
    /// rely on Iso formatting sorting in time order.
    /// </summary>
    private string Now => Iso.Now(clock);
    /// <summary>
    /// Lookups get 20-minute leases and activations 5-minute ones. Progress calls renew them, so a
    /// silent agent loses its claim once the lease expires.
    /// </summary>
    private string Lease(int minutes) => Iso.Format(clock.UtcNow.AddMinutes(minutes));
    /// <summary>
    /// Used for operator actions. The principal needs telecom edit rights and access to the row's
    /// store.
    /// </summary>
    private static void RequireUser(Principal p, string site) { p.Require(Permission.TelecomEdit); p.RequireSite(site); }
    /// <summary>
    /// Cleans the value, then rejects null or anything longer than max. With max 120, a
    /// 121-character device name throws instead of being cut.
    /// </summary>
    private static string Required(string value, string label, int max) {
        var v = StoreHelpers.Clean(value);
        return v is null || v.Length > max ? throw new ValidationException($"{label}: valore mancante o troppo lungo.") : v;
    }
    /// <summary>
    /// Reads a string property and truncates it to max characters. A missing property, a non-string
    /// value or a non-object element gives "". Example: a 300-character title with the default 250
    /// keeps its first 250 characters.
    /// </summary>
    private static string Text(JsonElement value, string name, int max = 250) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? (p.GetString() ?? "")[..Math.Min(p.GetString()!.Length, max)] : "";
    private static JsonElement Element(object value) => JsonSerializer.SerializeToElement(value, Json.Options);
    /// <summary>
    /// Decodes a stored JSON array of step names. A JSON null gives an empty array.
    /// </summary>
    private static string[] Steps(string json) => Json.Deserialize<string[]>(json) ?? [];
    /// <summary>
    /// Accepts only the two portals the lookup protocol supports. Callers ignore the return value
    /// and use it only for the exception.
    /// </summary>
    private static string Portal(string value) => value is "vodafone-next" or "wind-ng-pos" ? value : throw new ValidationException("Portale non supportato dal protocollo di ricerca corrente.");

    /// <summary>
    /// Re-checks inside the transaction that the agent is still active with the same key hash, so a
    /// revocation after Authenticate blocks the write. When id or site are given, the agent and
    /// store in the request body must also match the authenticated agent.
    /// </summary>
    private static void CheckAgent(System.Data.IDbConnection c, System.Data.IDbTransaction t, Agent agent, string? id = null, string? site = null) {
        if ((id is not null && id != agent.AgentId) || (site is not null && site != agent.Store) ||
            c.ExecuteScalar<long>("SELECT COUNT(*) FROM connector_agents WHERE agent_id=@AgentId AND key_hash=@KeyHash AND active=1", agent, t) != 1)
            throw new ForbiddenException("Agente non autorizzato per questa operazione.");
    }

    /// <summary>
    /// Creates an agent identity and returns its plaintext key once. Only the SHA-256 hash is
    /// stored.
    /// </summary>
    public ConnectorCredential Enroll(ConnectorEnrollRequest r, Principal p, Actor actor) {
        p.Require(Permission.TerminalsManage); p.RequireSite(r.Store);
        // Agent ids are 8 to 100 characters from letters, digits and . _ : -. The store must be a
        // known site code and the kind one of the two agent types.
        if (!Regex.IsMatch(r.AgentId ?? "", "^[a-zA-Z0-9._:-]{8,100}$") || !SiteCodes.All.Contains(r.Store) || r.Kind is not ("next-gateway" or "browser-extension")) throw new ValidationException("Identità, sede o tipo agente non validi.");
        if (r.AllowActivations && r.Kind != "next-gateway") throw new ValidationException("Le attivazioni guidate richiedono il Gateway Next.");
        // Authenticate later accepts only 64-character keys, so the token from NewToken(32) must
        // have that length.
        var device = Required(r.DeviceName, "Nome PC", 120); var key = Tokens.NewToken(32); var now = Now;
        // A duplicate agent_id is rejected even when the old row is revoked, because revoked rows
        // stay in the table. A replacement needs a new identity.
        db.InTransaction((c, t) => { if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM connector_agents WHERE agent_id=@AgentId", r, t) > 0) throw new ValidationException("Identità già registrata. Revoca la chiave precedente e registra una nuova identità per sostituirla."); c.Execute("INSERT INTO connector_agents(agent_id,device_name,store,kind,key_hash,allow_activations,created_at,created_by) VALUES(@AgentId,@device,@Store,@Kind,@hash,@AllowActivations,@now,@op)", new { r.AgentId, device, r.Store, r.Kind, hash = Tokens.Sha256Hex(key), r.AllowActivations, now, op = p.OperatorId }, t); StoreHelpers.Audit(c, t, actor, now, "enroll", "connector_agent", r.AgentId, null, new { r.Store, r.Kind, r.AllowActivations }); });
        return new ConnectorCredential(r.AgentId, key);
    }
    /// <summary>
    /// The permission check runs before the row is loaded. The site check has to wait for the row,
    /// because the store comes from it.
    /// </summary>
    public void Revoke(string id, Principal p, Actor actor) => db.InTransaction((c, t) => {
        p.Require(Permission.TerminalsManage); var row = c.QuerySingleOrDefault<AgentRow>("SELECT * FROM connector_agents WHERE agent_id=@id", new { id }, t) ?? throw new NotFoundException("Agente non trovato.");
        // Revocation only clears active, which makes both Authenticate and CheckAgent fail for
        // this key from now on.
        p.RequireSite(row.Store); c.Execute("UPDATE connector_agents SET active=0 WHERE agent_id=@id", new { id }, t); StoreHelpers.Audit(c, t, actor, Now, "revoke", "connector_agent", id, null, null);
    });
    public Agent Authenticate(string key) {
        // Rejects any key that is not exactly 64 characters before hashing, so a malformed key
        // never reaches the database.
        if (key is null || key.Length != 64) throw new ForbiddenException("Chiave connettore non valida.");
        var hash = Tokens.Sha256Hex(key);
        // Returns the stored hash in the Agent record, so later calls can check it again through
        // CheckAgent.
        return db.Read(c => { var row = c.QuerySingleOrDefault<AgentRow>("SELECT * FROM connector_agents WHERE key_hash=@hash AND active=1", new { hash }) ?? throw new ForbiddenException("Chiave connettore non valida."); return new Agent(row.AgentId, row.Store, row.Kind, row.AllowActivations, hash); });
    }
    public IReadOnlyList<ConnectorAgentDto> Agents(Principal p) {
        p.Require(Permission.TelecomEdit);
        // Admins see every store's agents and others only their own site. An agent counts as
        // online only if it is active and last_seen is within 90 seconds. Seen 60 s ago gives
        // true, seen 120 s ago gives false, and a missing or unparseable time gives false.
        return db.Read(c => c.Query<AgentRow>("SELECT * FROM connector_agents WHERE @all=1 OR store=@site ORDER BY store,device_name", new { all = p.IsAdmin, site = p.SiteCode }).Select(x => new ConnectorAgentDto(x.AgentId, x.DeviceName, x.Store, x.Kind, x.Active, x.AllowActivations, x.LastSeen, x.Version, x.AccessState, x.Active && Iso.TryParse(x.LastSeen, out var seen) && seen >= clock.UtcNow.AddSeconds(-90))).ToList());
    }
    public void Heartbeat(Agent a, ConnectorHeartbeat r) => db.InTransaction((c, t) => {
        CheckAgent(c, t, a, r.AgentId, r.Store);
        var version = Required(r.Version, "Versione", 50);
        // Takes the first portal entry whose accessState is a recognised value. Example:
        // [{accessState:"foo"},{accessState:"error"}] stores "error". No match, or no portals,
        // stores "unknown".
        var state = (r.Portals ?? []).Select(x => Text(x, "accessState", 40)).FirstOrDefault(x => x is "connected" or "login_required" or "error" or "unknown") ?? "unknown";
        // last_seen written here feeds both the 90-second online flag and the gateway-presence
        // check in ClaimLookup.
        c.Execute("UPDATE connector_agents SET last_seen=@now,version=@version,access_state=@state WHERE agent_id=@AgentId", new { now = Now, version, state, a.AgentId }, t);
    });

    /// <summary>
    /// Queues a lookup for a store agent to run. A retry with the same RequestId and the same
    /// content returns the existing row instead of queueing twice.
    /// </summary>
    public ConnectorLookupDto CreateLookup(ConnectorLookupRequest r, Principal p, Actor actor) {
        RequireUser(p, r.Store); Portal(r.Portal); Required(r.RequestId, "Identificativo richiesta", 120);
        // Spaces are removed and letters upper-cased before validation, so "12 345 678" becomes
        // "12345678".
        var query = Required(r.Query, "Codice fiscale o numero", 50).Replace(" ", "").ToUpperInvariant();
        // A 16-character alphanumeric query is a tax code. An optional + followed by 7 to 15
        // digits is a phone number. A 16-digit query matches both and is stored as tax_code,
        // because tax is tested first.
        var tax = Regex.IsMatch(query, "^[A-Z0-9]{16}$"); var phone = Regex.IsMatch(query, @"^\+?[0-9]{7,15}$");
        if (!tax && !phone) throw new ValidationException("Inserisci un codice fiscale completo o un numero valido.");
        if (r.ScanMode is not ("offers" or "devices")) throw new ValidationException("Modalità ricerca non valida.");
        // The hash covers store, portal, normalised query, scan mode and operator. Reusing a
        // RequestId with any of these changed is rejected.
        var requestHash = Tokens.Sha256Hex(Json.Serialize(new { r.Store, r.Portal, query, r.ScanMode, op = p.OperatorId })); var now = Now;
        return db.InTransaction((c, t) => { var existing = c.QuerySingleOrDefault<LookupRow>("SELECT * FROM connector_lookups WHERE request_id=@RequestId", r, t); if (existing is not null) { if (existing.RequestHash != requestHash) throw new ValidationException("Identificativo già usato per una ricerca diversa."); return LookupDto(existing); }
            // The insert and SELECT last_insert_rowid() run in the same transaction, so the
            // returned id is this row's.
            var id = c.ExecuteScalar<long>("INSERT INTO connector_lookups(store,portal,query_type,query_value,scan_mode,request_id,request_hash,requested_by,created_at,updated_at) VALUES(@Store,@Portal,@type,@query,@ScanMode,@RequestId,@requestHash,@op,@now,@now);SELECT last_insert_rowid();", new { r.Store, r.Portal, type = tax ? "tax_code" : "phone", query, r.ScanMode, r.RequestId, requestHash, op = p.OperatorId, now }, t);
            StoreHelpers.Audit(c, t, actor, now, "lookup", "connector_lookup", id, null, new { r.Portal, r.ScanMode });
            return LookupDto(Lookup(c, t, id)); }, batch: false);
    }
    /// <summary>
    /// The row is loaded before the permission check because the store comes from it. A missing id
    /// therefore reports not found before any access error.
    /// </summary>
    public ConnectorLookupDto GetLookup(long id, Principal p) => db.Read(c => { var row = Lookup(c, null, id); RequireUser(p, row.Store); return LookupDto(row); });
    /// <summary>
    /// Pages are 100 rows, newest first. Page values below 1 become 1, and page 3 reads with offset
    /// 200.
    /// </summary>
    public Page<ConnectorLookupDto> Lookups(string site, int page, Principal p) => db.Read(c => { RequireUser(p, site); page = Math.Max(1, page); var total = c.ExecuteScalar<int>("SELECT COUNT(*) FROM connector_lookups WHERE store=@site", new { site }); return new Page<ConnectorLookupDto>(c.Query<LookupRow>("SELECT * FROM connector_lookups WHERE store=@site ORDER BY id DESC LIMIT 100 OFFSET @offset", new { site, offset = (page - 1) * 100 }).Select(LookupDto).ToList(), total, page, 100); });

    /// <summary>
    /// Hands the agent the oldest queued lookup for its store and leases it, or returns null when
    /// there is nothing for this agent.
    /// </summary>
    public object? ClaimLookup(Agent a, string agentId, string site, string? portal) => db.InTransaction((c, t) => {
        // A next-gateway agent must name exactly its own portal. A null portal also fails the
        // comparison and is refused.
        CheckAgent(c, t, a, agentId, site); if (portal is not null) Portal(portal); if (a.Kind == "next-gateway" && portal != "vodafone-next") throw new ForbiddenException("Il Gateway Next può ricevere solo ricerche Vodafone.");
        // Expired leases are released before any row is picked. This update has no store filter,
        // so it releases expired lookups of every store.
        var now = Now; c.Execute("UPDATE connector_lookups SET status='queued',claimed_by=NULL,lease_until=NULL,updated_at=@now WHERE status='working' AND lease_until<=@now", new { now }, t);
        // Looks for a gateway of this store that is active and has sent a heartbeat within the
        // last 90 seconds.
        var nextPresent = c.ExecuteScalar<long>("SELECT COUNT(*) FROM connector_agents WHERE active=1 AND store=@Store AND kind='next-gateway' AND last_seen>=@fresh", new { a.Store, fresh = Iso.Format(clock.UtcNow.AddSeconds(-90)) }, t) > 0;
        // While a fresh gateway is present, browser extensions get no work for the gateway's
        // portal. Asking for it directly returns null.
        if (a.Kind == "browser-extension" && portal == "vodafone-next" && nextPresent) return null;
        // With a null portal, skipNext keeps a browser extension from taking gateway-portal rows
        // while a gateway is present.
        var row = c.QueryFirstOrDefault<LookupRow>("SELECT * FROM connector_lookups WHERE store=@Store AND status='queued' AND (@portal IS NULL OR portal=@portal) AND (@skipNext=0 OR portal<>'vodafone-next') ORDER BY id LIMIT 1", new { a.Store, portal, skipNext = a.Kind == "browser-extension" && nextPresent }, t); if (row is null) return null;
        // The claim sets percent to 2 and the stage to 'Avvio', so the UI shows the lookup as
        // started before the first progress report.
        c.Execute("UPDATE connector_lookups SET status='working',claimed_by=@AgentId,lease_until=@lease,percent=2,stage='Avvio',updated_at=@now WHERE id=@Id", new { a.AgentId, lease = Lease(20), now, row.Id }, t);
        return new { id = row.Id, row.Store, row.Portal, row.QueryType, row.QueryValue, row.ScanMode };
    }, batch: false);
    /// <summary>
    /// The lookup must belong to the agent's store, be claimed by this agent, still be working and
    /// have a lease later than now. Otherwise a ConcurrencyException tells the agent it has lost
    /// the job.
    /// </summary>
    private LookupRow RequireLookupClaim(System.Data.IDbConnection c, System.Data.IDbTransaction t, long id, Agent a, string agentId) { CheckAgent(c, t, a, agentId); var row = Lookup(c, t, id); if (row.Store != a.Store || row.ClaimedBy != a.AgentId || row.Status != "working" || string.CompareOrdinal(row.LeaseUntil, Now) <= 0) throw new ConcurrencyException("Ricerca non assegnata o assegnazione scaduta.", null); return row; }
    /// <summary>
    /// Percent is capped at 99, so only a result sets 100: a report of 150 stores 99. Each report
    /// extends the lease by 20 minutes.
    /// </summary>
    public void LookupProgress(long id, Agent a, ConnectorProgress r) => db.InTransaction((c, t) => { RequireLookupClaim(c, t, id, a, r.AgentId); c.Execute("UPDATE connector_lookups SET percent=@percent,stage='Lettura portale',message='Ricerca in corso sul PC autorizzato',lease_until=@lease,updated_at=@now WHERE id=@id", new { id, percent = Math.Clamp(r.Percent, 0, 99), lease = Lease(20), now = Now }, t); });
    public void LookupResult(long id, Agent a, ConnectorLookupResult r) => db.InTransaction((c, t) => {
        // Checks only ownership, not the lease, so a replayed result can still be matched after
        // the first one changed the status.
        CheckAgent(c, t, a, r.AgentId); var row = Lookup(c, t, id); if (row.Store != a.Store || row.ClaimedBy != a.AgentId) throw new ForbiddenException("Ricerca non assegnata.");
        if (r.Status is not ("found" or "not_found" or "login_required" or "error")) throw new ValidationException("Esito ricerca non valido.");
        // The hash covers the normalised payload plus the status. Identical replays give the same
        // hash.
        var normalized = NormalizeResult(r); var json = Json.Serialize(normalized); var hash = Tokens.Sha256Hex(json + r.Status);
        // Once a result is stored, an identical replay returns silently and a different one is
        // refused. The first result always stays.
        if (row.ResultHash is not null) { if (row.ResultHash != hash) throw new ConcurrencyException("Esito già registrato: una ripetizione non può sostituirlo.", null); return; }
        // The lease is checked only for the first result. A late first result after the lease
        // expired is rejected.
        RequireLookupClaim(c, t, id, a, r.AgentId);
        // The stored message is chosen from the status. Any status besides the three named ones,
        // in practice "error", gets the generic message.
        c.Execute("UPDATE connector_lookups SET status=@Status,result_json=@json,result_hash=@hash,percent=100,stage=@Status,message=@message,updated_at=@now WHERE id=@id", new { id, r.Status, json, hash, message = r.Status switch { "found" => "Dati letti dal portale", "not_found" => "Cliente non trovato", "login_required" => "Accesso richiesto sul PC del connettore", _ => "Lettura non completata: consulta il connettore sul PC autorizzato" }, now = Now }, t);
    });
    /// <summary>
    /// Builds the stored result from allow-listed string fields only. Any limit breach rejects the
    /// whole result, and nothing is truncated.
    /// </summary>
    private static object NormalizeResult(ConnectorLookupResult r) {
        // More than 50 services or 500 offers rejects the result.
        if ((r.Services?.Length ?? 0) > 50 || (r.Offers?.Length ?? 0) > 500) throw new ValidationException("Risultato oltre i limiti del protocollo agente: nessuna riga è stata importata o troncata.");
        var fields = Pick(r.Fields, ["externalRef", "fullName", "firstName", "lastName", "taxCode", "phone", "email", "address", "city", "postalCode", "province", "birthDate", "simSerial", "imei"], 250);
        // A "found" result needs a non-empty externalRef, taxCode or phone. Other statuses may
        // carry no identity.
        if (r.Status == "found" && !new[] { "externalRef", "taxCode", "phone" }.Any(k => fields.TryGetValue(k, out var v) && v.Length > 0)) throw new ValidationException("L'anagrafica non contiene un identificativo.");
        // Offer fields may be up to 12000 characters, but apiId is capped at 160 to match the
        // length later read by Text(x, "apiId", 160). Each offer needs a non-empty title.
        var offers = (r.Offers ?? []).Select(x => Pick(x, ["apiId", "category", "title", "details", "priceText"], 12000)).ToArray(); if (offers.Any(x => (x.GetValueOrDefault("apiId") ?? "").Length > 160 || (x.GetValueOrDefault("title") ?? "").Length == 0)) throw new ValidationException("Offerta priva di titolo o identificativo troppo lungo.");
        // Service fields are capped at 700 characters. A counters array may hold at most 60
        // label/value pairs of up to 250 characters each, and a missing or non-array counters
        // becomes an empty list so consumers always see the key.
        var services = (r.Services ?? []).Select(x => { var d = Pick(x, ["type", "number", "label", "currentOffer", "status", "paymentType", "technology", "simSerial", "imei", "credit", "subscriptionRef"], 700).ToDictionary(k => k.Key, k => (object?)k.Value); if (x.ValueKind == JsonValueKind.Object && x.TryGetProperty("counters", out var arr) && arr.ValueKind == JsonValueKind.Array) { var counters = arr.EnumerateArray().Select(v => Pick(v, ["label", "value"], 250)).ToArray(); if (counters.Length > 60) throw new ValidationException("Contatori oltre i limiti del protocollo: nessun dato troncato."); d["counters"] = counters; } else d["counters"] = Array.Empty<Dictionary<string, string>>(); return d; }).ToArray();
        return new { fields, services, offers };
    }
    /// <summary>
    /// Copies only the listed keys whose values are JSON strings. Other value kinds are skipped, a
    /// non-object gives an empty dictionary, and any value over max throws.
    /// </summary>
    private static Dictionary<string, string> Pick(JsonElement x, string[] keys, int max) { var d = new Dictionary<string, string>(); if (x.ValueKind != JsonValueKind.Object) return d; foreach (var key in keys) if (x.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String) { var value = p.GetString() ?? ""; if (value.Length > max) throw new ValidationException("Il risultato contiene un campo troppo lungo: nessun dato è stato troncato."); d[key] = value; } return d; }

    /// <summary>
    /// Enables or disables one offer for standard-mode sales in the lookup's store. The offer must
    /// appear in a successful lookup, so only ids the portal returned can be enabled. The upsert
    /// keys on (store, offer_api_id), so repeat calls just flip enabled.
    /// </summary>
    public void SetStandardOffer(ConnectorOfferPolicyRequest r, Principal p, Actor actor) => db.InTransaction((c, t) => { p.Require(Permission.TerminalsManage); var lookup = Lookup(c, t, r.LookupId); p.RequireSite(lookup.Store); if (lookup.Status != "found" || lookup.ResultJson is null || !Json.Deserialize<JsonElement>(lookup.ResultJson).GetProperty("offers").EnumerateArray().Any(x => Text(x, "apiId", 160) == r.OfferApiId) || string.IsNullOrWhiteSpace(r.OfferApiId)) throw new ValidationException("Seleziona un'offerta identificata nella ricerca corrente."); c.Execute("INSERT INTO connector_standard_offers(store,offer_api_id,enabled,updated_at,updated_by) VALUES(@Store,@OfferApiId,@Enabled,@now,@op) ON CONFLICT(store,offer_api_id) DO UPDATE SET enabled=excluded.enabled,updated_at=excluded.updated_at,updated_by=excluded.updated_by", new { lookup.Store, r.OfferApiId, r.Enabled, now = Now, op = p.OperatorId }, t); StoreHelpers.Audit(c, t, actor, Now, "standard_offer", "connector_lookup", lookup.Id, null, new { r.OfferApiId, r.Enabled }); });
    /// <summary>
    /// Queues a guided activation for a gateway agent to prepare. All input is checked before the
    /// transaction opens.
    /// </summary>
    public ConnectorActivationDto CreateActivation(ConnectorActivationRequest r, Principal p, Actor actor) {
        RequireUser(p, r.Store); Required(r.RequestId, "Identificativo", 120); if (!r.Confirmed) throw new ValidationException("Conferma esplicitamente la preparazione della pratica Next.");
        // Each of the three privacy choices must be given explicitly. False is accepted, but null
        // is not.
        if (r.PrivacyCommercial is null || r.PrivacyProfiling is null || r.PrivacyLocation is null) throw new ValidationException("Registra separatamente tutte le scelte privacy del cliente.");
        // The ICCID must be 89 followed by 17 to 20 digits, which is 19 to 22 digits in all. The
        // phone must be 8 to 15 digits with an optional +, and the email at most 180 characters.
        if (!Regex.IsMatch(r.Iccid ?? "", @"^89\d{17,20}$") || !Regex.IsMatch(r.ContactPhone ?? "", @"^\+?\d{8,15}$") || !Regex.IsMatch(r.ContactEmail ?? "", @"^[^\s@]+@[^\s@]+\.[^\s@]+$") || r.ContactEmail.Length > 180) throw new ValidationException("ICCID, cellulare o email non validi.");
        // Only admins may use "completa". Standard mode is checked later against the enabled-offer
        // list.
        if (r.Mode is not ("completa" or "standard") || (r.Mode == "completa" && !p.IsAdmin)) throw new ForbiddenException("Modalità di vendita non consentita.");
        // The whole request goes into the hash, so a retry with the same RequestId but any field
        // changed is rejected.
        var requestHash = Tokens.Sha256Hex(Json.Serialize(new { r, op = p.OperatorId })); var now = Now;
        return db.InTransaction((c, t) => { var existing = c.QuerySingleOrDefault<ActivationRow>("SELECT * FROM connector_activations WHERE request_id=@RequestId", r, t); if (existing is not null) { if (existing.RequestHash != requestHash) throw new ValidationException("Richiesta già usata per dati diversi."); return ActivationDto(existing); }
            // The lookup must be a found lookup on the gateway portal, in the same store and
            // updated within the last two hours. Updated three hours ago fails.
            var lookup = Lookup(c, t, r.LookupId); if (lookup.Store != r.Store || lookup.Portal != "vodafone-next" || lookup.Status != "found" || Iso.Parse(lookup.UpdatedAt) < clock.UtcNow.AddHours(-2)) throw new ValidationException("Occorre una ricerca Next riuscita e recente nella sede corrente.");
            // The offer must come from that lookup's results and be a mobile offer. Example:
            // category "Mobile" with title "Smartphone bundle" matches the device pattern and is
            // rejected.
            var offer = Json.Deserialize<JsonElement>(lookup.ResultJson!).GetProperty("offers").EnumerateArray().FirstOrDefault(x => Text(x, "apiId", 160) == r.OfferApiId); if (string.IsNullOrWhiteSpace(r.OfferApiId) || offer.ValueKind != JsonValueKind.Object || !Text(offer, "category").Contains("mobile", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(Text(offer, "category") + Text(offer, "title"), "device|smartphone|accessor", RegexOptions.IgnoreCase)) throw new ValidationException("Seleziona un'offerta mobile con identificativo API della ricerca corrente.");
            if (r.Mode == "standard" && c.ExecuteScalar<long>("SELECT COUNT(*) FROM connector_standard_offers WHERE store=@Store AND offer_api_id=@OfferApiId AND enabled=1", r, t) == 0) throw new ForbiddenException("L'offerta non è abilitata dall'amministratore alla modalità standard.");
            // At least one active gateway of the store must allow activations. Whether it is
            // online is not checked here.
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM connector_agents WHERE store=@Store AND active=1 AND allow_activations=1 AND kind='next-gateway'", r, t) == 0) throw new ValidationException("Nessun Gateway della sede è autorizzato a preparare attivazioni.");
            // Only one open activation may exist per lookup and per ICCID. Cancelled and completed
            // ones do not count.
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM connector_activations WHERE (lookup_id=@LookupId OR iccid=@Iccid) AND status NOT IN('cancelled','completed')", r, t) > 0) throw new ValidationException("Esiste già una pratica aperta per questa ricerca o SIM. Verifica quella pratica prima di riprovare.");
            // Query type and value come from the stored lookup, not the request, so the activation
            // targets the customer that was found.
            var id = c.ExecuteScalar<long>("INSERT INTO connector_activations(store,lookup_id,request_id,request_hash,requested_by,offer_api_id,offer_name,query_type,query_value,iccid,contact_phone,contact_email,privacy_json,mode,created_at,updated_at) VALUES(@Store,@LookupId,@RequestId,@requestHash,@op,@OfferApiId,@name,@QueryType,@QueryValue,@Iccid,@ContactPhone,@ContactEmail,@privacy,@Mode,@now,@now);SELECT last_insert_rowid();", new { r.Store, r.LookupId, r.RequestId, requestHash, op = p.OperatorId, r.OfferApiId, name = Text(offer, "title"), lookup.QueryType, lookup.QueryValue, r.Iccid, r.ContactPhone, r.ContactEmail, privacy = Json.Serialize(new { r.PrivacyCommercial, r.PrivacyProfiling, r.PrivacyLocation }), r.Mode, now }, t);
            // The row is reloaded so the first event and the returned DTO show the defaults the
            // database filled in.
            var row = Activation(c, t, id); Event(c, t, row, null, p.OperatorId, "Richiesta confermata dall'operatore"); StoreHelpers.Audit(c, t, actor, now, "create", "connector_activation", id, null, new { r.LookupId, r.Mode }); return ActivationDto(row); }, batch: false);
    }
    /// <summary>
    /// Events are returned in insertion order, which gives the full status history of the
    /// activation.
    /// </summary>
    public IReadOnlyList<ConnectorEventDto> ActivationHistory(long id, Principal p) => db.Read(c => { RequireUser(p, Activation(c, null, id).Store); return c.Query<ConnectorEventDto>("SELECT at,agent_id,operator_id,status,stage,inflight_step,reason,external_ref FROM connector_activation_events WHERE job_id=@id ORDER BY id", new { id }).ToList(); });
    public Page<ConnectorActivationDto> Activations(string site, int page, Principal p) => db.Read(c => { RequireUser(p, site); page = Math.Max(1, page); return new Page<ConnectorActivationDto>(c.Query<ActivationRow>("SELECT * FROM connector_activations WHERE store=@site ORDER BY id DESC LIMIT 100 OFFSET @offset", new { site, offset = (page - 1) * 100 }).Select(ActivationDto).ToList(), c.ExecuteScalar<int>("SELECT COUNT(*) FROM connector_activations WHERE store=@site", new { site }), page, 100); });

    /// <summary>
    /// Gives a gateway its next activation under a 5-minute lease. It returns null for agents
    /// without activation rights, for an empty queue and for a job sent to review.
    /// </summary>
    public object? ClaimActivation(Agent a, string agentId, string site) => db.InTransaction((c, t) => {
        CheckAgent(c, t, a, agentId, site); if (!a.AllowActivations || a.Kind != "next-gateway") return null; var now = Now;
        // Expired leases across all stores are released first. Without an in-flight step the job
        // goes back to the queue. With one, the last write may or may not have reached the portal,
        // so the job goes to review_required with an event.
        foreach (var expired in c.Query<ActivationRow>("SELECT * FROM connector_activations WHERE status='working' AND lease_until<=@now", new { now }, t)) { expired.Status = expired.InflightStep is null ? "queued" : "review_required"; expired.Stage = expired.Status == "review_required" ? "REVIEW_REQUIRED" : expired.Stage; c.Execute("UPDATE connector_activations SET status=@Status,stage=@Stage,claimed_by=NULL,lease_until=NULL,updated_at=@now,version=version+1 WHERE id=@Id", new { expired.Status, expired.Stage, now, expired.Id }, t); Event(c, t, expired, null, null, expired.InflightStep is null ? "Assegnazione di sola lettura scaduta" : "Assegnazione scaduta durante una scrittura: verifica obbligatoria"); }
        // The agent's own working job comes before queued ones, so a restarted agent resumes its
        // job before taking new work.
        var row = c.QueryFirstOrDefault<ActivationRow>("SELECT * FROM connector_activations WHERE store=@Store AND (status='queued' OR (status='working' AND claimed_by=@AgentId)) ORDER BY CASE status WHEN 'working' THEN 0 ELSE 1 END,id LIMIT 1", a, t); if (row is null) return null;
        // A resumed job with a pending write is never handed out again. It goes to review and the
        // call returns null.
        if (row.InflightStep is not null) { row.Status = "review_required"; row.Stage = "REVIEW_REQUIRED"; c.Execute("UPDATE connector_activations SET status='review_required',stage='REVIEW_REQUIRED',updated_at=@now,version=version+1 WHERE id=@Id", new { now, row.Id }, t); Event(c, t, row, a.AgentId, null, "Ripresa interrotta durante una scrittura; nessun reinvio"); return null; }
        c.Execute("UPDATE connector_activations SET status='working',claimed_by=@AgentId,lease_until=@lease,updated_at=@now,version=version+1 WHERE id=@Id", new { a.AgentId, lease = Lease(5), now, row.Id }, t);
        // The payload includes context and completed steps, so the agent can resume. QUEUED is
        // shown as PREPARING.
        return new { id = row.Id, store = row.Store, portal = "vodafone-next", queryType = row.QueryType, queryValue = row.QueryValue, offerApiId = row.OfferApiId, offerName = row.OfferName, mode = "W", iccid = row.Iccid, contactPhone = row.ContactPhone, contactEmail = row.ContactEmail, privacy = Json.Deserialize<JsonElement>(row.PrivacyJson), status = "working", stage = row.Stage == "QUEUED" ? "PREPARING" : row.Stage, percent = row.Percent, context = Json.Deserialize<JsonElement>(row.ContextJson), completedSteps = Steps(row.CompletedStepsJson), inflightStep = row.InflightStep };
    }, batch: false);
    /// <summary>
    /// Records an agent's step report, keeping the step log append-only and refusing any report
    /// that would hide an unconfirmed write.
    /// </summary>
    public void ActivationProgress(long id, Agent a, ConnectorActivationProgress r) => db.InTransaction((c, t) => {
        // Needs activation rights, ownership and a lease later than now. A late report after
        // expiry is refused.
        CheckAgent(c, t, a, r.AgentId); var row = Activation(c, t, id); if (!a.AllowActivations || row.Store != a.Store || row.ClaimedBy != a.AgentId || row.Status != "working" || string.CompareOrdinal(row.LeaseUntil, Now) <= 0) throw new ConcurrencyException("Pratica non assegnata o assegnazione scaduta: nessuna scrittura autorizzata.", null);
        // Agents cannot report completed or cancelled. Only Reconcile sets those.
        if (r.Status is not ("working" or "manual" or "review_required" or "error")) throw new ValidationException("Il connettore non può certificare l'attivazione finale.");
        // Steps are de-duplicated. There may be at most 80, each matching ^[A-Z0-9_]{2,80}$, like
        // the in-flight step.
        var completed = (r.CompletedSteps ?? []).Distinct().ToArray(); if (completed.Length > 80 || completed.Any(s => !Regex.IsMatch(s, "^[A-Z0-9_]{2,80}$")) || (r.InflightStep is not null && !Regex.IsMatch(r.InflightStep, "^[A-Z0-9_]{2,80}$"))) throw new ValidationException("Registro passaggi non valido.");
        // Every step already stored must still be listed, so completed steps can only grow.
        if (Steps(row.CompletedStepsJson).Except(completed).Any()) throw new ConcurrencyException("I passaggi completati non possono essere rimossi.", null);
        // A pending write may only be kept or be cleared by listing it as completed. Example:
        // in-flight A with a report of in-flight null and A completed is accepted, but in-flight B
        // without completing A is refused.
        if (row.InflightStep is not null && r.InflightStep != row.InflightStep && (r.InflightStep is not null || !completed.Contains(row.InflightStep))) throw new ConcurrencyException("La scrittura pendente deve essere verificata prima di proseguire.", null);
        // A step already completed cannot be started again as a new write.
        if (r.InflightStep is not null && completed.Contains(r.InflightStep)) throw new ConcurrencyException("Un passaggio completato non può essere inviato nuovamente.", null);
        if (!new[] { "QUEUED", "PREPARING", "CART_CREATED", "CHECKOUT_READY", "SIM_ASSIGNED", "WAITING_CUSTOMER_APPROVAL", "CUSTOMER_APPROVED", "WAITING_CONTRACT_SIGNATURE", "CONTRACT_SIGNED", "WAITING_MANUAL_FINALIZATION", "REVIEW_REQUIRED", "ERROR" }.Contains(r.Stage)) throw new ValidationException("Fase connettore non riconosciuta.");
        // Context keeps only allow-listed string keys of up to 240 characters. "manual" needs both
        // approval steps completed and a signatureStatus from the listed values, compared trimmed
        // and lower-cased.
        var context = Pick(r.Context, ContextKeys, 240); context.Remove("checkoutUrl"); if (r.Status == "manual" && (!completed.Contains("CUSTOMER_APPROVED") || !completed.Contains("CONTRACT_SIGNED") || !new[] { "contract signed", "signed", "contratto firmato", "firmato" }.Contains((context.GetValueOrDefault("signatureStatus") ?? "").Trim().ToLowerInvariant()))) throw new ValidationException("La finalizzazione manuale richiede approvazione cliente e firma verificata separatamente.");
        // orderHref is kept only when it starts with the order path and contains no '#' or "hmac".
        // Otherwise it is silently dropped.
        if (context.TryGetValue("orderHref", out var orderHref) && (orderHref.Contains("#") || orderHref.Contains("hmac", StringComparison.OrdinalIgnoreCase) || !orderHref.StartsWith("/commerce/v1/order/", StringComparison.Ordinal))) context.Remove("orderHref");
        // Compared before the row is changed. Identical repeat reports renew the lease without
        // adding history events.
        var changed = row.InflightStep != r.InflightStep || row.CompletedStepsJson != Json.Serialize(completed) || row.Status != r.Status || row.Stage != r.Stage || row.ContextJson != Json.Serialize(context);
        // A non-working status with a pending write becomes review_required. Example: status
        // "error" with an in-flight step stores review_required.
        row.InflightStep = r.InflightStep; row.CompletedStepsJson = Json.Serialize(completed); row.Status = r.InflightStep is not null && r.Status != "working" ? "review_required" : r.Status; row.Stage = Required(r.Stage, "Fase", 80);
        // Checked after the override, so "manual" is only accepted at the stage
        // WAITING_MANUAL_FINALIZATION.
        if (row.Status == "manual" && row.Stage != "WAITING_MANUAL_FINALIZATION") throw new ValidationException("Finalizzazione manuale richiesta dopo la firma.");
        var now = Now;
        // Every report bumps version, which Reconcile compares with ExpectedVersion.
        c.Execute("UPDATE connector_activations SET status=@Status,stage=@Stage,percent=@percent,message=@message,context_json=@context,completed_steps_json=@CompletedStepsJson,inflight_step=@InflightStep,lease_until=@lease,updated_at=@now,version=version+1 WHERE id=@Id", new { row.Status, row.Stage, percent = Math.Clamp(r.Percent, 0, 100), message = row.Status == "review_required" ? "Esito incerto: verificare su Next prima di qualsiasi ripresa" : row.Status == "manual" ? "Preparazione completata: finalizzare e verificare su Next" : row.Stage, context = Json.Serialize(context), row.CompletedStepsJson, row.InflightStep, lease = Lease(5), now, row.Id }, t);
        if (changed) Event(c, t, row, a.AgentId);
    });
    /// <summary>
    /// An operator records the outcome checked on the portal, completed or cancelled, which closes
    /// the activation.
    /// </summary>
    public ConnectorActivationDto Reconcile(long id, ConnectorReconcileRequest r, Principal p, Actor actor) => db.InTransaction((c, t) => {
        var row = Activation(c, t, id); RequireUser(p, row.Store); Required(r.RequestId, "Identificativo riconciliazione", 120); Required(r.Reason, "Motivo verificato", 500);
        if (r.Outcome is not ("completed" or "cancelled")) throw new ValidationException("Indica l'esito verificato sul portale.");
        if (r.Outcome == "completed") Required(r.ExternalRef, "Riferimento ordine verificato", 160);
        // Idempotency is stored in the events table. With no matching row, the default tuple has
        // JobId 0.
        var existing = c.QuerySingleOrDefault<(long JobId, string Status, string? ExternalRef)>("SELECT job_id,status,external_ref FROM connector_activation_events WHERE request_id=@RequestId", r, t);
        // A replay with the same job, outcome and reference returns the current row. Any other
        // reuse of the RequestId is rejected.
        if (existing.JobId != 0) { if (existing.JobId != id || existing.Status != r.Outcome || existing.ExternalRef != r.ExternalRef) throw new ValidationException("Identificativo già usato per un'altra riconciliazione."); return ActivationDto(row); }
        // Refused on version mismatch, on an already final row, or while an agent still holds the
        // job.
        StoreHelpers.EnsureVersion(r.ExpectedVersion, row.Version, "La pratica"); if (row.Status is "completed" or "cancelled" or "working") throw new ValidationException("Esito finale già registrato o agente ancora al lavoro.");
        row.Status = r.Outcome; row.Stage = r.Outcome == "completed" ? "COMPLETED" : "CANCELLED"; row.ExternalRef = r.ExternalRef;
        c.Execute("UPDATE connector_activations SET status=@Status,stage=@Stage,external_ref=@ExternalRef,message=@Reason,updated_at=@now,version=version+1 WHERE id=@Id", new { row.Status, row.Stage, row.ExternalRef, r.Reason, now = Now, row.Id }, t);
        // The event carries the request id, which later replays look up.
        Event(c, t, row, null, p.OperatorId, r.Reason, r.ExternalRef, r.RequestId); StoreHelpers.Audit(c, t, actor, Now, "reconcile", "connector_activation", id, null, new { r.Outcome, r.ExternalRef }); return ActivationDto(Activation(c, t, id)); }, batch: false);
    /// <summary>
    /// Records a snapshot of the row's current state, so callers must update the row object before
    /// calling.
    /// </summary>
    private void Event(System.Data.IDbConnection c, System.Data.IDbTransaction? t, ActivationRow x, string? agent, long? op = null, string? reason = null, string? external = null, string? request = null) => c.Execute("INSERT INTO connector_activation_events(job_id,at,agent_id,operator_id,status,stage,inflight_step,completed_steps_json,reason,external_ref,request_id) VALUES(@Id,@now,@agent,@op,@Status,@Stage,@InflightStep,@CompletedStepsJson,@reason,@external,@request)", new { x.Id, now = Now, agent, op, x.Status, x.Stage, x.InflightStep, x.CompletedStepsJson, reason, external, request }, t);
    /// <summary>
    /// A missing id throws NotFoundException instead of returning null.
    /// </summary>
    private static LookupRow Lookup(System.Data.IDbConnection c, System.Data.IDbTransaction? t, long id) => c.QuerySingleOrDefault<LookupRow>("SELECT * FROM connector_lookups WHERE id=@id", new { id }, t) ?? throw new NotFoundException("Ricerca non trovata.");
    private static ActivationRow Activation(System.Data.IDbConnection c, System.Data.IDbTransaction? t, long id) => c.QuerySingleOrDefault<ActivationRow>("SELECT * FROM connector_activations WHERE id=@id", new { id }, t) ?? throw new NotFoundException("Pratica non trovata.");
    /// <summary>
    /// Stored result JSON is parsed back into a JsonElement. A lookup without a result gives null.
    /// </summary>
    private static ConnectorLookupDto LookupDto(LookupRow x) => new(x.Id, x.Store, x.Portal, x.QueryType, x.QueryValue, x.ScanMode, x.Status, x.Percent, x.Stage, x.Message, x.ResultJson is null ? null : Json.Deserialize<JsonElement>(x.ResultJson), x.CreatedAt, x.UpdatedAt);
    private static ConnectorActivationDto ActivationDto(ActivationRow x) => new(x.Id, x.Store, x.LookupId, x.OfferName, x.Iccid, x.Status, x.Stage, x.Percent, x.Message, x.InflightStep, Steps(x.CompletedStepsJson), x.ExternalRef, x.CreatedAt, x.UpdatedAt, x.Version);
    /// <summary>
    /// KeyHash is the stored hash from Authenticate. CheckAgent compares it on every agent write.
    /// </summary>
    public sealed record Agent(string AgentId, string Store, string Kind, bool AllowActivations, string KeyHash);
    private sealed class AgentRow { public string AgentId { get; set; } = ""; public string DeviceName { get; set; } = ""; public string Store { get; set; } = ""; public string Kind { get; set; } = ""; public bool Active { get; set; } public bool AllowActivations { get; set; } public string? LastSeen { get; set; } public string? Version { get; set; } public string? AccessState { get; set; } }
    /// <summary>
    /// LeaseUntil and UpdatedAt keep the Iso string form, which the lease checks compare ordinally.
    /// </summary>
    private sealed class LookupRow { public long Id { get; set; } public string Store { get; set; } = ""; public string Portal { get; set; } = ""; public string QueryType { get; set; } = ""; public string QueryValue { get; set; } = ""; public string ScanMode { get; set; } = ""; public string RequestHash { get; set; } = ""; public string Status { get; set; } = ""; public string? ClaimedBy { get; set; } public string? LeaseUntil { get; set; } public int Percent { get; set; } public string? Stage { get; set; } public string? Message { get; set; } public string? ResultJson { get; set; } public string? ResultHash { get; set; } public string CreatedAt { get; set; } = ""; public string UpdatedAt { get; set; } = ""; }
    /// <summary>
    /// JSON columns default to "{}" or "[]", so parsing and Steps work before any agent report.
    /// </summary>
    private sealed class ActivationRow { public long Id { get; set; } public string Store { get; set; } = ""; public long LookupId { get; set; } public string RequestHash { get; set; } = ""; public string OfferApiId { get; set; } = ""; public string OfferName { get; set; } = ""; public string QueryType { get; set; } = ""; public string QueryValue { get; set; } = ""; public string Iccid { get; set; } = ""; public string ContactPhone { get; set; } = ""; public string ContactEmail { get; set; } = ""; public string PrivacyJson { get; set; } = "{}"; public string Status { get; set; } = ""; public string Stage { get; set; } = ""; public int Percent { get; set; } public string? Message { get; set; } public string? ClaimedBy { get; set; } public string? LeaseUntil { get; set; } public string ContextJson { get; set; } = "{}"; public string CompletedStepsJson { get; set; } = "[]"; public string? InflightStep { get; set; } public string? ExternalRef { get; set; } public long Version { get; set; } public string CreatedAt { get; set; } = ""; public string UpdatedAt { get; set; } = ""; }
    /// <summary>
    /// The allow-list of context keys stored from activation progress. Any other key is discarded.
    /// </summary>
    private static readonly string[] ContextKeys = ["customerId", "individualId", "contactId", "cartId", "cartItemId", "configurationId", "orderId", "orderHref", "offerApiId", "planApiId", "serviceabilityId", "actualTechnology", "billingAddressId", "orderActionId", "simFormatId", "deliveryItemId", "deliveryItemCid", "productId", "assignedMsisdn", "customerType", "signatureChoice", "approvalStatus", "signatureStatus"];
}
