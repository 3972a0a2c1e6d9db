/*
 * Keeps the state of the link with an external web site in one settings row (id 1) and keeps an
 * audit trail in site_sync_log. Pairing runs BeginPairing first, which stores a fresh token and
 * bumps link_version, and then PairingRequested or PairingFailed, and finally Resolve or
 * SetStatus. Each later step passes back the version it started from. link_version is the shared
 * guard: BeginPairing, Save, Unlink and a site change in SaveSettings all increment it, so older
 * in-flight calls fail in EnsureLink. Build separately reads products, stock and supplier price
 * lists into a validated snapshot, and RecordSend stores the outcome of a send.
 */
using System.Data;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

public sealed class SiteSyncStore
{
    /// <summary>
    /// Used as the Row default, in the no-row Settings fallback, and as the example in the
    /// SaveSettings validation message.
    /// </summary>
    public const string DefaultSiteUrl = "https://www.shop.example";

    /// <summary>
    /// Token is the decrypted plaintext, or null when it is absent or cannot be decrypted. Status
    /// can be "expired", which is computed on read and never stored.
    /// </summary>
    public sealed record Settings(
        string SiteUrl, string? DeviceName, string? LinkId, string? Token, string? TokenHash,
        string Status, string? PendingUntil, string? LinkedAt,
        bool AutoEnabled, int IntervalMinutes,
        long? LastRevision, string? LastSentAt, string? LastResult, string? LastError,
        int? LastProducts, int? LastStock, long LinkVersion, string? LastAttemptAt);

    /// <summary>
    /// Carries the JSON string serialized from Snapshot, so the byte size shown in Preview is
    /// measured on that exact string.
    /// </summary>
    public sealed record Built(SiteSyncSnapshot Snapshot, SiteSyncPreviewDto Preview, string Json);
    /// <summary>
    /// Column-mapped view of the single settings row. AutoEnabled is a long because the flag is
    /// stored as an integer and is turned into a bool by comparing it with 1.
    /// </summary>
    private sealed class Row
    {
        public long Id { get; set; }
        public string SiteUrl { get; set; } = DefaultSiteUrl;
        public string? DeviceName { get; set; }
        public string? LinkId { get; set; }
        public string? TokenProtected { get; set; }
        public string? TokenHash { get; set; }
        public string Status { get; set; } = "none";
        public string? PendingUntil { get; set; }
        public string? LinkedAt { get; set; }
        public long AutoEnabled { get; set; }
        public int IntervalMinutes { get; set; } = 30;
        public long? LastRevision { get; set; }
        public string? LastSentAt { get; set; }
        public string? LastResult { get; set; }
        public string? LastError { get; set; }
        public int? LastProducts { get; set; }
        public int? LastStock { get; set; }
        public long LinkVersion { get; set; } = 1;
        public string? LastAttemptAt { get; set; }
        public string UpdatedAt { get; set; } = "";
    }

    /// <summary>
    /// OperatorName is not a log column; it comes from the operators join in Log(int).
    /// </summary>
    private sealed class LogRow
    {
        public long Id { get; set; }
        public string At { get; set; } = "";
        public string Kind { get; set; } = "";
        public long? Revision { get; set; }
        public int? Products { get; set; }
        public int? Stock { get; set; }
        public int? StatusCode { get; set; }
        public string? Message { get; set; }
        public long? OperatorId { get; set; }
        public string? OperatorName { get; set; }
    }
    /// <summary>
    /// The query aliases columns to these property names. Quantity and Reserved are doubles and are
    /// floored into a whole available count in Build.
    /// </summary>
    private sealed class StockRow
    {
        public string Code { get; set; } = "";
        public long PriceCents { get; set; }
        public string Store { get; set; } = "";
        public double Quantity { get; set; }
        public double Reserved { get; set; }
    }
    /// <summary>
    /// PublicVatIncluded is nullable on purpose: null means the VAT basis of the public price is
    /// unverified, and Build excludes that row. SourceDate holds the first 10 characters of
    /// received_at.
    /// </summary>
    private sealed class CatalogRow
    {
        public long Id { get; set; }
        public long ListId { get; set; }
        public string Description { get; set; } = "";
        public string? Brand { get; set; }
        public long? SuggestedPriceCents { get; set; }
        public long? PublicVatIncluded { get; set; }
        public string? Availability { get; set; }
        public string SourceDate { get; set; } = "";
    }

