/*
 * Keeps each site's fiscal register settings in SQLite and tracks fiscal emission and daily
 * closure. Before printing, SaleForEmission checks a sale and turns its lines into whole-quantity
 * unit prices. Begin then reserves a fiscal_jobs row in 'printing' and sets the sale to 'in_coda'.
 * Progress and Finish record the outcome, and the sale's fiscal_status follows it. Interrupt and
 * RecoverAfterRestart turn stuck 'printing' jobs into 'uncertain', and Reconcile records a receipt
 * an operator verified by hand. Daily closure goes from DailyClose to StartClosure, then
 * RecordZ10Printed or ClaimZ10Reset, then CompleteClosure; every write here runs inside
 * _db.InTransaction.
 */
using System.Net;
using System.Text.RegularExpressions;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

/// <summary>
/// Configurazione e registro degli invii alla stampante fiscale.
/// </summary>
public sealed class FiscalDeviceStore
{
    /// <summary>
    /// Reads use _db.Read and writes use _db.InTransaction, so each check, update and audit row of
    /// one operation commit or roll back together.
    /// </summary>
    private readonly SqliteDatabase _db;
    /// <summary>
    /// Source of every timestamp and of the default business day, through Iso.Now and Iso.Today.
    /// </summary>
    private readonly IClock _clock;

    public FiscalDeviceStore(SqliteDatabase db, IClock clock)
    {
        _db = db;
        _clock = clock;
    }

    /// <summary>
    /// Dapper mapping of one fiscal_settings row; when a site has no row, Default supplies these
    /// property initialisers.
    /// </summary>
    public sealed class SettingsRow
    {
        public string SiteCode { get; set; } = "";
        /// <summary>
        /// Stored as an SQLite integer: ToDto treats any nonzero value as enabled, so a default row
        /// (0) is disabled.
        /// </summary>
        public long Enabled { get; set; }
        /// <summary>
        /// SaveSettings accepts only "tcp" or "ela_file"; DailyClose offers direct closure only for
        /// "tcp".
        /// </summary>
        public string Mode { get; set; } = "tcp";
        public string? EcrIp { get; set; }
        public int EcrPort { get; set; } = 9100;
        /// <summary>
        /// The same literal is the fallback for an empty path in SaveSettings, so the two must be
        /// changed together.
        /// </summary>
        public string BasePath { get; set; } = @"C:\SwInstallato\Olivetti\ElaExecute";
        public int InstanceNo { get; set; } = 1;
        public int CashPaymentCode { get; set; } = 1;
        public int CardPaymentCode { get; set; } = 4;
        public int Iva22Department { get; set; } = 1;
        public int IvaNsDepartment { get; set; } = 4;
        public int TimeoutMs { get; set; } = 15000;
        public string UpdatedAt { get; set; } = "";

        /// <summary>
        /// Only SiteCode is set; every other value comes from the initialisers above, including
        /// Enabled = 0.
        /// </summary>
        public static SettingsRow Default(string siteCode) => new() { SiteCode = siteCode };
    }

    /// <summary>
    /// Never returns null: a site with no stored row gets the defaults, which report the device as
    /// disabled.
    /// </summary>
    public FiscalSettingsDto Settings(string siteCode) => _db.Read(c =>
        ToDto(Dapper.SqlMapper.QuerySingleOrDefault<SettingsRow>(c,
            "SELECT * FROM fiscal_settings WHERE site_code = @siteCode", new { siteCode }) ?? SettingsRow.Default(siteCode)));

