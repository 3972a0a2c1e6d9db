/*
 * Keeps a persistent SQLite queue of print jobs. A job is inserted as 'in_coda'. A terminal claims
 * it, which moves it to 'in_stampa' with a random claim token and a five-minute lease. Complete
 * closes it when that terminal sends back the token. Expire marks lapsed leases as 'incerto'
 * whenever Claim or ListPage runs, and 'incerto' or 'errore' jobs then need Reconcile or Retry
 * with a written reason. Each job change goes through Record inside the transaction, and the
 * resulting change events reach the notifier only after the transaction returns.
 */
using System.Security.Cryptography;
using System.Text;
using System.Data;
using System.Text.Json;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

/// <summary>Coda stampa persistente e riconciliabile per ricevute non fiscali ed etichette.</summary>
public sealed class PrintStore
{
    /// <summary>
    /// Lease length added to the clock's UtcNow at each claim; a job still 'in_stampa' after that
    /// instant is turned into 'incerto' by Expire.
    /// </summary>
    public static readonly TimeSpan ClaimDuration = TimeSpan.FromMinutes(5);
    private readonly SqliteDatabase _db;
    private readonly IClock _clock;
    /// <summary>
    /// Receives ChangeEvents only after InTransaction has returned, so listeners are told about
    /// rows that the transaction has already written.
    /// </summary>
    private readonly IChangeNotifier _notifier;

    public PrintStore(SqliteDatabase db, IClock clock, IChangeNotifier notifier)
    {
        _db = db; _clock = clock; _notifier = notifier;
    }

    public IReadOnlyList<LabelDestinationDto> LabelDestinations(Principal principal)
    {
        principal.Require(Permission.PrintManage);
        return _db.Read(c => c.Query<LabelDestinationDto>(
            "SELECT t.id AS TerminalId,t.name AS TerminalName,t.site_code AS SiteCode,p.printer_name AS PrinterName\r\n" +
            "            FROM terminals t JOIN printer_preferences p ON p.terminal_id=t.id\r\n" +
            "            WHERE t.status='approved' AND p.document_kind='etichetta_prodotto' AND trim(p.printer_name)<>''\r\n" +
            "            AND (@admin OR t.site_code=@site) ORDER BY t.site_code,t.name",
            new { admin = principal.IsAdmin, site = principal.SiteCode }).ToList());
    }