    private readonly SqliteDatabase db; private readonly IClock clock; private readonly SecretBox secrets;
    public SiteSyncStore(SqliteDatabase db, IClock clock, SecretBox secrets) { this.db = db; this.clock = clock; this.secrets = secrets; }

    /// <summary>
    /// Uses a read connection and applies the same expiry derivation as Read.
    /// </summary>
    public Settings Get() => db.Read(c => Read(c));
    private Settings Read(IDbConnection c)
    {
        // Only row id 1 exists for this feature; any other ids are ignored.
        var r = c.QuerySingleOrDefault<Row>("SELECT * FROM site_sync_settings WHERE id = 1");
        // When no row has been created yet, the values match the Row defaults: status "none", a
        // 30-minute interval, auto off and link version 1.
        if (r is null) return new Settings(DefaultSiteUrl, null, null, null, null, "none", null, null, false, 30, null, null, null, null, null, null, 1, null);
        var status = r.Status;
        // A pending request whose deadline has passed is reported as "expired" while the stored
        // status stays "pending". The ordinal string comparison assumes stored timestamps and
        // Iso.Now share one format in which text order follows time order.
        if (status == "pending" && r.PendingUntil != null && string.CompareOrdinal(r.PendingUntil, Iso.Now(clock)) < 0) status = "expired";
        // Unprotect turns an unreadable token into null instead of throwing, so reading the
        // settings never fails on a bad stored token.
        return new Settings(r.SiteUrl, r.DeviceName, r.LinkId, Unprotect(r.TokenProtected), r.TokenHash, status,
            r.PendingUntil, r.LinkedAt, r.AutoEnabled == 1, r.IntervalMinutes, r.LastRevision, r.LastSentAt, r.LastResult, r.LastError,
            r.LastProducts, r.LastStock, r.LinkVersion, r.LastAttemptAt);
    }

    public void SaveSettings(SiteSyncSettingsRequest request, Principal principal)
    {
        // The permission check runs before any validation or database access.
        principal.Require(Permission.SettingsEdit);
        // A null or blank SiteUrl fails TryCreate. The URL is rejected unless it is absolute https
        // with no user info, query or fragment.
        if (!Uri.TryCreate(request.SiteUrl?.Trim(), UriKind.Absolute, out var parsed)
            || parsed.Scheme != "https" || parsed.UserInfo.Length > 0 || parsed.Query.Length > 0 || parsed.Fragment.Length > 0)
            throw new ValidationException("Indirizzo del sito non valido: serve un URL https senza credenziali (es. " + DefaultSiteUrl + ").");
        // The interval is clamped instead of rejected: 2 becomes 5 and 2000 becomes 1440.
        int interval = Math.Clamp(request.IntervalMinutes, 5, 1440);
        var now = Iso.Now(clock);
        db.InTransaction((c, t) =>
        {
            // Creates the row if it is missing, so the scalar read and the updates below always
            // find id 1.
            Ensure(c, t, now);
            var url = parsed.GetLeftPart(UriPartial.Path).TrimEnd('/');
            bool siteChanged = c.ExecuteScalar<string>("SELECT site_url FROM site_sync_settings WHERE id=1", transaction: t) != url;
            // Moving to another site invalidates the whole link: the token, the pending state and
            // the last-send figures are cleared, and the version bump makes calls still holding
            // the old version fail in EnsureLink.
            if (siteChanged) c.Execute(@"UPDATE site_sync_settings SET link_id=NULL,token_protected=NULL,token_hash=NULL,status='none',pending_until=NULL,linked_at=NULL,link_version=link_version+1,last_revision=NULL,last_sent_at=NULL,last_attempt_at=NULL,last_result=NULL,last_error=NULL,last_products=NULL,last_stock=NULL WHERE id=1", transaction: t);
            // Automatic sending is forced off when the site changed, because no approved link
            // remains. In that case the request's AutoEnabled is ignored.
            c.Execute("UPDATE site_sync_settings SET site_url = @url, auto_enabled = @auto, interval_minutes = @interval, updated_at = @now WHERE id = 1",
                new { url, auto = request.AutoEnabled && !siteChanged ? 1 : 0, interval, now }, t);
            // The log text reports the effective auto setting, not the one requested.
            Log(c, t, now, "settings", null, null, null, null,
                "Sito " + parsed.Host + ", invio automatico " + (request.AutoEnabled && !siteChanged ? "ogni " + interval + " minuti" : "disattivato"), principal.OperatorId);
        });
    }