    /// <summary>
    /// Checks run in this order: permission, known site code, access to that site, mode, address,
    /// range clamping, and the TCP address rule. Only after all pass is the row upserted and
    /// audited in one transaction.
    /// </summary>
    public FiscalSettingsDto SaveSettings(string siteCode, FiscalSettingsRequest r, Principal principal, Actor actor)
    {
        principal.Require(Permission.TerminalsManage);
        if (!SiteCodes.All.Contains(siteCode)) throw new ValidationException("Sede non valida.");
        principal.RequireSite(siteCode);
        // Any other value, null included, throws before anything is written.
        string mode = r.Mode is "tcp" or "ela_file" ? r.Mode : throw new ValidationException("Modalità non valida (tcp | ela_file).");
        // An empty result means "no address". Otherwise the value must parse as an IP address or
        // contain only letters, digits, dots and hyphens, so a host name is accepted too.
        string? ip = PortalText.Clean(r.EcrIp, 80);
        if (ip.Length > 0 && !IPAddress.TryParse(ip, out _) && !Regex.IsMatch(ip, "^[a-zA-Z0-9.-]+$"))
            throw new ValidationException("Indirizzo del registratore non valido.");

        // Only an explicit false disables; a null Enabled counts as enabled. Out-of-range numbers
        // are clamped rather than rejected: port 70000 becomes 65535, timeout 1000 becomes 3000,
        // instance 12 becomes 9. A missing value takes the same default as SettingsRow.
        var row = new SettingsRow
        {
            SiteCode = siteCode, Enabled = r.Enabled == false ? 0 : 1, Mode = mode,
            EcrIp = ip.Length > 0 ? ip : null, EcrPort = Math.Clamp(r.EcrPort ?? 9100, 1, 65535),
            BasePath = PortalText.Clean(r.BasePath, 300) is { Length: > 0 } b ? b : @"C:\SwInstallato\Olivetti\ElaExecute",
            InstanceNo = Math.Clamp(r.InstanceNo ?? 1, 0, 9), CashPaymentCode = Math.Clamp(r.CashPaymentCode ?? 1, 1, 20),
            CardPaymentCode = Math.Clamp(r.CardPaymentCode ?? 4, 1, 20), Iva22Department = Math.Clamp(r.Iva22Department ?? 1, 1, 99),
            IvaNsDepartment = Math.Clamp(r.IvaNsDepartment ?? 4, 1, 99), TimeoutMs = Math.Clamp(r.TimeoutMs ?? 15000, 3000, 30000),
            UpdatedAt = Iso.Now(_clock)
        };
        // Only an enabled TCP setup needs an address; "ela_file" or disabled settings may be saved
        // without one.
        if (row.Enabled == 1 && mode == "tcp" && row.EcrIp is null)
            throw new ValidationException("Indica l'indirizzo IP della Form 200 oppure usa «Cerca registratore in rete».");
        // ON CONFLICT(site_code) makes the insert an upsert, so a site keeps a single settings row
        // and a second save overwrites every column.
        return _db.InTransaction((c, t) =>
        {
            c.Execute("""
                INSERT INTO fiscal_settings(site_code, enabled, mode, ecr_ip, ecr_port, base_path, instance_no, cash_payment_code, card_payment_code, iva22_department, iva_ns_department, timeout_ms, updated_at)
                VALUES (@SiteCode, @Enabled, @Mode, @EcrIp, @EcrPort, @BasePath, @InstanceNo, @CashPaymentCode, @CardPaymentCode, @Iva22Department, @IvaNsDepartment, @TimeoutMs, @UpdatedAt)
                ON CONFLICT(site_code) DO UPDATE SET enabled = excluded.enabled, mode = excluded.mode, ecr_ip = excluded.ecr_ip, ecr_port = excluded.ecr_port, base_path = excluded.base_path, instance_no = excluded.instance_no, cash_payment_code = excluded.cash_payment_code,
                card_payment_code = excluded.card_payment_code, iva22_department = excluded.iva22_department, iva_ns_department = excluded.iva_ns_department, timeout_ms = excluded.timeout_ms, updated_at = excluded.updated_at
                """, row, t);
            // The audit payload holds only enabled, mode, address and port, not the path, payment
            // codes or departments.
            StoreHelpers.Audit(c, t, actor, row.UpdatedAt, "configure", "fiscal_settings", siteCode,
                null, new { row.Enabled, row.Mode, row.EcrIp, row.EcrPort });
            // The DTO is built from the in-memory row, not re-read from the table.
            return ToDto(row);
        }, false);
    }

    /// <summary>
    /// UpdatedAt is not carried into the DTO.
    /// </summary>
    private static FiscalSettingsDto ToDto(SettingsRow s) => new(s.SiteCode, s.Enabled != 0, s.Mode, s.EcrIp, s.EcrPort,
        s.BasePath, s.InstanceNo, s.CashPaymentCode, s.CardPaymentCode, s.Iva22Department, s.IvaNsDepartment, s.TimeoutMs);

    /// <summary>Vendita pronta per l'emissione fiscale.</summary>
    public sealed record SaleForFiscal(long Id, string SiteCode, string Status, string DocumentType,
        string FiscalStatus, string? FiscalReference, long TotalCents, string PaymentMethod,
        IReadOnlyList<SaleLineForFiscal> Lines);

    /// <summary>
    /// UnitPriceCents is derived from the line total divided by quantity, so any line discount is
    /// already folded into it.
    /// </summary>
    public sealed record SaleLineForFiscal(string Description, long UnitPriceCents, int Quantity,
        string? VatCode, double? VatRate, int? EcrDepartment);

    /// <summary>
    /// Columns of sales that the emission, reservation and reconcile checks read.
    /// </summary>
    private sealed class SaleRow
    {
        public long Id { get; set; }
        public string SiteCode { get; set; } = "";
        public string Status { get; set; } = "";
        public string DocumentType { get; set; } = "";
        public string FiscalStatus { get; set; } = "";
        public string? FiscalReference { get; set; }
        public long TotalCents { get; set; }
    }

    /// <summary>
    /// Quantity is read as double and checked to be whole before use. Rate and EcrDepartment are
    /// null when the line's VAT code has no row in vat_codes, because of the LEFT JOIN.
    /// </summary>
    private sealed class LineRow
    {
        public string Description { get; set; } = "";
        public long UnitPriceCents { get; set; }
        public double Quantity { get; set; }
        public long TotalCents { get; set; }
        public string? VatCode { get; set; }
        public double? Rate { get; set; }
        public int? EcrDepartment { get; set; }
    }