    /// <summary>
    /// Idempotent per operator and requestId. Replaying the same request returns the stored job and
    /// publishes nothing, while reusing the id for a different label is rejected.
    /// </summary>
    public PrintJobDto EnqueueProductLabel(ProductLabelRequest request, Principal principal, Actor actor)
    {
        principal.Require(Permission.PrintManage);
        principal.Require(Permission.SalesCreate);
        // Accepted ranges are a parseable GUID, a positive product id, a positive expected version
        // and 1 to 50 copies.
        if (!Guid.TryParse(request.RequestId, out var requestGuid) || request.ProductId <= 0
            || request.ExpectedProductVersion <= 0 || request.Copies is < 1 or > 50)
        {
            throw new ValidationException("Richiesta etichetta non valida.");
        }
        // Format "N" gives 32 hex digits without dashes, so different spellings of the same GUID
        // match the requestId stored in earlier payloads.
        var requestId = requestGuid.ToString("N");
        var now = Iso.Now(_clock);
        var tx = _db.InTransaction((c, t) =>
        {
            // The json_valid guard turns a malformed payload into an empty object, so json_extract
            // yields no match for it instead of failing the query. ORDER BY id picks the earliest
            // job if several match.
            var existing = c.QueryFirstOrDefault<PrintJob>(
                "SELECT * FROM print_jobs WHERE kind='etichetta_prodotto' AND created_by=@op\r\n                AND json_extract(CASE WHEN json_valid(payload_json) THEN payload_json ELSE '{}' END,'$.requestId')=@requestId ORDER BY id LIMIT 1",
                new { op = principal.OperatorId, requestId }, t);
            if (existing is not null)
            {
                // A replayed id still has to pass the site check before the stored job is
                // returned.
                principal.RequireSite(existing.SiteCode);
                using var payload = JsonDocument.Parse(existing.PayloadJson);
                var root = payload.RootElement;
                if (root.GetProperty("productId").GetInt64() != request.ProductId
                    || root.GetProperty("productVersion").GetInt64() != request.ExpectedProductVersion
                    || existing.TerminalId != request.TerminalId || existing.Copies != request.Copies)
                {
                    throw new ConcurrencyException("Identificativo già usato per un'altra etichetta.");
                }
                return (Dto(existing), (ChangeEvent?)null);
            }
            var terminal = c.QuerySingleOrDefault<Terminal>("SELECT * FROM terminals WHERE id=@id", new { id = request.TerminalId }, t)
                ?? throw new NotFoundException("Postazione non trovata.");
            var site = terminal.SiteCode ?? throw new ValidationException("Sede postazione assente.");
            principal.RequireSite(site);
            // The site argument is the terminal's own site, so this call effectively checks that
            // the terminal is approved.
            RequireTerminal(c, t, request.TerminalId, site);
            // The printer name is copied into the job, and ClaimLabel later refuses any other
            // printer for it.
            var terminalPrinter = c.QuerySingleOrDefault<string>(
                "SELECT printer_name FROM printer_preferences WHERE terminal_id=@id AND document_kind='etichetta_prodotto'",
                new { id = request.TerminalId }, t);
            if (string.IsNullOrWhiteSpace(terminalPrinter))
            {
                throw new ValidationException("Configura la stampante etichette sulla postazione Windows.");
            }
            // Only active products qualify. The version is read separately and compared with the
            // caller's, so a product edited since the user saw it causes a version error instead
            // of printing stale data.
            var product = c.QuerySingleOrDefault<QueuedProductLabel>(
                "SELECT code,description,price_cents AS PriceCents,barcode FROM products WHERE id=@id AND active=1",
                new { id = request.ProductId }, t) ?? throw new NotFoundException("Articolo attivo non trovato.");
            var version = c.ExecuteScalar<long>("SELECT version FROM products WHERE id=@id", new { id = request.ProductId }, t);
            StoreHelpers.EnsureVersion(request.ExpectedProductVersion, version, "L'articolo");
            // The payload is a snapshot of the product at enqueue time. Later price or description
            // changes do not alter queued labels.
            var payloadJson = JsonSerializer.Serialize(new
            {
                requestId,
                productId = request.ProductId,
                productVersion = version,
                code = product.Code,
                description = product.Description,
                priceCents = product.PriceCents,
                barcode = product.Barcode
            }, LabelJson);
            // last_insert_rowid in the same command returns the new job id. The job is then
            // reloaded by Get so the DTO carries database defaults such as version.
            var id = c.ExecuteScalar<long>(
                "INSERT INTO print_jobs(site_code,terminal_id,kind,payload_json,printer_name,copies,status,created_by,created_at,updated_at)\r\n                VALUES(@site,@terminal,'etichetta_prodotto',@payload,@printer,@copies,'in_coda',@op,@now,@now); SELECT last_insert_rowid();",
                new
                {
                    site,
                    terminal = request.TerminalId,
                    payload = payloadJson,
                    printer = terminalPrinter,
                    copies = request.Copies,
                    op = principal.OperatorId,
                    now
                }, t);
            var job = Get(c, t, id);
            return (Dto(job), Record(c, t, job, actor, now, "create"));
        }, write: true);
        // Publishes only on first creation; a replayed request produces no event.
        if (tx.Item2 is not null) _notifier.Publish(tx.Item2);
        return tx.Item1;
    }

