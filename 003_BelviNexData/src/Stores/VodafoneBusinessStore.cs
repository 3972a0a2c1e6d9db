/*
 * Stores uploaded price-list PDFs with their parsed content and moves them from import through
 * review to activation. Import checks the file, skips content already stored by SHA-256 hash,
 * parses it and saves it even when parsing fails, with the failure kept as an error. Activate
 * requires a confirmed review note, a matching revision, a complete parse and an acceptable source
 * date, and refuses any document ordered before the active one. It then archives all active rows
 * and activates the chosen one. Administrators can read every document; other holders of
 * TelecomEdit can read only the active one.
 */
using System.Security.Cryptography;

using Dapper;

using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Importing;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

/// <summary>Gestione atomica versionata dei listini Vodafone Business.</summary>
public sealed class VodafoneBusinessStore(SqliteDatabase db, IClock clock)
{
    private SqliteDatabase _db = db;

    private IClock _clock = clock;

    /// <summary>Verifica permessi e autorizzazioni amministrative.</summary>
    private static void Admin(Principal p)
    {
        // Both checks must pass: holding the permission alone is not enough without the admin
        // flag.
        p.Require(Permission.TelecomEdit);
        if (!p.IsAdmin)
            throw new ForbiddenException("Revisione dei listini riservata all'amministratore.");
    }

    /// <summary>Recupera elenco informazioni dati importati recenti.</summary>
    public IReadOnlyList<BusinessDocument> Imports(Principal p)
    {
        Admin(p);
        // Only metadata columns are selected, so the result maps through Metadata rather than
        // ToCatalog, which would need parsed_json; the newest 100 come first.
        return this._db.Read(c => c.Query<Row>(
            "SELECT id,file_name,content_hash,source_date,received_at,status,revision,review_note FROM business_documents ORDER BY id DESC LIMIT 100")
            .Select(Metadata).ToArray());
    }

    /// <summary>Recupera dati strutturati catalogo attivo.</summary>
    public BusinessCatalog Catalog(Principal p)
    {
        p.Require(Permission.TelecomEdit);
        return this._db.Read(c =>
        {
            // Dapper's QuerySingleOrDefault throws if more than one row is active; when none is,
            // an empty catalog with both parts null is returned.
            Row? row = c.QuerySingleOrDefault<Row>("SELECT * FROM business_documents WHERE status='active'");
            return row is null ? new BusinessCatalog(null, null) : ToCatalog(row);
        });
    }

    /// <summary>Recupera dati particolareggiati informazioni documento.</summary>
    public BusinessCatalog Detail(long id, Principal p)
    {
        p.Require(Permission.TelecomEdit);
        return this._db.Read(c =>
        {
            Row row = c.QuerySingleOrDefault<Row>("SELECT * FROM business_documents WHERE id=@id", new { id }) ?? throw new NotFoundException("Documento non trovato.");
            // The row is loaded before the access check, so a missing id yields NotFound even for
            // a caller who could not read it.
            Readable(row, p);
            return ToCatalog(row);
        });
    }
    /// <summary>Recupera dati documento principale PDF binario.</summary>
    public byte[] Document(long id, Principal p)
    {
        p.Require(Permission.TelecomEdit);
        return this._db.Read(c =>
        {
            Row row = c.QuerySingleOrDefault<Row>("SELECT * FROM business_documents WHERE id=@id", new { id }) ?? throw new NotFoundException("Documento non trovato.");
            Readable(row, p);
            return row.PdfBytes;
        });
    }

    /// <summary>Consente ai non amministratori la lettura dei soli documenti attivi.</summary>
    private static void Readable(Row row, Principal p)
    {
        if (!p.IsAdmin && row.Status != "active")
            throw new ForbiddenException("Documento non attivo.");
    }