    /// <summary>
    /// A read-only pre-check that reserves nothing; Begin repeats the key sale checks inside its
    /// own transaction. Each refusal is a ValidationException, so no line is sent to the register
    /// when any rule fails.
    /// </summary>
    public SaleForFiscal SaleForEmission(long saleId, Principal principal) => _db.Read(c =>
    {
        var sale = c.QuerySingleOrDefault<SaleRow>(
            "SELECT id, site_code, status, document_type, fiscal_status, fiscal_reference, total_cents FROM sales WHERE id = @id", new { id = saleId })
            ?? throw new NotFoundException("Vendita non trovata.");
        // The site check comes after loading, so an unknown id gives NotFoundException rather than
        // an access error.
        principal.RequireSite(sale.SiteCode);
        if (sale.DocumentType == "registrazione_interna") throw new ValidationException("Le registrazioni interne (SCA) non vengono inviate alla cassa fiscale.");
        if (sale.Status != "completata") throw new ValidationException("Vendita annullata o con resi: emissione originaria non consentita.");
        // A sale already marked 'stampato' cannot be emitted again; the message shows the stored
        // reference or a placeholder.
        if (sale.FiscalStatus == "stampato") throw new ValidationException($"Documento fiscale già emesso ({sale.FiscalReference ?? "numero non letto"}).");

        var lines = c.Query<LineRow>("""
            SELECT sl.description, sl.unit_price_cents, sl.quantity, sl.total_cents, sl.vat_code, v.rate, v.ecr_department
            FROM sale_lines sl LEFT JOIN vat_codes v ON v.code = sl.vat_code WHERE sl.sale_id = @id ORDER BY sl.id
            """, new { id = saleId }).Select(l =>
        {
            // A line must have a positive whole quantity that fits in int, and a non-negative
            // total that divides exactly by it. Example: total 900 with quantity 3 gives unit 300;
            // total 1000 with quantity 3 leaves 1000 % 3 = 1 and is rejected.
            if (l.Quantity <= 0 || l.Quantity != Math.Truncate(l.Quantity) || l.Quantity > int.MaxValue ||
                l.TotalCents < 0 || l.TotalCents % (long)l.Quantity != 0)
                throw new ValidationException("Quantità o sconto non rappresentabili esattamente dal protocollo fiscale: nessun invio effettuato.");
            // The unit price comes from total_cents / quantity, not from unit_price_cents, so a
            // discounted line prints at its discounted price.
            return new SaleLineForFiscal(l.Description, l.TotalCents / (long)l.Quantity, (int)l.Quantity, l.VatCode, l.Rate, l.EcrDepartment);
        }).ToList();
        // Because the division above is exact, unit × quantity gives back each line total, so this
        // compares the sum of line totals with the sale total. For example, lines of 500 and 300
        // against a sale total of 750 are rejected. The checked multiplication throws
        // OverflowException instead of wrapping.
        if (lines.Sum(l => checked(l.UnitPriceCents * l.Quantity)) != sale.TotalCents)
            throw new ValidationException("Totale fiscale diverso dal totale vendita: nessun invio effettuato.");
        // More than one distinct method among positive payments counts as mixed payment and is
        // refused.
        if (c.Query<string>("SELECT DISTINCT method FROM payments WHERE sale_id=@id AND amount_cents>0", new { id = saleId }).ToList().Count > 1)
            throw new ValidationException("Pagamento misto non ancora rappresentabile dal protocollo fiscale: nessun invio effettuato.");
        // Takes the method of the largest payment row; after the check above, this is the single
        // method used for positive amounts.
        string? method = c.ExecuteScalar<string?>("SELECT method FROM payments WHERE sale_id = @id ORDER BY amount_cents DESC LIMIT 1", new { id = saleId });
        return new SaleForFiscal(sale.Id, sale.SiteCode, sale.Status, sale.DocumentType, sale.FiscalStatus, sale.FiscalReference,
            sale.TotalCents, method!, lines);
    });

    /// <summary>
    /// One fiscal_jobs row per attempt to print a sale; the three progress flags are 0/1 integers.
    /// </summary>
    private sealed class JobRow
    {
        public long Id { get; set; }
        public long SaleId { get; set; }
        public string SiteCode { get; set; } = "";
        public string Mode { get; set; } = "";
        public string Status { get; set; } = "";
        /// <summary>
        /// These flags are written by Progress during sending and by Finish at the end.
        /// </summary>
        public long DocumentOpened { get; set; }
        public long CloseSent { get; set; }
        public long CloseConfirmed { get; set; }
        public string? ReceiptNumber { get; set; }
        public string? Message { get; set; }
        public string? PrinterHost { get; set; }
        public string? FileName { get; set; }
        public long? OperatorId { get; set; }
        public string CreatedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
    }

    /// <summary>
    /// Reserves the sale for one printing attempt. It re-checks the sale, rejects any dispatch
    /// record, and rejects any job still printing or awaiting verification. It then inserts a
    /// 'printing' job and sets the sale to 'in_coda', all in one transaction.
    /// </summary>
    public FiscalJobDto Begin(long saleId, string siteCode, string mode, long? operatorId)
    {
        string now = Iso.Now(_clock);
        return _db.InTransaction((c, t) =>
        {
            var sale = c.QuerySingleOrDefault<SaleRow>("SELECT * FROM sales WHERE id=@saleId", new { saleId }, t) ?? throw new NotFoundException("Vendita non trovata.");
            // Unlike SaleForEmission, this also requires the sale to belong to the given site, and
            // it gives one combined message.
            if (sale.SiteCode != siteCode || sale.DocumentType == "registrazione_interna" || sale.Status != "completata" || sale.FiscalStatus == "stampato")
                throw new ValidationException("Vendita non fiscalizzabile o già emessa.");
            // Any fiscal_dispatches row for the sale blocks this path, whatever its content.
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM fiscal_dispatches WHERE sale_id=@saleId", new { saleId }, t) > 0)
                throw new ConcurrencyException("Invio già riservato da una postazione: verificare il registro fiscale prima di continuare.");
            // Takes the newest job that is 'printing', 'uncertain', 'queued' or 'pending'. A
            // 'printing' job means a send is in progress; any of the other statuses means the
            // register must be checked before a new attempt.
            var active = c.QueryFirstOrDefault<JobRow>(
                """
                SELECT * FROM fiscal_jobs WHERE sale_id = @saleId AND status IN ('printing','uncertain','queued','pending') ORDER BY id DESC LIMIT 1
                """, new { saleId }, t);
            if (active is not null) throw new ConcurrencyException(active.Status == "printing"
                ? "Stampa fiscale già in corso per questa vendita." : "Esito fiscale da verificare sulla Form 200 prima di qualsiasi nuovo invio.");
            // last_insert_rowid() runs on the same connection and transaction, so it returns the
            // id of the row just inserted.
            long id = c.ExecuteScalar<long>("""
                INSERT INTO fiscal_jobs(sale_id, site_code, mode, status, operator_id, created_at, updated_at)
                VALUES (@saleId, @siteCode, @mode, 'printing', @op, @now, @now); SELECT last_insert_rowid();
                """, new { saleId, siteCode, mode, op = operatorId, now }, t);
            // The 'stampato' guard means this update never downgrades a printed sale.
            c.Execute("UPDATE sales SET fiscal_status = 'in_coda', updated_at = @now WHERE id = @saleId AND fiscal_status <> 'stampato'", new { saleId, now }, t);
            // Re-reading the row lets the DTO show the values as stored, including the progress
            // flags the insert left to table defaults.
            return ToDto(c.QuerySingle<JobRow>("SELECT * FROM fiscal_jobs WHERE id = @id", new { id }, t));
        }, false);
    }