    /// <summary>
    /// The claim token is included only when includeToken is true, which only the two claim paths
    /// set, so other listings never expose it.
    /// </summary>
    private static PrintJobDto Dto(PrintJob j, bool includeToken = false)
        => new(j.Id, j.SiteCode, j.TerminalId, j.Kind, j.PayloadJson, j.PrinterName, j.Copies, j.Status, j.ErrorMessage,
            j.Attempts, j.CreatedAt, j.UpdatedAt, j.Version, includeToken ? j.ClaimToken : null, j.LeaseExpiresAt);

    public PrintJobDto Enqueue(PrintJobCreateRequest r, Principal principal, Actor actor)
    {
        principal.Require(Permission.PrintManage);
        principal.RequireSite(r.SiteCode);
        // Site and kind must come from the fixed lists and copies must be 1 to 50. The payload is
        // required, with 200000 passed as its limit.
        new Validator().OneOf(r.SiteCode, SiteCodes.All, "Sede").OneOf(r.Kind, PrintJobKinds.All, "Tipo stampa")
            .Must(r.Copies is >= 1 and <= 50, "Copie: da 1 a 50.").Require(r.PayloadJson, "Contenuto", 200000).ThrowIfInvalid();
        // Fiscal receipts are refused here even though the kind check above accepts them.
        if (r.Kind == "scontrino_fiscale")
        {
            throw new ValidationException("Usare il registro fiscale della vendita.");
        }
        var now = Iso.Now(_clock);
        var tx = _db.InTransaction((c, t) =>
        {
            // TerminalId is optional. A job without one can be taken by any approved terminal of
            // the site, because Claim also matches terminal_id IS NULL.
            if (r.TerminalId is { } id)
            {
                RequireTerminal(c, t, id, r.SiteCode);
            }
            var createdId = c.ExecuteScalar<long>(
                "INSERT INTO print_jobs(site_code,terminal_id,kind,payload_json,printer_name,copies,status,created_by,created_at,updated_at)\r\n                VALUES(@SiteCode,@TerminalId,@Kind,@PayloadJson,@printer,@Copies,'in_coda',@op,@now,@now); SELECT last_insert_rowid();",
                new { r.SiteCode, r.TerminalId, r.Kind, r.PayloadJson, r.Copies,
                    printer = StoreHelpers.Clean(r.PrinterName), op = principal.OperatorId, now }, t);
            var job = Get(c, t, createdId);
            return (Dto(job), Record(c, t, job, actor, now, "create"));
        }, write: true);
        // Published unconditionally because a created job always yields an event.
        _notifier.Publish(tx.Item2);
        return tx.Item1;
    }

