/*
 * Drives a networked fiscal register for each site, using per-site settings read from the fiscal
 * store: status checks, a LAN scan, non-fiscal recharge receipts, sale receipts, cancelling an
 * open document, and the two-step Z10 daily closure. Every printer exchange goes through
 * WithPrinter, which takes a non-waiting gate keyed by register address, opens a session through
 * the replaceable OpenSession delegate, runs the work and disposes the session. Receipt printing,
 * sale emission and both closure steps write a claim, job or reservation to a store before the
 * first command is sent. The closure is split into a print call and a later confirm call that
 * sends the reset only for a closure awaiting confirmation on the current day.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;
using BelviNex.Data.Stores;
using BelviNex.Devices.Fiscal;

namespace BelviNex.Server.Services;

/// <summary>
/// Stampa fiscale diretta sulla Olivetti Form 200 via TCP. La modalità ELA Execute a file resta un'alternativa
/// di configurazione.
/// </summary>
public sealed class FiscalDeviceService
{
    // Apertura della sessione: in produzione il driver reale; nei test si sostituisce con una sessione finta.
    public Func<string, int, int, Action<string, string>, CancellationToken, Task<IFiscalSession>> OpenSession { get; set; } =
        async (host, port, timeoutMs, trace, ct) => await OlivettiTcpSession.OpenAsync(host, port, timeoutMs, trace, ct);

    /// <summary>
    /// Stores for settings, sale jobs and closures, for recharge receipts, and for the system log;
    /// the clock fixes the current business day for the Z10 checks.
    /// </summary>
    private FiscalDeviceStore _store;
    private RechargeStore _recharges;
    private SystemStore _system;
    private IClock _clock;

    public FiscalDeviceService(FiscalDeviceStore store, RechargeStore recharges, SystemStore system, IClock clock) {
        _store = store; _recharges = recharges; _system = system; _clock = clock;
    }

    /// <summary>
    /// One semaphore of count 1 per distinct register address, created on first use and kept for
    /// the life of the service, so two sites configured with the same address and port share one
    /// gate.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _siteLocks = new();
    private SemaphoreSlim LockFor(string siteCode) => _siteLocks.GetOrAdd(siteCode, static _ => new SemaphoreSlim(1, 1));

    /// <summary>Esegue un'operazione sulla stampante il tempo necessario e rilascia la sessione a fine operazione.</summary>
    private async Task<T> WithPrinter<T>(string siteCode, FiscalSettingsDto cfg, int timeoutMs,
        Func<IFiscalSession, Task<T>> work, CancellationToken ct) {
        if (string.IsNullOrEmpty(cfg.EcrIp)) throw new ValidationException("IP Form 200 non configurato. Usa «Cerca registratore in rete».");
        // The key is built from the lowercased IP and the port, not from the site code, so
        // exclusion is per physical register.
        var gate = LockFor($"{cfg.EcrIp.ToLowerInvariant()}:{cfg.EcrPort}");
        // Attesa zero: una stampa in corso rifiuta il secondo lavoro invece di accodarlo.
        if (!await gate.WaitAsync(0, ct)) throw new ConcurrencyException("Registratore occupato: attendi il completamento della stampa in corso.");
        try {
            // The session is disposed at the end of the try block, before the finally releases the
            // gate, so the next caller never finds an open session; the trace callback logs each
            // protocol exchange prefixed with the site code.
            using var session = await OpenSession(cfg.EcrIp, cfg.EcrPort, timeoutMs,
                (direction, text) => _system.Log("info", "form200-protocol", direction, $"{siteCode} {direction} {text}"), ct);
            return await work(session);
        } finally { gate.Release(); }
    }

    /// <summary>
    /// Disabled sites, file mode and a missing IP are answered from settings alone without
    /// connecting; only direct TCP mode with an IP runs the handshake, sends $1033 and parses its
    /// response with FiscalState.
    /// </summary>
    public async Task<FiscalPrinterStatusDto> StatusAsync(string siteCode, CancellationToken ct) {
        var c = _store.Settings(siteCode);
        if (!c.Enabled) return new FiscalPrinterStatusDto(siteCode, false, !string.IsNullOrEmpty(c.EcrIp), c.EcrIp, c.EcrPort, false, false, null, null, "Stampa fiscale diretta disabilitata per questa sede.");
        if (c.Mode != "tcp") return new FiscalPrinterStatusDto(siteCode, true, true, c.EcrIp, c.EcrPort, false, false, null, null, $"Modalità ELA Execute a file ({c.BasePath}, istanza {c.InstanceNo}): esito verificabile solo sulla postazione con ELA installato.");
        if (string.IsNullOrEmpty(c.EcrIp)) return new FiscalPrinterStatusDto(siteCode, true, false, "", c.EcrPort, false, false, null, null, "IP Form 200 non configurato.");
        try {
            var r = await WithPrinter(siteCode, c, 6000, async session => {
                await Form200Procedures.HandshakeAsync(session, ct);
                return await session.SendAsync("$1033", ct);
            }, ct);
            var state = OlivettiProtocol.FiscalState(r.Response);
            return new FiscalPrinterStatusDto(siteCode, true, true, c.EcrIp, c.EcrPort, true, r.Ok, state, r.Response,
                r.Ok ? $"Form 200 connessa · protocollo diretto operativo (stato {state?.ToString() ?? "?"})." : $"Form 200 raggiungibile ma risposta protocollo non valida: {r.Response}");
        } catch (Exception ex) when (ex is FiscalProtocolException or ConcurrencyException) {
            return new FiscalPrinterStatusDto(siteCode, true, true, c.EcrIp, c.EcrPort, false, false, null, null,
                $"Connessione diretta Form 200 non riuscita su {c.EcrIp}:{c.EcrPort}: {ex.Message}");
        }
    }

    /// <summary>Scansione della LAN locale per registratori Form 200 in ascolto sulla porta fiscale.</summary>
    public static async Task<IReadOnlyList<FiscalDiscoveredDeviceDto>> DiscoverAsync(int port, string? knownIp, CancellationToken ct) {
        var found = new ConcurrentBag<FiscalDiscoveredDeviceDto>();
        // Each up, non-loopback IPv4 address is cut to its first three octets, whatever the real
        // subnet mask is; Distinct makes two interfaces on the same prefix scan it only once.
        var prefixes = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => string.Join('.', a.Address.ToString().Split('.')[..3]))
            .Distinct()
            .ToList();
        using var limiter = new SemaphoreSlim(32);   // al massimo 32 tentativi di connessione contemporanei
        // Every prefix yields hosts .1 to .254, so one interface means 254 connection attempts;
        // all of them are started at once and throttled by the limiter.
        var tasks = prefixes.SelectMany(prefix => Enumerable.Range(1, 254)
            .Select(i => $"{prefix}.{i}")
            .Select(async ip => {
                // Cancellation of the caller's token surfaces here and propagates through
                // Task.WhenAll, because this wait is outside the catch that swallows connection
                // errors.
                await limiter.WaitAsync(ct);
                try {
                    using var client = new TcpClient();
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Each host gets at most 250 ms to accept, so a scan of one prefix at 32
                    // attempts at a time takes at least about eight rounds of 250 ms when few
                    // hosts answer.
                    cts.CancelAfter(250);
                    try {
                        await client.ConnectAsync(ip, port, cts.Token);
                        found.Add(new FiscalDiscoveredDeviceDto(ip, port, ip == knownIp));
                    } catch (Exception) { }   // host assente / non in ascolto = non trovato
                } finally { limiter.Release(); }
            }));
        await Task.WhenAll(tasks);
        // Ordinal ordering compares the addresses as text, so a host ending in .10 sorts before
        // one ending in .2.
        return found.OrderBy(d => d.Ip, StringComparer.Ordinal).ToList();
    }

    /// <summary>Stampa non fiscale della ricevuta ricarica sulla Form 200, con prenotazione atomica per evitare
    /// una doppia stampa.</summary>
    public async Task<RechargeReceiptDto> PrintRechargeReceiptAsync(long receiptId, Principal principal, Actor actor, CancellationToken ct) {
        principal.Require(Permission.SalesCreate);
        var receipt = _recharges.Receipt(receiptId, principal) ?? throw new NotFoundException("Ricevuta non trovata.");
        var cfg = _store.Settings(receipt.SiteCode);
        if (!cfg.Enabled || cfg.Mode != "tcp") throw new ConcurrencyException("Stampa Form 200 disabilitata per questa sede.");
        var commands = OlivettiProtocol.NonFiscalCommands(receipt.ReceiptText);
        // The print is claimed before any connection, so a second request for the same receipt is
        // refused even while the first is still waiting on the printer.
        if (!_recharges.ClaimPrint(receiptId)) throw new ConcurrencyException("Stampa già avviata, completata o con esito incerto. Nessun duplicato inviato.");
        // Senza conferma del comando non si sa se qualcosa è uscito dalla macchina: in caso di errore dopo l'invio
        // l'esito è INCERTO e la ricevuta NON può tornare stampabile in automatico (evita la duplicazione di una
        // ricarica eventualmente già stampata e consegnata).
        var sent = false;
        try {
            // The timeout comes from settings but is held between 3 and 15 seconds, so a
            // configured value of 500 becomes 3000.
            await WithPrinter(receipt.SiteCode, cfg, Math.Clamp(cfg.TimeoutMs, 3000, 15000), async session => {
                await Form200Procedures.HandshakeAsync(session, ct);
                // The callback sets sent, which decides below whether a failure is recorded as
                // uncertain or as a plain error.
                await Form200Procedures.SendNonFiscalDocumentAsync(session, commands, () => sent = true, ct);
                return 0;
            }, ct);
            _recharges.PrintOutcome(receiptId, "printed", "Ricevuta Kolme stampata. Nessuna nuova ricarica o vendita fiscale eseguita.");
            _system.Log("info", "kolme", "print", $"Ricevuta Kolme {receipt.ExternalId} stampata", actor.TerminalId, actor.OperatorId);
        } catch (Exception ex) when (ex is FiscalProtocolException or ConcurrencyException) {
            // With sent true the stored outcome is "uncertain" and the message asks for a check on
            // the register. With sent false it is "error" and carries the original message.
            _recharges.PrintOutcome(receiptId, sent ? "uncertain" : "error", sent
                ? $"Stampa interrotta. {ex.Message} Controlla la Form 200 prima di ripristinare la stampa."
                : ex.Message);
            throw new ConcurrencyException(sent
                ? $"Stampa interrotta: {ex.Message} La ricarica NON va ripetuta."
                : ex.Message);
        }
        // Reloaded after the outcome is written, so the caller gets the stored state rather than
        // the copy read before printing.
        return _recharges.Receipt(receiptId, principal)!;
    }

    /// <summary>Emette lo scontrino di una vendita sulla cassa della sede: Form 200 via TCP oppure bridge ELA a file,
    /// secondo la modalità configurata; ogni tentativo resta registrato come lavoro fiscale.</summary>
    public async Task<FiscalJobDto> EmitSaleAsync(long saleId, string? paymentMethod, Principal principal, Actor actor, CancellationToken ct) {
        principal.Require(Permission.SalesCreate);
        var sale = _store.SaleForEmission(saleId, principal);
        var cfg = _store.Settings(sale.SiteCode);
        if (!cfg.Enabled) throw new ConcurrencyException("Stampa fiscale diretta disabilitata per questa sede.");
        // A null paymentMethod falls back to the sale's own method; any method other than
        // Contanti, including a null one, maps to the card payment code.
        var paymentCode = (paymentMethod ?? sale.PaymentMethod) == PaymentMethods.Contanti ? cfg.CashPaymentCode : cfg.CardPaymentCode;
        // A line's own register department wins; otherwise any positive VatRate maps to the 22%
        // department and zero or negative to the non-taxable one.
        var lines = sale.Lines.Select(l => new Form200Procedures.SaleLine(l.Description, l.UnitPriceCents, l.Quantity,
            l.EcrDepartment ?? (l.VatRate > 0 ? cfg.Iva22Department : cfg.IvaNsDepartment))).ToList();
        // The job is opened before the mode is checked, so file-bridge and TCP attempts are both
        // recorded.
        var job = _store.Begin(sale.Id, sale.SiteCode, cfg.Mode, actor.OperatorId);
        if (cfg.Mode == "ela_file") {
            var ela = await ElaFile.SendAsync(cfg, sale.Id, lines, paymentCode, ct);
            // For the file bridge, any status other than "error" counts as opened and close sent,
            // while close confirmed is set only for "printed".
            var sent = ela.Status != "error";
            return _store.Finish(job.Id, ela.Status, ela.Message, ela.ReceiptNumber, null, ela.FileName, sent, sent, ela.Status == "printed", actor);
        }
        Form200Procedures.SaleOutcome outcome;
        try {
            // Progress is written to the job as the procedure reports it, so an exception escaping
            // after this point still leaves the stored flags showing how far the document got.
            outcome = await WithPrinter(sale.SiteCode, cfg, Math.Clamp(cfg.TimeoutMs, 3000, 15000), session =>
                Form200Procedures.EmitSaleAsync(session, lines, paymentCode,
                    o => _store.Progress(job.Id, o.DocumentOpened, o.CloseSent, o.CloseConfirmed), ct: ct), ct);
        } catch (Exception ex) when (ex is FiscalProtocolException or ConcurrencyException or ValidationException) {
            // Nothing reached the printer: the connection or the gate failed before the first command.
            return _store.Finish(job.Id, "error", ex.Message, null, cfg.EcrIp, null, false, false, false, actor);
        }
        // Any outcome other than "printed" is logged at error level, but the job is still finished
        // with the outcome's own status and flags.
        _system.Log(outcome.Status == "printed" ? "info" : "error", "fiscal", "emit", $"{sale.SiteCode}: vendita {sale.Id} {outcome.Status} ({outcome.Message})", actor.TerminalId, actor.OperatorId);
        return _store.Finish(job.Id, outcome.Status, outcome.Message, outcome.ReceiptNumber, cfg.EcrIp, null,
            outcome.DocumentOpened, outcome.CloseSent, outcome.CloseConfirmed, actor);
    }

    /// <summary>Annulla il documento aperto sulla cassa e restituisce lo stato prima e dopo l'annullamento.</summary>
    public async Task<FiscalCommandResultDto> CancelOpenDocumentAsync(string siteCode, Principal principal, Actor actor, CancellationToken ct) {
        // Only an admin may cancel; unlike the other operations, neither the enabled flag nor the
        // mode is checked, although WithPrinter still requires an IP.
        if (!principal.IsAdmin) throw new ForbiddenException("Solo l'amministratore può annullare un documento aperto sulla cassa.");
        var cfg = _store.Settings(siteCode);
        var result = await WithPrinter(siteCode, cfg, 7000, async session => {
            await Form200Procedures.HandshakeAsync(session, ct);
            var before = await session.SendAsync("$1033", ct);
            var cancel = await session.SendAsync("$1324", ct);
            // A rejected cancel leaves WithPrinter through this exception, so the gate is released
            // and nothing is logged.
            if (!cancel.Ok) throw new FiscalProtocolException("Annullamento rifiutato: "+ cancel.Response);
            FiscalCommandResult? after = null;
            // The status query after the cancel is best effort: a protocol error there is
            // swallowed and the result carries a null after-state, so a cancel the register
            // accepted is still reported as done.
            try { after = await session.SendAsync("$1033", ct); } catch (FiscalProtocolException) { }
            return new FiscalCommandResultDto(true, "$1324", cancel.Response, before.Response, after?.Response,
                "Documento aperto annullato sulla Form 200.");
        }, ct);
        _system.Log("warn", "fiscal", "cancel-open", $"{siteCode}: documento aperto annullato ({result.Response})", actor.TerminalId, actor.OperatorId);
        return result;
    }

    // ----- Chiusura giornaliera Z10: due fasi. Stampa non distruttiva → conferma umana → azzeramento. -----

    /// <summary>Fase 1: stampa la Z10 sulla Form 200 senza azzeramento e registra la chiusura in attesa di conferma.</summary>
    public async Task<FiscalDailyClosureDto> PrintZ10Async(string siteCode, string? day, Principal principal, Actor actor, CancellationToken ct) {
        principal.Require(Permission.CashClosure);
        principal.RequireSite(siteCode);
        var cfg = _store.Settings(siteCode);
        if (!cfg.Enabled || string.IsNullOrEmpty(cfg.EcrIp) || cfg.Mode != "tcp")
            throw new ConcurrencyException("Registratore fiscale non configurato. Usa «Cerca registratore in rete».");
        // An invalid or missing day falls back to today, and any other valid day is then rejected,
        // so only the register's current day can be printed.
        var targetDay = Iso.IsBusinessDate(day) ? day! : Iso.Today(_clock);
        if (targetDay != Iso.Today(_clock)) throw new ValidationException("La Z10 diretta riguarda solo la giornata corrente del registratore.");
        // Prerequisito server-side: solo vendite fiscali confermate senza esito incerto chiudono la giornata.
        if (!_store.PreflightChecksPassed(siteCode, targetDay)) throw new ConcurrencyException("Chiusura già completata oppure vendite fiscali con esito non definitivo: risolvile prima della chiusura.");
        // The closure is reserved after the preflight check and before the print, and its id links
        // this step to ConfirmZ10Async.
        var reserved = _store.StartClosure(siteCode, targetDay, "direct_form200", cfg.EcrIp, null, principal, actor);
        var r = await WithPrinter(siteCode, cfg, 20000, async session => {
            await Form200Procedures.HandshakeAsync(session, ct);
            return await session.SendAsync("$1080\"10", ct);
        }, ct);
        // A rejected print is logged and thrown; the reservation is not changed in this method.
        if (!r.Ok) {
            _system.Log("error", "fiscal", "z10-print", $"{siteCode}: Z10 rifiutata ({r.Response})", actor.TerminalId, actor.OperatorId);
            throw new ConcurrencyException($"La Form 200 ha rifiutato la stampa Z10: {r.Response}");
        }
        // An accepted print with a null response is still treated as a failure and is not recorded
        // as printed.
        return _store.RecordZ10Printed(reserved.Id, r.Response ?? throw new ConcurrencyException("Risposta Z10 mancante: verificare il registratore."));
    }

    /// <summary>Fase 2: dopo la conferma umana della stampa invia l'azzeramento Z10 (comando $1081).
    /// Senza conferma le memorie restano intatte e la chiusura può essere ripresa o annullata.</summary>
    public async Task<FiscalDailyClosureDto> ConfirmZ10Async(long closureId, Principal principal, Actor actor, CancellationToken ct) {
        principal.Require(Permission.CashClosure);
        var c = _store.Closure(closureId) ?? throw new NotFoundException("Chiusura non trovata.");
        principal.RequireSite(c.SiteCode);
        if (c.Mode != "direct_form200") throw new ConcurrencyException("Questa chiusura non prevede l'azzeramento diretto.");
        // A closure that is already confirmed is returned as stored, so a repeated confirm sends
        // no second reset.
        if (c.Status == "confirmed") return FiscalDeviceStore.ToDto(c);
        // The day is checked before the status, so a closure left from an earlier day never
        // reaches the reset command.
        if (c.BusinessDay != Iso.Today(_clock)) throw new ConcurrencyException("Giornata diversa: verifica la chiusura sul registratore senza inviare un nuovo azzeramento.");
        if (c.Status != "awaiting_confirmation") throw new ConcurrencyException("La chiusura non è in attesa della conferma stampa Z10.");
        var cfg = _store.Settings(c.SiteCode);
        // The reset is claimed in the store before connecting, so the claim exists before $1081
        // can reach the register.
        _store.ClaimZ10Reset(closureId);
        var r = await WithPrinter(c.SiteCode, cfg, 20000, async session => {
            await Form200Procedures.HandshakeAsync(session, ct);
            return await session.SendAsync("$1081", ct);
        }, ct);
        if (!r.Ok) {
            // A refused reset still completes the closure, marked unsuccessful and carrying the
            // register's response, before the error is thrown.
            _store.CompleteClosure(closureId, false, r.Response, $"Reset Z10 rifiutato: {r.Response}", principal, actor, false);
            throw new ConcurrencyException($"La Form 200 ha rifiutato la conferma/azzeramento Z10: {r.Response}");
        }
        return _store.CompleteClosure(closureId, true, r.Response, "Chiusura Z10 eseguita direttamente da BELVINEX", principal, actor, false);
    }
}