    /// <summary>
    /// Overwrites all three flags and the timestamp with no status check or audit; an unknown id
    /// updates nothing and raises no error.
    /// </summary>
    public void Progress(long jobId, bool documentOpened, bool closeSent, bool closeConfirmed) => _db.InTransaction((c, t) =>
        c.Execute("UPDATE fiscal_jobs SET document_opened = @o, close_sent = @s, close_confirmed = @k, updated_at = @now WHERE id = @id",
            new { id = jobId, o = documentOpened ? 1 : 0, s = closeSent ? 1 : 0, k = closeConfirmed ? 1 : 0, now = Iso.Now(_clock) }, t), false);

    /// <summary>
    /// Records the final outcome of an attempt, mirrors it onto the sale's fiscal_status and
    /// reference, and audits it, all in one transaction.
    /// </summary>
    public FiscalJobDto Finish(long jobId, string status, string? message, string? receiptNumber,
        string? printerHost, string? fileName, bool documentOpened, bool closeSent, bool closeConfirmed, Actor actor)
    {
        // Only these five outcomes are accepted; anything else throws before the transaction
        // opens.
        if (status is not ("printed" or "uncertain" or "error" or "disabled" or "pending")) throw new ArgumentOutOfRangeException(nameof(status));
        string now = Iso.Now(_clock);
        return _db.InTransaction((c, t) =>
        {
            var job = c.QuerySingleOrDefault<JobRow>("SELECT * FROM fiscal_jobs WHERE id = @id", new { id = jobId }, t)
                ?? throw new NotFoundException("Tentativo fiscale non trovato.");
            // The job's receipt number, host and file name are replaced as given, null included,
            // whatever status the job had before.
            c.Execute("""
                UPDATE fiscal_jobs SET status = @status, message = @message, receipt_number = @receiptNumber,
                printer_host = @printerHost, file_name = @fileName, document_opened = @o, close_sent = @s, close_confirmed = @k, updated_at = @now WHERE id = @id
                """, new { id = jobId, status, message = PortalText.Clean(message, 500), receiptNumber, printerHost, fileName,
                    o = documentOpened ? 1 : 0, s = closeSent ? 1 : 0, k = closeConfirmed ? 1 : 0, now }, t);
            // Example mapping: "printed" gives 'stampato', "uncertain" and "pending" give
            // 'inviato', "disabled" gives 'non_richiesto', and "error" gives 'errore'.
            string saleStatus = status switch { "printed" => "stampato", "uncertain" => "inviato", "pending" => "inviato", "disabled" => "non_richiesto", _ => "errore" };
            // COALESCE keeps the sale's earlier fiscal_reference when this call passes no receipt
            // number.
            c.Execute("UPDATE sales SET fiscal_status = @saleStatus, fiscal_reference = COALESCE(@receiptNumber, fiscal_reference), updated_at = @now WHERE id = @saleId",
                new { saleStatus, receiptNumber, now, saleId = job.SaleId }, t);
            // The audit action is the outcome string itself.
            StoreHelpers.Audit(c, t, actor, now, status, "fiscal_job", jobId, null,
                new { job.SaleId, receiptNumber, closeSent, closeConfirmed });
            return ToDto(c.QuerySingle<JobRow>("SELECT * FROM fiscal_jobs WHERE id = @id", new { id = jobId }, t));
        }, false);
    }

    /// <summary>
    /// Marks a send that stopped partway as 'uncertain' and the sale as 'inviato', unless the sale
    /// is already 'stampato'. For a job in any other state it returns the current row and changes
    /// nothing, so repeated calls are harmless. The 'uncertain' job then blocks Begin until
    /// Reconcile resolves it.
    /// </summary>
    public FiscalJobDto Interrupt(long jobId, Actor actor) => _db.InTransaction((c, t) =>
    {
        var job = c.QuerySingleOrDefault<JobRow>("SELECT * FROM fiscal_jobs WHERE id=@jobId", new { jobId }, t)
            ?? throw new NotFoundException("Tentativo fiscale non trovato.");
        if (job.Status != "printing") return ToDto(job);
        string now = Iso.Now(_clock);
        c.Execute("UPDATE fiscal_jobs SET status='uncertain', message='Invio interrotto: verificare il documento sul registratore prima di qualsiasi nuovo invio.', updated_at=@now WHERE id=@jobId", new { jobId, now }, t);
        c.Execute("UPDATE sales SET fiscal_status='inviato',updated_at=@now WHERE id=@id AND fiscal_status<>'stampato'", new { id = job.SaleId, now }, t);
        StoreHelpers.Audit(c, t, actor, now, "interrupted", "fiscal_job", jobId, null, new { job.SaleId });
        return ToDto(c.QuerySingle<JobRow>("SELECT * FROM fiscal_jobs WHERE id=@jobId", new { jobId }, t));
    }, false);