    /// <summary>Presa separata dal bridge Windows: gli invii fiscali restano bloccati fino alla
    /// certificazione hardware del driver.</summary>
    public PrintJobDto ClaimLabel(long id, PrintLabelClaimRequest request, long terminalId, Principal principal, Actor actor)
    {
        // Claims a specific queued label for the calling terminal. The order of checks is site,
        // terminal, version, kind, status, target terminal and then printer, and the caller's
        // expected version must equal the stored one.
        principal.Require(Permission.PrintManage);
        new Validator().Require(request.PrinterName, "Stampante", 500).Must(request.ExpectedVersion > 0, "Versione richiesta.").ThrowIfInvalid();
        var now = Iso.Now(_clock);
        var tx = _db.InTransaction((c, t) =>
        {
            var job = Get(c, t, id);
            principal.RequireSite(job.SiteCode);
            RequireTerminal(c, t, terminalId, job.SiteCode);
            StoreHelpers.EnsureVersion(request.ExpectedVersion, job.Version, "Il lavoro di stampa");
            if (job.Kind is not ("etichetta_prodotto" or "etichetta_riparazione"))
            {
                throw new ValidationException("Seleziona un'etichetta non fiscale.");
            }
            // Only queued jobs can be claimed, so a second claim on the same job fails and the
            // message warns against printing again.
            if (job.Status != "in_coda")
            {
                throw new ConcurrencyException("Il lavoro è già preso in carico o concluso. Non ripetere la stampa.");
            }
            // A job aimed at another terminal is refused. An untargeted job becomes bound to this
            // terminal by the update below.
            if (job.TerminalId is { } requestedTerminal && requestedTerminal != terminalId)
            {
                throw new ForbiddenException("La richiesta è destinata a un'altra postazione.");
            }
            // The name is trimmed before comparing. A job stored without a printer accepts
            // whatever printer the caller names.
            var printer = request.PrinterName.Trim();
            if (job.PrinterName is not null && job.PrinterName != printer)
            {
                throw new ValidationException("La stampante selezionata non coincide con la destinazione della richiesta.");
            }
            // Increments attempts and version, stores a fresh token of 32 random bytes as 64 hex
            // characters, and sets the lease to now plus ClaimDuration. Example: claimed at 10:00
            // UTC, it becomes eligible for Expire from 10:05.
            c.Execute(
                "UPDATE print_jobs SET status='in_stampa',terminal_id=@terminalId,printer_name=@printer,\r\n                attempts=attempts+1,version=version+1,claim_token=@token,lease_expires_at=@expires,updated_at=@now WHERE id=@id",
                new { terminalId, printer, token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
                    expires = Iso.Format(_clock.UtcNow + ClaimDuration), now, id }, t);
            job = Get(c, t, id);
            // The token is returned only to this claimant, and Complete requires it.
            return (Dto(job, true), Record(c, t, job, actor, now, "claim"));
        }, write: true);
        _notifier.Publish(tx.Item2);
        return tx.Item1;
    }

    /// <summary>
    /// Polling entry for a terminal. Stale leases of the site are expired first, then the oldest
    /// queued non-fiscal job aimed at this terminal or at none is claimed. Returns null when
    /// nothing is queued.
    /// </summary>
    public PrintJobDto? Claim(string siteCode, long terminalId)
    {
        var now = Iso.Now(_clock);
        var tx = _db.InTransaction((c, t) =>
        {
            RequireTerminal(c, t, terminalId, siteCode);
            var expired = Expire(c, t, siteCode, now);
            // Le etichette non fiscali possono essere accodate senza scegliere subito la postazione finale.
            var job = c.QueryFirstOrDefault<PrintJob>(
                "SELECT * FROM print_jobs WHERE site_code=@siteCode\r\n                AND (terminal_id=@terminalId OR terminal_id IS NULL) AND kind<>'scontrino_fiscale' AND status='in_coda' ORDER BY id LIMIT 1",
                new { siteCode, terminalId }, t);
            // Even with no job to hand out, the expiry events are still returned so they get
            // published.
            if (job is null)
            {
                return ((PrintJobDto?)null, expired);
            }
            c.Execute(
                "UPDATE print_jobs SET status='in_stampa',terminal_id=@terminalId,attempts=attempts+1,version=version+1,\r\n                claim_token=@token,lease_expires_at=@expires,updated_at=@now WHERE id=@id",
                new { terminalId, token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
                    expires = Iso.Format(_clock.UtcNow + ClaimDuration), now, id = job.Id }, t);
            job = Get(c, t, job.Id);
            // Recorded with a system-side actor that has no operator, only the terminal and site.
            expired.Add(Record(c, t, job, new Actor(null, terminalId, siteCode), now, "claim"));
            return (Dto(job, true), expired);
        }, write: true);
        Publish(tx.Item2);
        return tx.Item1;
    }