    /// <summary>Importa un PDF di listino, evitando duplicati per hash del contenuto.</summary>
    public BusinessCatalog Import(string fileName, byte[] bytes, Principal p, Actor actor)
    {
        Admin(p);
        // The limit is 16 × 1024 × 1024 = 16,777,216 bytes; empty files and any content not
        // starting with the "%PDF-" bytes are rejected.
        if (bytes.Length > 16 * 1024 * 1024 || bytes.Length == 0 || !bytes.AsSpan().StartsWith("%PDF-"u8))
            throw new ValidationException("Carica un PDF valido, massimo 16 MB.");
        // 32 hash bytes become 64 lowercase hex characters, the value used for duplicate lookup.
        string hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        Row? existing = this._db.Read(c => c.QuerySingleOrDefault<Row>("SELECT * FROM business_documents WHERE content_hash=@hash", new { hash }));
        // A duplicate returns the stored document in whatever status it has, without parsing again
        // or writing an audit entry.
        if (existing is not null)
            return ToCatalog(existing);

        BusinessParsed parsed;
        // A parse failure is turned into an unrecognized result with one error instead of
        // aborting, so the PDF is kept and Activate will reject it.
        try { parsed = VodafoneBusinessParser.ParsePdf(bytes); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            parsed = new BusinessParsed(false, null, Array.Empty<BusinessDevice>(), ["PDF non leggibile o non supportato: verificare l'originale."], Array.Empty<string>());
        }

        // Backslashes become slashes so GetFileName strips Windows-style folders too, for example
        // "C:\tmp\lista.pdf" gives "lista.pdf".
        string name = Path.GetFileName(fileName.Replace('\\', '/'));
        if (string.IsNullOrWhiteSpace(name)) name = "listino-business.pdf";
        // Control characters are dropped and the name is cut to at most 180 characters.
        name = new string(name.Where(ch => !char.IsControl(ch)).Take(180).ToArray());
        string now = Iso.Now(this._clock);

        return this._db.InTransaction((c, t) =>
        {
            // A conflicting insert is ignored, and the select by hash below returns the stored row
            // either way.
            c.Execute("INSERT OR IGNORE INTO business_documents(file_name,content_hash,pdf_bytes,source_date,received_at,parsed_json,imported_by) VALUES(@name,@hash,@bytes,@date,@now,@parsed,@op)",
                new { name, hash, bytes, date = parsed.SourceDate, now, parsed = Json.Serialize(parsed), op = p.OperatorId }, t);
            Row row = c.QuerySingle<Row>("SELECT * FROM business_documents WHERE content_hash=@hash", new { hash }, t);
            StoreHelpers.Audit(c, t, actor, now, "import", "business_document", row.Id, null, new { hash, file = name, products = parsed.Products.Count, errors = parsed.Errors.Count });
            return ToCatalog(row);
        }, false);
    }