    /// <summary>
    /// Turns every 'printing' job into 'uncertain' and returns how many jobs changed; no audit row
    /// is written.
    /// </summary>
    public int RecoverAfterRestart() => _db.InTransaction((c, t) =>
    {
        string now = Iso.Now(_clock);
        // Sale ids are collected before the update, because once the jobs leave 'printing' this
        // query would find none.
        var affected = c.Query<long>("SELECT sale_id FROM fiscal_jobs WHERE status = 'printing'", transaction: t).ToList();
        int n = c.Execute("UPDATE fiscal_jobs SET status = 'uncertain', message = 'Server riavviato durante la stampa: verificare fisicamente la Form 200 prima di ristampare.', updated_at = @now WHERE status = 'printing'", new { now }, t);
        // A sale with several printing jobs is updated once per job, which leaves the same result.
        foreach (long saleId in affected)
            c.Execute("UPDATE sales SET fiscal_status = 'inviato', updated_at = @now WHERE id = @saleId AND fiscal_status <> 'stampato'", new { now, saleId }, t);
        return n;
    }, false);

    /// <summary>
    /// Conferma manualmente un documento verificato sul display/scontrino della Form 200.
    /// </summary>
    public FiscalJobDto Reconcile(long saleId, string receiptNumber, string note, Principal principal, Actor actor)
    {
        // After cleaning, the receipt number must be non-empty and the note at least 10 characters
        // long.
        principal.Require(Permission.CashClosure);
        string number = PortalText.Clean(receiptNumber, 40);
        string text = PortalText.Clean(note, 500);
        if (number.Length == 0 || text.Length < 10) throw new ValidationException("Indica il numero del documento stampato e come lo hai verificato.");
        string now = Iso.Now(_clock);
        return _db.InTransaction((c, t) =>
        {
            var sale = c.QuerySingleOrDefault<SaleRow>("SELECT id, site_code, status, document_type, fiscal_status, fiscal_reference, total_cents FROM sales WHERE id = @id", new { id = saleId }, t)
                ?? throw new NotFoundException("Vendita non trovata.");
            principal.RequireSite(sale.SiteCode);
            if (sale.DocumentType == "registrazione_interna") throw new ValidationException("SCA non fiscalizzabile.");
            // A job still 'printing' blocks reconciliation until it finishes or is interrupted.
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM fiscal_jobs WHERE sale_id=@saleId AND status='printing'", new { saleId }, t) > 0)
                throw new ConcurrencyException("Attendi l'esito della stampa in corso prima di riconciliare.");
            // Sales that have dispatch records are reconciled through that register instead.
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM fiscal_dispatches WHERE sale_id=@saleId", new { saleId }, t) > 0)
                throw new ConcurrencyException("Invio gestito da una postazione PC: riconcilialo dal relativo registro fiscale.");
            // Repeating a reconcile with the number already stored returns the existing printed
            // job without adding a row. If no printed job exists, it falls through and creates
            // one.
            if (sale.FiscalStatus == "stampato" && sale.FiscalReference == number)
            {
                var existing = c.QueryFirstOrDefault<JobRow>("SELECT * FROM fiscal_jobs WHERE sale_id=@saleId AND status='printed' ORDER BY id DESC LIMIT 1", new { saleId }, t);
                if (existing is not null) return ToDto(existing);
            }
            // A printed sale cannot be re-confirmed under a different number.
            if (sale.FiscalStatus == "stampato" && sale.FiscalReference != number)
                throw new ValidationException($"Documento già confermato con un altro numero ({sale.FiscalReference}).");
            // The manual job is recorded as already printed, with close sent and confirmed, and
            // the operator's note goes into its message.
            long id = c.ExecuteScalar<long>("INSERT INTO fiscal_jobs(sale_id, site_code, mode, status, close_sent, close_confirmed, receipt_number, message, operator_id, created_at, updated_at) VALUES (@saleId, @siteCode, 'manual', 'printed', 1, 1, @number, @message, @op, @now, @now); SELECT last_insert_rowid();", new { saleId, siteCode = sale.SiteCode, number, message = "Riconciliato manualmente: " + text, op = principal.OperatorId, now }, t);
            // Older open jobs become 'error' with a suffix, so they no longer count as active in
            // Begin; COALESCE turns a null message into an empty string before appending.
            c.Execute("UPDATE fiscal_jobs SET status = 'error', message = COALESCE(message, '') || ' · Risolto con riconciliazione manuale.', updated_at = @now WHERE sale_id = @saleId AND status IN ('uncertain','queued','pending') AND id <> @id", new { now, saleId, id }, t);
            // The sale is marked printed with the verified number, overwriting any earlier
            // reference.
            c.Execute("UPDATE sales SET fiscal_status = 'stampato', fiscal_reference = @number, updated_at = @now WHERE id = @saleId", new { number, now, saleId }, t);
            StoreHelpers.Audit(c, t, actor, now, "reconcile", "fiscal_job", id, null, new { saleId, number, note = text });
            return ToDto(c.QuerySingle<JobRow>("SELECT * FROM fiscal_jobs WHERE id = @id", new { id }, t));
        }, false);
    }

    /// <summary>
    /// All attempts for the sale, newest first.
    /// </summary>
    public IReadOnlyList<FiscalJobDto> JobsForSale(long saleId) => _db.Read(c =>
        c.Query<JobRow>("SELECT * FROM fiscal_jobs WHERE sale_id = @saleId ORDER BY id DESC", new { saleId }).Select(ToDto).ToList());