    /// <summary>
    /// Accepts a final result from the terminal holding the claim. Allowed results are completed,
    /// error or cancelled.
    /// </summary>
    public PrintJobDto Complete(long id, PrintJobResultRequest r, Actor actor)
    {
        if (r.Status is not ("completato" or "errore" or "annullato"))
        {
            throw new ValidationException("Esito stampa non valido.");
        }
        var now = Iso.Now(_clock);
        var tx = _db.InTransaction((c, t) =>
        {
            var job = Get(c, t, id);
            // An actor without a terminal id, or a different terminal from the one stored on the
            // job, is rejected.
            if (actor.TerminalId is not { } terminalId || job.TerminalId != terminalId)
            {
                throw new ForbiddenException("L'esito può essere riferito solo dalla postazione che ha preso in carico il lavoro.");
            }
            RequireTerminal(c, t, terminalId, job.SiteCode);
            NonFiscal(job);
            // The token must equal the current one. Reconcile and Retry clear it, so a late report
            // after either of them fails here.
            if (string.IsNullOrEmpty(r.ClaimToken) || job.ClaimToken is null || !TokenEquals(job.ClaimToken, r.ClaimToken))
            {
                throw new ConcurrencyException("Identificativo di presa in carico assente o superato. Non ripetere la stampa; verificare la coda.");
            }
            var error = StoreHelpers.Clean(r.ErrorMessage);
            // An exact repeat of an already recorded result returns without an event, so a
            // terminal can resend safely. Any different outcome is refused.
            if (job.Status is "completato" or "errore" or "annullato")
            {
                if (job.Status == r.Status && job.ErrorMessage == error)
                {
                    return (Dto(job), null);
                }
                throw new ConcurrencyException("L'esito è già registrato e non può essere riscritto.");
            }
            // 'incerto' is accepted too, because Expire keeps the token, so a confirmation that
            // arrives after the lease lapsed can still settle the job.
            if (job.Status is not ("in_stampa" or "incerto"))
            {
                throw new ConcurrencyException("Il lavoro non è preso in carico.");
            }
            c.Execute("UPDATE print_jobs SET status=@Status,error_message=@error,lease_expires_at=NULL,version=version+1,updated_at=@now WHERE id=@id",
                new { r.Status, error, now, id }, t);
            job = Get(c, t, id);
            return (Dto(job), Record(c, t, job, actor, now, "result", error));
        }, write: true);
        if (tx.Item2 is not null) _notifier.Publish(tx.Item2);
        return tx.Item1;
    }

    /// <summary>
    /// Manual settlement by an operator with a reason, guarded by the job's version.
    /// </summary>
    public PrintJobDto Reconcile(long id, PrintJobReconcileRequest r, Principal principal, Actor actor)
    {
        principal.Require(Permission.PrintManage);
        Reason(r.Reason);
        if (r.Status is not ("completato" or "annullato"))
        {
            throw new ValidationException("Scegli invio verificato oppure annullamento.");
        }
        return Change(id, r.ExpectedVersion, principal, actor, "reconcile", r.Reason, (c, t, job, now) =>
        {
            // Una coda accidentalmente storica non deve ripetere lo stesso lavoro su più postazioni.
            if (job.Status is not ("incerto" or "errore"))
            {
                // Allowed moves are from 'incerto' or 'errore' to completed or cancelled, and from
                // 'in_coda' only to cancelled. 'in_stampa' is refused while a terminal holds it,
                // and so is any closed job.
                if (job.Status != "in_coda" || r.Status != "annullato")
                {
                    throw new ConcurrencyException("Il lavoro non richiede riconciliazione. Aggiorna l'elenco; una presa in carico attiva non può essere annullata da qui.");
                }
            }
            // Clearing the token means the previous claimant can no longer report a result for
            // this job.
            c.Execute("UPDATE print_jobs SET status=@Status,error_message=@reason,claim_token=NULL,lease_expires_at=NULL,version=version+1,updated_at=@now WHERE id=@id",
                new { r.Status, reason = r.Reason.Trim(), now, id }, t);
        });
    }