    /// <summary>Attiva un documento verificato come catalogo corrente, archiviando il precedente.</summary>
    public BusinessCatalog Activate(long id, BusinessActivationRequest request, Principal p, Actor actor)
    {
        Admin(p);
        if (!request.Confirmed || string.IsNullOrWhiteSpace(request.ReviewNote))
            throw new ValidationException("Conferma la verifica e indica una nota di revisione.");
        // The length is checked before trimming, so surrounding spaces count toward the 1500
        // limit.
        if (request.ReviewNote.Length > 1500)
            throw new ValidationException("Nota di revisione troppo lunga.");
        // Today is taken as the business date and compared with the document's source date below.
        var today = DateOnly.ParseExact(Iso.BusinessDate(this._clock.UtcNow), "yyyy-MM-dd");
        return this._db.InTransaction((c, t) =>
        {
            Row row = c.QuerySingleOrDefault<Row>("SELECT * FROM business_documents WHERE id=@id", new { id }, t) ?? throw new NotFoundException("Documento non trovato.");
            // The caller must send the revision it previewed; any other value means the row
            // changed since.
            if (row.Revision != request.ExpectedRevision) throw new ConcurrencyException("Documento modificato: ricarica l'anteprima.", null);
            BusinessParsed parsed = ToCatalog(row).Parsed;
            if (!parsed.Recognized || parsed.Errors.Count > 0 || parsed.Products.Count == 0 || !DateOnly.TryParseExact(row.SourceDate, "yyyy-MM-dd", out var source))
                throw new ValidationException("Documento incompleto: il catalogo attivo rimane invariato.");
            // With today as day D, a source date after D is refused, D-3 passes as is, and D-4 or
            // earlier needs AcknowledgeDatedDocument.
            if (source > today)
                throw new ValidationException("Il documento ha validità futura.");
            if (source < today.AddDays(-3) && !request.AcknowledgeDatedDocument)
                throw new ValidationException("Documento datato: verifica con il referente e conferma esplicitamente prima di attivarlo.");
            Row? active = c.QuerySingleOrDefault<Row>("SELECT * FROM business_documents WHERE status='active'", transaction: t);
            // Reactivating the already active document returns it unchanged, with no update or
            // audit.
            if (active is not null && active.Id == id) return ToCatalog(row);
            // Ordering is source date, then received time, then id; yyyy-MM-dd strings compare
            // ordinally in date order, so an older source date, or an equal one received earlier,
            // is refused.
            if (active is not null && (string.CompareOrdinal(row.SourceDate, active.SourceDate) < 0 || row.SourceDate == active.SourceDate && (string.CompareOrdinal(row.ReceivedAt, active.ReceivedAt) < 0 || row.ReceivedAt == active.ReceivedAt && row.Id < active.Id)))
                throw new ConcurrencyException("Documento precedente al catalogo attivo: sostituzione rifiutata.", null);
            // Archiving every active row before activating this one keeps at most one active
            // document, which Catalog relies on.
            c.Execute("UPDATE business_documents SET status='archived' WHERE status='active'; UPDATE business_documents SET status='active',review_note=@note WHERE id=@id", new { id, note = request.ReviewNote.Trim() }, t);
            StoreHelpers.Audit(c, t, actor, Iso.Now(this._clock), "activate", "business_document", id, new { replaced = active?.Id }, new { note = request.ReviewNote, request.AcknowledgeDatedDocument, hash = row.ContentHash });
            // The row is reread so the returned catalog shows the new status and note.
            return ToCatalog(c.QuerySingle<Row>("SELECT * FROM business_documents WHERE id=@id", new { id }, t));
        }, false);
    }

    /// <summary>Estrae i metadati del documento.</summary>
    private static BusinessDocument Metadata(Row row)
        => new(row.Id, row.FileName, row.ContentHash, row.SourceDate, row.ReceivedAt, row.Status, row.Revision, row.ReviewNote);

    /// <summary>Compone metadati e contenuto analizzato in un catalogo.</summary>
    private static BusinessCatalog ToCatalog(Row row) => new(Metadata(row), Json.Deserialize<BusinessParsed>(row.ParsedJson));

    /// <summary>Dati documento importato con contenuto analizzato.</summary>
    private sealed class Row
    {
        /// <summary>Identificativo univoco documento.</summary>
        public long Id { get; set; }
        /// <summary>Nome file originale documento.</summary>
        public string FileName { get; set; } = "";
        /// <summary>Hash univoco verifica integrità documento.</summary>
        public string ContentHash { get; set; } = "";
        /// <summary>Contenuto binario codice PDF.</summary>
        public byte[] PdfBytes { get; set; } = Array.Empty<byte>();
        /// <summary>Data del catalogo estratta dal documento.</summary>
        public string? SourceDate { get; set; }
        /// <summary>Data ricezione documento.</summary>
        public string ReceivedAt { get; set; } = "";
        /// <summary>Dati strutturati estratti in formato JSON.</summary>
        public string ParsedJson { get; set; } = "";
        /// <summary>Stato corrente documento importato.</summary>
        public string Status { get; set; } = "review";
        /// <summary>Versione di concorrenza documento.</summary>
        public int Revision { get; set; }
        /// <summary>Dettagli revisione documento.</summary>
        public string? ReviewNote { get; set; }
    }
}