    private static FiscalJobDto ToDto(JobRow j) => new(j.Id, j.SaleId, j.SiteCode, j.Mode, j.Status,
        j.DocumentOpened != 0, j.CloseSent != 0, j.CloseConfirmed != 0, j.ReceiptNumber, j.Message, j.PrinterHost, j.FileName,
        j.CreatedAt, j.UpdatedAt);

    /// <summary>
    /// Arrotonda l’importo contante ai 5 centesimi più vicini: 2,28→2,30 e 2,23→2,25.
    /// </summary>
    public static long CashRounded(long cents) => (long)Math.Round(Math.Max(0, cents) / 5.0, MidpointRounding.AwayFromZero) * 5;

    /// <summary>
    /// Public entry point; it opens a read and delegates to the connection-based overload shared
    /// with DailyClose, StartClosure and PreflightChecksPassed.
    /// </summary>
    public FiscalDaySummaryDto DaySummary(string siteCode, string day) => _db.Read(c => DaySummary(c, siteCode, day));

    /// <summary>
    /// Totali della giornata. Il documento interno non fiscale è separato, le vendite annullate sono escluse e i documenti
    /// non ancora stampati contano tra quelli da verificare.
    /// </summary>
    private static FiscalDaySummaryDto DaySummary(System.Data.IDbConnection c, string siteCode, string day)
    {
        // Cancelled sales are left out. Each sale's payment method is that of its largest payment,
        // or 'contanti' when it has no payment rows.
        var sales = c.Query<DaySaleRow>("""
            SELECT s.id, s.total_cents, s.document_type, s.fiscal_status, COALESCE((SELECT p.method FROM payments p WHERE p.sale_id = s.id ORDER BY p.amount_cents DESC LIMIT 1), 'contanti') payment_method
            FROM sales s WHERE s.site_code = @siteCode AND s.business_date = @day AND s.status <> 'annullata'
            """, new { siteCode, day }).ToList();
        // Internal records are kept out of all fiscal totals; they appear only in the internal
        // total and the overall sale count.
        var fiscalSales = sales.Where(r => r.DocumentType != "registrazione_interna").ToList();
        var cashSales = fiscalSales.Where(r => r.PaymentMethod == "contanti").ToList();
        long cashRaw = cashSales.Sum(r => r.TotalCents);
        // Each cash sale is rounded on its own before summing. Example: sales of 228 and 1003 give
        // a raw total of 1231, rounded 230 + 1005 = 1235, and a difference of 4.
        long cash = cashSales.Sum(r => CashRounded(r.TotalCents));
        // Every method other than 'contanti' is counted as card.
        long card = fiscalSales.Where(r => r.PaymentMethod != "contanti").Sum(r => r.TotalCents);
        // The sale count includes internal records. The unresolved count includes any fiscal sale
        // not 'stampato' or 'non_richiesto', such as 'in_coda', 'inviato' or 'errore'.
        return new FiscalDaySummaryDto(cash, cashRaw, cash - cashRaw, card, fiscalSales.Sum(r => r.TotalCents),
            sales.Where(r => string.Equals(r.DocumentType, "registrazione_interna", StringComparison.Ordinal)).Sum(r => r.TotalCents),
            sales.Count, fiscalSales.Count(r => r.FiscalStatus == "stampato"),
            fiscalSales.Count(r => r.FiscalStatus is not ("stampato" or "non_richiesto")));
    }

    /// <summary>
    /// Builds the closing screen: the day summary, the latest closure of any status, the unresolved
    /// fiscal sales, and whether direct closure is available. A missing or invalid day falls back
    /// to today.
    /// </summary>
    public FiscalDailyCloseOverviewDto DailyClose(string siteCode, string? dayText, Principal principal)
    {
        principal.RequireSite(siteCode);
        string day = Iso.IsBusinessDate(dayText) ? dayText! : Iso.Today(_clock);
        return _db.Read(c =>
        {
            var summary = DaySummary(c, siteCode, day);
            var latest = c.QueryFirstOrDefault<ClosureRow>(
                "SELECT * FROM fiscal_daily_closures WHERE site_code = @siteCode AND business_day = @day ORDER BY id DESC LIMIT 1", new { siteCode, day });
            // Uses the same unresolved rule as DaySummary, so this list length equals
            // UnresolvedCount. Description joins line descriptions with ' · ', or is 'Vendita'
            // when there are none, and message is the newest job's message.
            var unresolved = c.Query<UnresolvedRow>("""
                SELECT s.id, s.numbering, s.number, s.total_cents, s.fiscal_status, s.fiscal_reference, s.created_at,
                COALESCE((SELECT group_concat(sl.description, ' · ') FROM sale_lines sl WHERE sl.sale_id = s.id), 'Vendita') description,
                (SELECT j.message FROM fiscal_jobs j WHERE j.sale_id = s.id ORDER BY j.id DESC LIMIT 1) message FROM sales s WHERE s.site_code = @siteCode AND s.business_date = @day
                AND s.status <> 'annullata' AND s.document_type <> 'registrazione_interna' AND s.fiscal_status NOT IN ('stampato','non_richiesto') ORDER BY s.created_at, s.id
                """, new { siteCode, day }).Select(u => new FiscalUnresolvedSaleDto(u.Id, u.Numbering + "-" + u.Number,
                u.TotalCents, u.FiscalStatus, u.FiscalReference, u.Message, u.CreatedAt, u.Description)).ToList();
            var settings = c.QuerySingleOrDefault<SettingsRow>("SELECT * FROM fiscal_settings WHERE site_code = @siteCode", new { siteCode })
                ?? SettingsRow.Default(siteCode);
            // Direct closure needs enabled settings, a stored address and "tcp" mode; a site with
            // no settings row never qualifies.
            bool direct = settings.Enabled != 0 && settings.EcrIp is not null && settings.Mode == "tcp";
            return new FiscalDailyCloseOverviewDto(siteCode, day, summary, latest is null ? null : ToDto(latest), unresolved,
                direct, direct ? $"Form 200 {settings.EcrIp}:{settings.EcrPort} · chiusura Z10 diretta disponibile." : "Configura o rileva il registratore fiscale prima della chiusura diretta.",
                ManualSteps);
        });
    }