    /// <summary>
    /// Requeues a job that ended in error or was cancelled. 'incerto' must be reconciled first and
    /// completed jobs cannot be requeued. Attempts are kept.
    /// </summary>
    public PrintJobDto Retry(long id, PrintJobRetryRequest r, Principal principal, Actor actor)
    {
        principal.Require(Permission.PrintManage);
        Reason(r.Reason);
        return Change(id, r.ExpectedVersion, principal, actor, "retry", r.Reason, (c, t, job, now) =>
        {
            if (job.Status is not ("errore" or "annullato"))
            {
                throw new ConcurrencyException("Prima di riaccodare un esito incerto, verifica stampante e postazione e riconcilia il tentativo precedente.");
            }
            // A terminal binding survives the requeue, so that terminal must still be approved and
            // belong to the job's site.
            if (job.TerminalId is { } terminal)
            {
                RequireTerminal(c, t, terminal, job.SiteCode);
            }
            c.Execute("UPDATE print_jobs SET status='in_coda',error_message=NULL,claim_token=NULL,lease_expires_at=NULL,version=version+1,updated_at=@now WHERE id=@id", new { now, id }, t);
        });
    }

    /// <summary>
    /// Shared path for Reconcile and Retry. It loads the job, checks site, non-fiscal kind and
    /// expected version, runs the update callback, reloads the job and records the action with the
    /// trimmed reason.
    /// </summary>
    private PrintJobDto Change(long id, long version, Principal principal, Actor actor, string action, string reason,
        Action<System.Data.IDbConnection, System.Data.IDbTransaction, PrintJob, string> update)
    {
        var now = Iso.Now(_clock);
        var tx = _db.InTransaction((c, t) =>
        {
            var job = Get(c, t, id);
            principal.RequireSite(job.SiteCode);
            NonFiscal(job);
            // A version below 1 is rejected before the comparison with the stored version.
            if (version < 1)
            {
                throw new ValidationException("Versione del lavoro richiesta.");
            }
            StoreHelpers.EnsureVersion(version, job.Version, "Il lavoro di stampa");
            update(c, t, job, now);
            job = Get(c, t, id);
            return (Dto(job), Record(c, t, job, actor, now, action, reason.Trim()));
        }, write: true);
        _notifier.Publish(tx.Item2);
        return tx.Item1;
    }

    /// <summary>Lista con limite unico condiviso dalla UI e dagli endpoint API.</summary>
    public IReadOnlyList<PrintJobDto> List(string? siteCode, long? terminalId, string? status, Principal principal, int limit = 200)
        => ListPage(siteCode, terminalId, status, principal, 1, limit).Items;