    /// <summary>Pairing step 1: create and store the link token; the host sends it to the site and calls
    /// <see cref="PairingRequested"/>.</summary>
    public (string Token, string Hash, string Device, long Version, string SiteUrl) BeginPairing(string? deviceName, Principal principal)
    {
        principal.Require(Permission.SettingsEdit);
        // Falls back to a fixed workstation name when Clean yields null, then truncates to 100
        // characters.
        var name = StoreHelpers.Clean(deviceName) ?? "Server BELVINEX";
        if (name.Length > 100) name = name[..100];
        // Only the encrypted token and its SHA-256 hex are stored. The plaintext leaves this store
        // only in the returned tuple.
        var token = Tokens.NewToken();
        var hash = Tokens.Sha256Hex(token);
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            Ensure(c, t, now);
            // Clears any previous link and pending state, disables auto sending and bumps
            // link_version, which cancels concurrent pairing or send calls that hold the old
            // version.
            c.Execute("UPDATE site_sync_settings SET device_name = @name, link_id = NULL, token_protected = @tok, token_hash = @hash, status = 'none', pending_until = NULL, linked_at = NULL, link_version=link_version+1, auto_enabled=0, updated_at = @now WHERE id = 1",
                new { name, tok = Protect(token), hash, now }, t);
            // Re-read inside the same transaction to return the incremented version; the caller
            // must pass it as expectedVersion to PairingRequested or PairingFailed.
            var r = c.QuerySingle<Row>("SELECT * FROM site_sync_settings WHERE id=1", transaction: t);
            return (Token: token, Hash: hash, Device: name, Version: r.LinkVersion, SiteUrl: r.SiteUrl);
        }, writeTransaction: false);
    }

    public void PairingRequested(string linkId, int expiresInSeconds, Principal principal, long expectedVersion)
    {
        // Takes a DateTime rather than a string because the deadline is computed by adding
        // seconds.
        var now = clock.UtcNow;
        db.InTransaction((c, t) =>
        {
            // Fails if the row's link_version no longer equals the version returned by
            // BeginPairing.
            EnsureLink(c, t, expectedVersion);
            // The expiry is clamped to 60–3600 seconds: 30 gives one minute and 7200 gives one
            // hour.
            c.Execute("UPDATE site_sync_settings SET link_id = @id, status = 'pending', pending_until = @until, updated_at = @now WHERE id = 1",
                new { id = linkId, until = Iso.Format(now.AddSeconds(Math.Clamp(expiresInSeconds, 60, 3600))), now = Iso.Format(now) }, t);
            // The message uses the unclamped value with integer division, so 90 seconds reads as 1
            // minute.
            Log(c, t, Iso.Format(now), "pair", null, null, null, 201, $"Richiesta di collegamento inviata al sito (id {linkId}); approvare dal pannello amministratore del sito entro {expiresInSeconds / 60} minuti", principal.OperatorId);
        });
    }

    public void PairingFailed(int statusCode, string message, Principal principal, long expectedVersion)
    {
        var now = Iso.Now(clock);
        db.InTransaction((c, t) =>
        {
            EnsureLink(c, t, expectedVersion);
            // Only the link id and pending state are cleared. The token and link_version from
            // BeginPairing stay, so no version bump happens here.
            c.Execute("UPDATE site_sync_settings SET status = 'none', link_id = NULL, pending_until = NULL, updated_at = @now WHERE id = 1", new { now }, t);
            Log(c, t, now, "error", null, null, null, statusCode, "Collegamento non riuscito: " + message, principal.OperatorId);
        });
    }

    /// <summary>
    /// Pairing requested to the site: stores the site, the workstation name and the link id the
    /// site returned, with a new local token; any earlier link is dropped. When the site refused
    /// (no link id) the stored link stays as it was.
    /// </summary>
    public void Save(string? linkId, string siteUrl, string deviceName)
    {
        // A null link id leaves the stored row unchanged.
        if (linkId is null) return;
        var token = Tokens.NewToken();
        var now = Iso.Now(clock);
        db.InTransaction((c, t) =>
        {
            Ensure(c, t, now);
            // pending_until is left null, so Read never reports this pending request as expired.
            // The version bump invalidates any earlier in-flight calls.
            c.Execute("UPDATE site_sync_settings SET site_url = @siteUrl, device_name = @deviceName, link_id = @linkId, token_protected = @tok, token_hash = @hash, status = 'pending', pending_until = NULL, linked_at = NULL, link_version = link_version + 1, auto_enabled = 0, updated_at = @now WHERE id = 1",
                new { siteUrl, deviceName, linkId, tok = Protect(token), hash = Tokens.Sha256Hex(token), now }, t);
        });
    }

    /// <summary>Adopts the link version the site assigned to the pending request.</summary>
    public void BindLinkVersion(long version) => db.InTransaction((c, t) =>
        c.Execute("UPDATE site_sync_settings SET link_version = @version, updated_at = @now WHERE id = 1", new { version, now = Iso.Now(clock) }, t));

    /// <summary>
    /// The site's answer to the pending request: approved with its token, or refused. A request
    /// replaced meanwhile (other link id or version) is refused with ConcurrencyException.
    /// </summary>
    public void Resolve(bool approved, string? token, string? linkId, string? deviceName, string? expectedLinkId, long expectedVersion, long newVersion)
    {
        // Resolve is guarded twice: both link_version and link_id must still match what the caller
        // saw.
        var now = Iso.Now(clock);
        db.InTransaction((c, t) =>
        {
            EnsureLink(c, t, expectedVersion);
            // A null expectedLinkId matches only a null stored link id.
            if (c.ExecuteScalar<string?>("SELECT link_id FROM site_sync_settings WHERE id = 1", transaction: t) != expectedLinkId)
                throw new ConcurrencyException("Collegamento modificato durante la richiesta: aggiornare lo stato.");
            // COALESCE keeps the stored device name when none is given and keeps the first
            // linked_at on re-approval. A newVersion of 0 or less keeps the current version.
            if (approved)
                c.Execute("UPDATE site_sync_settings SET link_id = @linkId, device_name = COALESCE(@deviceName, device_name), token_protected = @tok, token_hash = @hash, status = 'approved', pending_until = NULL, linked_at = COALESCE(linked_at, @now), link_version = CASE WHEN @newVersion > 0 THEN @newVersion ELSE link_version END, updated_at = @now WHERE id = 1",
                    new { linkId, deviceName, tok = Protect(token!), hash = Tokens.Sha256Hex(token!), newVersion, now }, t);
            else
                c.Execute("UPDATE site_sync_settings SET status = 'none', link_id = NULL, pending_until = NULL, updated_at = @now WHERE id = 1", new { now }, t);
            // The answer comes from the site, so no operator id is logged.
            Log(c, t, now, approved ? "approved" : "error", null, null, null, null,
                approved ? "Collegamento approvato dal sito" : "Collegamento non approvato dal sito", null);
        });
    }

    /// <summary>
    /// When expectedVersion is null, the version check is skipped.
    /// </summary>
    public void SetStatus(string status, long? operatorId, string? message = null, int? statusCode = null, long? expectedVersion = null)
    {
        var now = Iso.Now(clock);
        db.InTransaction((c, t) =>
        {
            // EnsureLink runs before Ensure: with a version expected and no row yet, the null
            // current version differs from it and the call throws.
            EnsureLink(c, t, expectedVersion);
            Ensure(c, t, now);
            // linked_at is set only on the first switch to "approved" and is never cleared here.
            c.Execute("UPDATE site_sync_settings SET status = @status, linked_at = CASE WHEN @status = 'approved' THEN COALESCE(linked_at, @now) ELSE linked_at END, updated_at = @now WHERE id = 1",
                new { status, now }, t);
            // A log entry is written only when a message is given; any status other than
            // "approved" is logged as an error.
            if (message != null) Log(c, t, now, status == "approved" ? "approved" : "error", null, null, null, statusCode, message, operatorId);
        });
    }

    /// <summary>
    /// Unlinking keeps the site URL, the interval and the last-send figures. It clears the token
    /// and link state, disables auto sending and bumps the version.
    /// </summary>
    public void Unlink(Principal principal)
    {
        principal.Require(Permission.SettingsEdit);
        var now = Iso.Now(clock);
        db.InTransaction((c, t) =>
        {
            Ensure(c, t, now);
            c.Execute("UPDATE site_sync_settings SET link_id = NULL, token_protected = NULL, token_hash = NULL, status = 'none', pending_until = NULL, linked_at = NULL, auto_enabled = 0, link_version=link_version+1, updated_at = @now WHERE id = 1", new { now }, t);
            Log(c, t, now, "unlink", null, null, null, null, "Collegamento rimosso dal gestionale (sul sito va revocato dal pannello amministratore)", principal.OperatorId);
        });
    }

    public void RecordSend(long revision, int products, int stock, int statusCode, bool ok, string message, long? operatorId, long expectedVersion)
    {
        var now = Iso.Now(clock);
        db.InTransaction((c, t) =>
        {
            EnsureLink(c, t, expectedVersion);
            Ensure(c, t, now);
            // last_attempt_at is written on every call, successful or not.
            c.Execute("UPDATE site_sync_settings SET last_attempt_at=@now WHERE id=1",new{now},t);
            // Success replaces all last-send fields and clears last_error. Failure only sets
            // last_error, so the last good revision and time remain visible.
            if (ok)
                c.Execute("UPDATE site_sync_settings SET last_revision = @revision, last_sent_at = @now, last_result = @message, last_error = NULL, last_products = @products, last_stock = @stock, updated_at = @now WHERE id = 1",
                    new { revision, now, message, products, stock }, t);
            else
                c.Execute("UPDATE site_sync_settings SET last_error = @message, updated_at = @now WHERE id = 1", new { message, now }, t);
            Log(c, t, now, ok ? "send" : "error", revision, products, stock, statusCode, message, operatorId);
        });
    }

    /// <summary>
    /// Returns the newest entries first, up to limit. The LEFT JOIN keeps entries with no operator
    /// id or an unknown one, giving them a null name.
    /// </summary>
    public IReadOnlyList<SiteSyncLogDto> Log(int limit = 30) => db.Read(c =>
        c.Query<LogRow>("SELECT l.*, o.display_name operator_name FROM site_sync_log l LEFT JOIN operators o ON o.id = l.operator_id ORDER BY l.id DESC LIMIT @limit", new { limit })
         .Select(r => new SiteSyncLogDto(r.Id, r.At, r.Kind, r.Revision, r.Products, r.Stock, r.StatusCode, r.Message, r.OperatorName)).ToList());

    /// <summary>Assembles and validates the snapshot that will be sent, and describes it for the preview
    /// screen. This is the exact compliance guarantee: previewing never transmits anything.</summary>
    public Built Build()
    {
        // One instant is used both for the revision stamp and for validation, so the two agree.
        var instant = clock.UtcNow;
        var (revision, stamp) = SiteSyncValidator.Stamp(instant);
        // Warnings are informational; blocking conditions are collected separately in problems
        // further down.
        var warnings = new List<string>();
        // Giacenze: una riga per codice+negozio; reserved riduce la
        // disponibilità esposta.
        var stock = new List<SiteSyncStock>();
        var products = new List<SiteSyncProduct>();
        // Written inside the db.Read lambda and read after it returns.
        int published = 0, withoutPrice = 0, clamped = 0;
        db.Read(c =>
        {
            // Only products that are active, published to the web and stock-managed are read.
            // Ordering by code and site makes the stock list deterministic.
            var rows = c.Query<StockRow>(@"SELECT p.code Code, p.price_cents PriceCents, sl.site_code Store, sl.quantity Quantity, sl.reserved Reserved
                FROM products p JOIN stock_levels sl ON sl.product_id = p.id WHERE p.active = 1 AND p.publish_web = 1 AND p.manage_stock = 1 ORDER BY p.code, sl.site_code");
            // This counts published active products whether or not they manage stock, so it can
            // exceed the number of distinct codes in the stock list.
            published = (int)c.ExecuteScalar<long>("SELECT COUNT(*) FROM products WHERE active = 1 AND publish_web = 1");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in rows)
            {
                // Rows are skipped for an invalid store code or a code over 100 characters. The
                // first row for each code and store pair wins, and later duplicates are skipped.
                if (!SiteCodes.IsValid(r.Store) || r.Code.Length > 100 || !seen.Add(r.Code + "|" + r.Store)) continue;
                // Reserved units are subtracted and fractions dropped: 5.7 − 1 gives 4. A result
                // of 1 − 3 = −2 is sent as 0 and counted in clamped.
                double available = Math.Floor(r.Quantity - r.Reserved);
                if (available < 0) { clamped++; available = 0; }
                // A missing price does not exclude the row. It is counted, and that count later
                // adds a problem.
                if (r.PriceCents <= 0) withoutPrice++;
                stock.Add(new SiteSyncStock(r.Code, r.PriceCents, r.Store, (long)available));
            }
            // Only items no longer needing review, in lists with status "pubblicato" and no
            // original_bytes, are read. The newest lists come first.
            var catalogRows = c.Query<CatalogRow>(@"SELECT i.id Id, l.id ListId, i.description Description, i.brand Brand, i.suggested_price_cents SuggestedPriceCents, i.public_vat_included PublicVatIncluded, i.availability Availability, substr(l.received_at,1,10) SourceDate
                FROM supplier_price_items i JOIN supplier_price_lists l ON l.id = i.price_list_id WHERE l.status = 'pubblicato' AND i.needs_review=0 AND l.original_bytes IS NULL ORDER BY l.received_at DESC, i.id");
            var used = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in catalogRows)
            {
                // A null suggested price becomes 0, so the price check below excludes it.
                var price = r.SuggestedPriceCents ?? 0; var desc = PortalText.NormalizeSpaces(r.Description);
                // Checks run in order (VAT basis, then price, then description length), and each
                // excluded row gets only the first matching warning.
                if (!r.PublicVatIncluded.HasValue) { warnings.Add($"Listino {r.ListId} riga {r.Id}: base IVA del prezzo pubblico non verificata, esclusa."); continue; }
                if (price <= 0) { warnings.Add($"Listino {r.ListId} riga {r.Id}: senza prezzo, esclusa."); continue; }
                if (desc.Length < 6) { warnings.Add($"Listino {r.ListId} riga {r.Id}: descrizione troppo corta, esclusa."); continue; }
                if (desc.Length > 400) desc = desc[..400];
                // The key combines list id and item id, so a repeated row from the query is added
                // once.
                var key = $"listino-{r.ListId}-{r.Id}"; if (!used.Add(key)) continue;
                var brand = (r.Brand ?? "").Trim(); if (brand.Length > 60) brand = brand[..60];
                // Availability text containing "arriv" in any case marks the item as incoming;
                // anything else, including null, is listed.
                var status = r.Availability is not null && r.Availability.Contains("arriv", StringComparison.OrdinalIgnoreCase) ? "incoming" : "listed";
                // I campi spec non sono estratti oggi: nessun dato inventato. Compatibilità e classi restano
                // sempre non verificati finché non esiste una fonte strutturata dichiarata dal fornitore.
                var normalized = PortalText.NormalizeSpaces(brand + " " + desc);
                // The search text is brand plus description with spaces normalized, capped at 400
                // characters. A stored 1 sets the VAT-included flag, and any other non-null value
                // clears it.
                products.Add(new SiteSyncProduct(key, brand, desc, "", price, r.PublicVatIncluded == 1, Array.Empty<string>(), Array.Empty<string>(), normalized.Length > 400 ? normalized[..400] : normalized, r.SourceDate, status, Array.Empty<string>(), false));
            }
            // db.Read needs a result; the value is discarded.
            return 0;
        });
        if (clamped > 0) warnings.Add($"{clamped} giacenze negative inviate come 0 (da sistemare con un inventario).");
        if (withoutPrice > 0) warnings.Add($"{withoutPrice} articoli pubblicati senza prezzo di vendita valido: invio bloccato.");
        if (published == 0) warnings.Add("Nessun articolo con «Pubblica sul sito»: la lista giacenze del sito sarà vuota.");
        if (products.Count == 0) warnings.Add("Nessun listino fornitore pubblicato con prezzo pubblico e base IVA verificati: catalogo rivenditore segnalato come non pronto (catalogReady=false).");
        // The catalog is flagged ready exactly when at least one supplier product passed the
        // checks.
        var snapshot = new SiteSyncSnapshot(revision, stamp, products.Count > 0, products, stock);
        var json = SiteSyncValidator.Serialize(snapshot);
        // The snapshot object and its serialized JSON are both validated, so problems can come
        // from either form.
        var problems = SiteSyncValidator.Validate(snapshot, instant).Concat(SiteSyncValidator.ValidateSerialized(json)).ToList();
        if (withoutPrice > 0) problems.Add("Articoli pubblicati senza prezzo valido: correggerli o revocare la pubblicazione.");
        // An empty stock list is always reported as a problem, even when the catalog has products.
        if (stock.Count == 0) problems.Add("Nessuna giacenza pubblicabile: invio bloccato per non azzerare il sito involontariamente.");
        var preview = new SiteSyncPreviewDto(products.Count, stock.Count, published, withoutPrice, clamped, snapshot.CatalogReady,
            System.Text.Encoding.UTF8.GetByteCount(json), warnings, problems);
        return new Built(snapshot, preview, json);
    }

    /// <summary>
    /// Optimistic concurrency check shared by the pairing, resolve, status and send steps. A null
    /// expectation skips it, and a mismatch throws ConcurrencyException inside the transaction.
    /// </summary>
    private static void EnsureLink(IDbConnection c, IDbTransaction t, long? expectedVersion)
    {
        if (expectedVersion is { } expected)
        {
            var current = c.ExecuteScalar<long?>("SELECT link_version FROM site_sync_settings WHERE id=1", transaction: t);
            if (current != expected) throw new ConcurrencyException("Collegamento modificato durante la richiesta: aggiornare lo stato.");
        }
    }
    /// <summary>
    /// INSERT OR IGNORE leaves an existing row untouched; a new row gets only id and updated_at,
    /// with all other columns at their table defaults.
    /// </summary>
    private static void Ensure(IDbConnection c, IDbTransaction t, string now) => c.Execute("INSERT OR IGNORE INTO site_sync_settings(id, updated_at) VALUES (1, @now)", new { now }, t);
    /// <summary>
    /// Writes in the caller's transaction, so the log entry is kept or discarded together with the
    /// settings change.
    /// </summary>
    private static void Log(IDbConnection c, IDbTransaction t, string now, string kind, long? revision, int? products, int? stock, int? statusCode, string? message, long? operatorId) =>
        c.Execute("INSERT INTO site_sync_log(at, kind, revision, products, stock, status_code, message, operator_id) VALUES (@now, @kind, @revision, @products, @stock, @statusCode, @message, @operatorId)",
            new { now, kind, revision, products, stock, statusCode, message, operatorId }, t);
    /// <summary>
    /// Stored as base64 nonce, a colon, then base64 ciphertext. Base64 never contains ':', so
    /// Unprotect can split on it.
    /// </summary>
    private string Protect(string token) { var (cipher,nonce)=secrets.Encrypt(token); return Convert.ToBase64String(nonce)+":"+Convert.ToBase64String(cipher); }
    /// <summary>
    /// Returns null for an empty value, a value without exactly two parts, bad base64 or a failed
    /// decryption, so Settings.Token can be null while token_hash is still set.
    /// </summary>
    private string? Unprotect(string? protectedValue)
    {
        if (string.IsNullOrEmpty(protectedValue)) return null;
        var parts = protectedValue.Split(':');
        if (parts.Length != 2) return null;
        try { return secrets.Decrypt(Convert.FromBase64String(parts[1]), Convert.FromBase64String(parts[0])); }
        catch (Exception) { return null; }
    }
}