    /// <summary>
    /// Opens the day's closure. Only one closure per site and day may be 'confirmed', 'pending' or
    /// 'awaiting_confirmation', so only a 'failed' one allows a new attempt. Every fiscal sale must
    /// also be resolved first.
    /// </summary>
    public FiscalDailyClosureDto StartClosure(string siteCode, string? dayText, string mode, string? ecrIp, string? z10Response,
        Principal principal, Actor actor)
    {
        principal.Require(Permission.CashClosure);
        principal.RequireSite(siteCode);
        string day = Iso.IsBusinessDate(dayText) ? dayText! : Iso.Today(_clock);
        string now = Iso.Now(_clock);
        return _db.InTransaction((c, t) =>
        {
            if (c.QueryFirstOrDefault<ClosureRow>("SELECT * FROM fiscal_daily_closures WHERE site_code = @siteCode AND business_day = @day AND status IN ('confirmed','pending','awaiting_confirmation') ORDER BY id DESC LIMIT 1", new { siteCode, day }, t) is not null)
                throw new ConcurrencyException("Chiusura fiscale già completata per questa giornata.");
            var summary = DaySummary(c, siteCode, day);
            if (summary.UnresolvedCount > 0) throw new ConcurrencyException($"Ci sono {summary.UnresolvedCount} vendite fiscali con esito non definitivo. Risolvile prima della chiusura.");
            // Example: mode "direct_form200" with a print response starts at
            // 'awaiting_confirmation'; the same mode without a response, or any other mode, starts
            // at 'pending'.
            string status = mode == "direct_form200" && z10Response is not null ? "awaiting_confirmation" : "pending";
            // The day's totals are copied into the closure row, so later changes to sales do not
            // alter it.
            long id = c.ExecuteScalar<long>("""
                INSERT INTO fiscal_daily_closures(site_code, business_day, mode, status, cash_cents, card_cents, fiscal_cents, internal_cents, sale_count, fiscal_receipt_count, ecr_ip, z10_print_response, created_by, created_at)
                VALUES (@siteCode, @day, @mode, @status, @CashCents, @CardCents, @FiscalCents, @InternalCents, @SaleCount, @FiscalReceiptCount, @ecrIp, @z10, @op, @now); SELECT last_insert_rowid();
                """, new { siteCode, day, mode, status, summary.CashCents, summary.CardCents, summary.FiscalCents, summary.InternalCents, summary.SaleCount, summary.FiscalReceiptCount, ecrIp, z10 = z10Response, op = principal.OperatorId, now }, t);
            // Direct closures are audited as "z10-print", others as "start".
            StoreHelpers.Audit(c, t, actor, now, mode == "direct_form200" ? "z10-print" : "start", "fiscal_daily_close", id, null, new { siteCode, day });
            return ToDto(c.QuerySingle<ClosureRow>("SELECT * FROM fiscal_daily_closures WHERE id = @id", new { id }, t));
        }, false);
    }

    /// <summary>
    /// Compare-and-set: only a 'pending' closure with no print response moves to
    /// 'awaiting_confirmation'. Anything else matches no row and throws, so a second call fails.
    /// </summary>
    public FiscalDailyClosureDto RecordZ10Printed(long id, string response) => _db.InTransaction((c, t) =>
    {
        int n = c.Execute("UPDATE fiscal_daily_closures SET status='awaiting_confirmation',z10_print_response=@response WHERE id=@id AND status='pending' AND z10_print_response IS NULL", new { id, response }, t);
        if (n != 1) throw new ConcurrencyException("Chiusura già elaborata.");
        return ToDto(c.QuerySingle<ClosureRow>("SELECT * FROM fiscal_daily_closures WHERE id=@id", new { id }, t));
    }, false);

    /// <summary>
    /// Compare-and-set: exactly one caller can move an 'awaiting_confirmation' closure back to
    /// 'pending' with the warning note. Since the print response is then set, RecordZ10Printed will
    /// not match it again.
    /// </summary>
    public void ClaimZ10Reset(long id) => _db.InTransaction((c, t) =>
    {
        int n = c.Execute("UPDATE fiscal_daily_closures SET status='pending',note='Azzeramento in corso: se interrotto verificare fisicamente, non ripetere.' WHERE id=@id AND status='awaiting_confirmation'", new { id }, t);
        if (n != 1) throw new ConcurrencyException("Azzeramento già avviato o da verificare.");
    });

    /// <summary>
    /// Returns null when the id does not exist.
    /// </summary>
    public ClosureRow? Closure(long id) => _db.Read(c =>
        c.QuerySingleOrDefault<ClosureRow>("SELECT * FROM fiscal_daily_closures WHERE id = @id", new { id }));