    /// <summary>Elenco paginato stabile per la schermata amministrativa.</summary>
    public Page<PrintJobDto> ListPage(string? siteCode, long? terminalId, string? status, Principal principal,
        int page = 1, int pageSize = 100)
    {
        // A null siteCode means the caller's own site for non-admins and every site for admins. An
        // explicit site still has to pass RequireSite.
        principal.Require(Permission.PrintManage);
        siteCode ??= principal.IsAdmin ? null : principal.SiteCode;
        if (siteCode is not null)
        {
            principal.RequireSite(siteCode);
        }
        if (status is not null && !PrintJobStatus.All.Contains(status))
        {
            throw new ValidationException("Stato stampa non valido.");
        }
        // The page is at least 1 and the size is clamped to 1..2000. The offset is computed as
        // long, e.g. page 3 with size 100 gives offset 200.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 2000);
        // Le variabili limitano il perimetro senza concatenare testo libero nel SQL.
        var site = siteCode;
        var now = Iso.Now(_clock);
        var tx = _db.InTransaction((c, t) =>
        {
            // Listing also expires lapsed leases, so the screen shows 'incerto' instead of a stale
            // 'in_stampa'.
            var expired = Expire(c, t, site, now);
            var args = new { site, terminalId, status, pageSize, offset = (long)(page - 1) * pageSize };
            // The terminal filter also includes untargeted jobs, matching what Claim could hand
            // out. Results are ordered newest first.
            var items = c.Query<PrintJob>(
                "SELECT * FROM print_jobs WHERE (@site IS NULL OR site_code=@site) AND (@terminalId IS NULL OR terminal_id=@terminalId OR terminal_id IS NULL) AND (@status IS NULL OR status=@status) ORDER BY id DESC LIMIT @pageSize OFFSET @offset",
                args, t).Select(j => Dto(j)).ToList();
            // Uses the same filters and arguments as the page query, so the total agrees with the
            // items.
            var total = c.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM print_jobs WHERE (@site IS NULL OR site_code=@site) AND (@terminalId IS NULL OR terminal_id=@terminalId OR terminal_id IS NULL) AND (@status IS NULL OR status=@status)",
                args, t);
            return (new Page<PrintJobDto>(items, total, page, pageSize), expired);
        });
        Publish(tx.Item2);
        return tx.Item1;
    }

    /// <summary>Audit append-only di un lavoro: richiesta, presa in carico ed esito validato.</summary>
    public IReadOnlyList<PrintJobEventDto> Events(long id, Principal principal)
    {
        // Loads the job first so the site check applies before its events are returned newest
        // first.
        principal.Require(Permission.PrintManage);
        return _db.Read(c =>
        {
            var job = c.QuerySingleOrDefault<PrintJob>("SELECT * FROM print_jobs WHERE id=@id", new { id })
                ?? throw new NotFoundException("Lavoro di stampa non trovato.");
            principal.RequireSite(job.SiteCode);
            return c.Query<PrintJobEventDto>(
                "SELECT id,at,operator_id AS OperatorId,terminal_id AS TerminalId,action,status,reason FROM print_job_events WHERE job_id=@id ORDER BY id DESC", new { id }).ToList();
        });
    }

    /// <summary>
    /// Selects 'in_stampa' non-fiscal jobs whose lease is missing or lapsed, optionally for one
    /// site, and marks each 'incerto'. Lease and now are compared as stored text, and the token is
    /// left in place.
    /// </summary>
    private List<ChangeEvent> Expire(System.Data.IDbConnection c, System.Data.IDbTransaction t, string? site, string now)
    {
        var changes = new List<ChangeEvent>();
        foreach (var job in c.Query<PrintJob>(
            "SELECT * FROM print_jobs WHERE status='in_stampa' AND kind<>'scontrino_fiscale'\r\n            AND (@site IS NULL OR site_code=@site) AND (lease_expires_at IS NULL OR lease_expires_at<=@now)",
            new { site, now }, t))
        {
            c.Execute("UPDATE print_jobs SET status='incerto',error_message=@reason,version=version+1,updated_at=@now WHERE id=@id",
                new { reason = "Conferma non ricevuta entro il termine. Verificare la stampante e la postazione prima di un eventuale nuovo invio.", now, id = job.Id }, t);
            var updated = Get(c, t, job.Id);
            changes.Add(Record(c, t, updated, Actor.System, now, "lease_expired",
                "Conferma non ricevuta entro il termine. Verificare la stampante e la postazione prima di un eventuale nuovo invio."));
        }
        return changes;
    }

    /// <summary>
    /// Throws unless the terminal exists, is approved and belongs to the given site.
    /// </summary>
    private static void RequireTerminal(System.Data.IDbConnection c, System.Data.IDbTransaction t, long id, string site)
    {
        var terminal = c.QuerySingleOrDefault<Terminal>("SELECT * FROM terminals WHERE id=@id", new { id }, t);
        if (terminal is null || terminal.Status != "approved" || terminal.SiteCode != site)
        {
            throw new ForbiddenException("La postazione deve essere approvata e assegnata alla sede del lavoro.");
        }
    }

    /// <summary>
    /// Reads a job inside the transaction or throws NotFoundException.
    /// </summary>
    private static PrintJob Get(System.Data.IDbConnection c, System.Data.IDbTransaction t, long id)
        => c.QuerySingleOrDefault<PrintJob>("SELECT * FROM print_jobs WHERE id=@id", new { id }, t) ?? throw new NotFoundException("Lavoro di stampa non trovato.");

    private static void NonFiscal(PrintJob job)
    {
        if (job.Kind == "scontrino_fiscale")
        {
            throw new ValidationException("Riconciliare il documento dal registro fiscale della vendita.");
        }
    }

    /// <summary>
    /// Length is measured after trimming, e.g. "  checked  " counts 7 characters and is rejected.
    /// </summary>
    private static void Reason(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length is < 10 or > 1000)
        {
            throw new ValidationException("Descrivi la verifica eseguita (da 10 a 1000 caratteri).");
        }
    }

    /// <summary>
    /// Equal-length strings are compared in fixed time over their UTF-8 bytes. The length test
    /// returns false early for a different length.
    /// </summary>
    private static bool TokenEquals(string expected, string actual)
        => expected.Length == actual.Length
            && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));

    /// <summary>
    /// Writes a per-job event with the status at that moment, then an audit entry, and returns the
    /// change event that the caller publishes after commit.
    /// </summary>
    private static ChangeEvent Record(System.Data.IDbConnection c, System.Data.IDbTransaction t,
        PrintJob job, Actor actor, string now, string action, string? reason = null)
    {
        const string sql = "INSERT INTO print_job_events(job_id,at,operator_id,terminal_id,action,status,reason) VALUES(@id,@now,@op,@terminal,@action,@Status,@reason)";
        c.Execute(sql, new { id = job.Id, now, op = actor.OperatorId, terminal = actor.TerminalId, action,
            job.Status, reason }, t);
        StoreHelpers.Audit(c, t, actor, now, action, "print_job", job.Id, null,
            new { job.Status, job.Version, job.Attempts, terminal = job.TerminalId, reason });
        return StoreHelpers.Change(c, t, now, "print_job", job.Id, action, job.SiteCode);
    }

    private void Publish(IEnumerable<ChangeEvent> changes)
    {
        foreach (var change in changes) _notifier.Publish(change);
    }

    /// <summary>Archivio locale e sincronizzato delle impostazioni stampante per postazione.</summary>
    public IReadOnlyList<PrinterPreferenceDto> Preferences(long terminalId)
        => _db.Read(c => c.Query<(string DocumentKind, string PrinterName, string Paper, string OptionsJson)>(
            "SELECT document_kind,printer_name,paper,options_json FROM printer_preferences WHERE terminal_id=@terminalId",
            new { terminalId })
            .Select(x => new PrinterPreferenceDto(x.DocumentKind, x.PrinterName, x.Paper, x.OptionsJson)).ToList());

    /// <summary>
    /// Upsert keyed on terminal and document kind, so saving again replaces the printer, paper and
    /// options for that kind.
    /// </summary>
    public void SavePreference(long terminalId, PrinterPreferenceDto pref)
        => _db.Read(c => c.Execute("INSERT INTO printer_preferences(terminal_id,document_kind,printer_name,paper,options_json) VALUES(@terminalId,@DocumentKind,@PrinterName,@Paper,@OptionsJson) ON CONFLICT(terminal_id,document_kind) DO UPDATE SET printer_name=excluded.printer_name,paper=excluded.paper,options_json=excluded.options_json",
            new { terminalId, pref.DocumentKind, pref.PrinterName, pref.Paper, pref.OptionsJson }));

    /// <summary>
    /// Counts open jobs of a site, meaning queued, printing or uncertain, of every kind.
    /// </summary>
    public int QueuedCount(string siteCode) => _db.Read(c => c.ExecuteScalar<int>(
        "SELECT COUNT(*) FROM print_jobs WHERE site_code=@siteCode AND status IN ('in_coda','in_stampa','incerto')", new { siteCode }));

    private static readonly System.Text.Json.JsonSerializerOptions LabelJson =
        new(System.Text.Json.JsonSerializerDefaults.Web);
}