    /// <summary>
    /// Applies the same two conditions as StartClosure, but outside a transaction; StartClosure
    /// checks them again when it writes.
    /// </summary>
    public bool PreflightChecksPassed(string siteCode, string day) => _db.Read(c =>
    {
        var summary = DaySummary(c, siteCode, day);
        return summary.UnresolvedCount == 0 && c.ExecuteScalar<long>("SELECT COUNT(*) FROM fiscal_daily_closures WHERE site_code = @siteCode AND business_day = @day AND status IN ('confirmed','pending','awaiting_confirmation')", new { siteCode, day }) == 0;
    });

    /// <summary>
    /// Sets a closure to 'confirmed' or 'failed'. A confirmed closure is returned unchanged, so
    /// confirming twice is harmless. With guidedOnly, only a "guided_manual" closure that is
    /// 'pending' or 'confirmed' is accepted.
    /// </summary>
    public FiscalDailyClosureDto CompleteClosure(long id, bool ok, string? response, string? note,
        Principal principal, Actor actor, bool guidedOnly = false)
    {
        principal.Require(Permission.CashClosure);
        string now = Iso.Now(_clock);
        return _db.InTransaction((c, t) =>
        {
            var closure = c.QuerySingleOrDefault<ClosureRow>("SELECT * FROM fiscal_daily_closures WHERE id = @id", new { id }, t) ?? throw new NotFoundException("Chiusura non trovata.");
            principal.RequireSite(closure.SiteCode);
            if (guidedOnly && (closure.Mode != "guided_manual" || closure.Status is not ("pending" or "confirmed")))
                throw new ConcurrencyException("Solo una chiusura guidata in attesa può essere confermata manualmente.");
            if (closure.Status == "confirmed") return ToDto(closure);
            // Any closure not yet confirmed, including one already 'failed', can be set to either
            // outcome.
            string status = ok ? "confirmed" : "failed";
            // A null response keeps the stored reset response; a note that is blank after cleaning
            // becomes null and keeps the stored note.
            c.Execute("UPDATE fiscal_daily_closures SET status = @status, z10_reset_response = COALESCE(@response, z10_reset_response), note = COALESCE(@note, note), completed_at = @now WHERE id = @id",
                new { id, status, response, note = PortalText.Clean(note, 1000) is { Length: > 0 } n ? n : null, now }, t);
            StoreHelpers.Audit(c, t, actor, now, ok ? "confirm" : "fail", "fiscal_daily_close", id, null, new { closure.SiteCode, closure.BusinessDay });
            return ToDto(c.QuerySingle<ClosureRow>("SELECT * FROM fiscal_daily_closures WHERE id = @id", new { id }, t));
        }, false);
    }

    /// <summary>
    /// CreatedBy is not carried into the DTO.
    /// </summary>
    public static FiscalDailyClosureDto ToDto(ClosureRow r) => new(r.Id, r.SiteCode, r.BusinessDay, r.Mode, r.Status,
        r.CashCents, r.CardCents, r.FiscalCents, r.InternalCents, r.SaleCount, r.FiscalReceiptCount, r.EcrIp,
        r.Z10PrintResponse, r.Z10ResetResponse, r.Note, r.CreatedAt, r.CompletedAt);

    /// <summary>
    /// Operator instructions for closing on the device itself, returned with every DailyClose
    /// overview; they are meant to be followed in this order.
    /// </summary>
    public static readonly IReadOnlyList<string> ManualSteps =
    [
        "Porta la Form 200 in ASSETTO Z con il tasto CHIAVE.",
        "Digita 10 e premi X.",
        "Attendi la stampa completa del rapporto Z10.",
        "Alla domanda LA STAMPA Z10 È OK? premi 1 solo se la stampa è corretta.",
        "Verifica che venga stampato il RAPPORTO TELEMATICO con esito OK, poi conferma in BELVINEX."
    ];

    /// <summary>
    /// One row per non-cancelled sale of the day, with its payment method already resolved by the
    /// query.
    /// </summary>
    private sealed class DaySaleRow
    {
        public long Id { get; set; }

        public long TotalCents { get; set; }

        public string DocumentType { get; set; } = "";

        public string PaymentMethod { get; set; } = "";

        public string FiscalStatus { get; set; } = "";
    }

    /// <summary>
    /// One unresolved fiscal sale as read for DailyClose; Numbering and Number are joined with "-"
    /// into the displayed document number.
    /// </summary>
    private sealed class UnresolvedRow
    {
        public long Id { get; set; }
        public string Numbering { get; set; } = "";
        public long Number { get; set; }
        public long TotalCents { get; set; }
        public string FiscalStatus { get; set; } = "";
        public string? FiscalReference { get; set; }
        public string CreatedAt { get; set; } = "";
        public string Description { get; set; } = "";
        public string? Message { get; set; }
    }

    /// <summary>
    /// Public because Closure returns it directly; it maps one fiscal_daily_closures row.
    /// </summary>
    public sealed class ClosureRow
    {
        public long Id { get; set; }
        public string SiteCode { get; set; } = "";
        public string BusinessDay { get; set; } = "";
        public string Mode { get; set; } = "";
        public string Status { get; set; } = "";
        public long CashCents { get; set; }
        public long CardCents { get; set; }
        public long FiscalCents { get; set; }
        public long InternalCents { get; set; }
        public int SaleCount { get; set; }
        public int FiscalReceiptCount { get; set; }
        public string? EcrIp { get; set; }
        public string? Z10PrintResponse { get; set; }
        public string? Z10ResetResponse { get; set; }
        public string? Note { get; set; }
        public long? CreatedBy { get; set; }
        public string CreatedAt { get; set; } = "";
        public string? CompletedAt { get; set; }
    }
}
