/*
 * Reads, lists, creates and updates supplier rows in SQLite through Dapper, and maps each row to a
 * SupplierDto for callers. Create and Update validate first. Each then runs its write, a re-read
 * of the row, an audit entry and a change record inside one db.InTransaction call. The change
 * record is published through the notifier only after that call returns. The Parameters method
 * builds the shared, normalised values for both the INSERT and the UPDATE.
 */
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

public sealed class SupplierStore
{
    private readonly SqliteDatabase db;
    private readonly IClock clock;
    private readonly IChangeNotifier notifier;

    public SupplierStore(SqliteDatabase db, IClock clock, IChangeNotifier notifier)
    {
        this.db = db;
        this.clock = clock;
        this.notifier = notifier;
    }

    public static SupplierDto ToDto(Supplier s) => new(s.Id, s.Name, s.VatNumber, s.TaxCode, s.Phone, s.Email, s.Website, s.Address,
        s.Zip, s.City, s.Province, s.Country, s.PaymentTerms, s.WhatsappChannel, s.Notes, s.Active, s.LegacyCode, s.CreatedAt, s.UpdatedAt, s.Version);

    /// <summary>
    /// Returns null when no row has this id; no transaction is used.
    /// </summary>
    public Supplier? Get(long id) => db.Read(c => c.QuerySingleOrDefault<Supplier>("SELECT * FROM suppliers WHERE id = @id", new { id }));

    public IReadOnlyList<SupplierDto> List(string? query, bool includeInactive)
    {
        // "1=1" keeps the WHERE clause valid, so the search condition can always be appended with
        // AND. For example, query "ros" without inactive rows gives "active = 1 AND (...)".
        var where = includeInactive ? "1=1" : "active = 1";
        if (!string.IsNullOrWhiteSpace(query))
        {
            where += " AND (name LIKE @like COLLATE NOCASE OR vat_number LIKE @like OR email LIKE @like COLLATE NOCASE)";
        }

        // The like parameter is always bound, even when the clause is absent, so a null query
        // becomes an empty string. vat_number is matched without NOCASE.
        return db.Read(c => c.Query<Supplier>($"SELECT * FROM suppliers WHERE {where} ORDER BY name COLLATE NOCASE", new { like = StoreHelpers.Like(query ?? "") }).Select(ToDto).ToList());
    }

    public Supplier Create(SupplierUpsertRequest request, Actor actor)
    {
        // Validation runs before any transaction is opened.
        Validate(request);
        var now = Iso.Now(clock);
        var result = db.InTransaction((c, t) =>
        {
            // source is always 'manuale' and created_at equals updated_at on insert.
            // last_insert_rowid() returns the new id in the same command.
            var id = c.ExecuteScalar<long>(@"INSERT INTO suppliers(name, vat_number, tax_code, phone, email, website, address, zip, city, province, country, payment_terms, whatsapp_channel, notes, active, source, created_at, updated_at)
                VALUES (@Name, @VatNumber, @TaxCode, @Phone, @Email, @Website, @Address, @Zip, @City, @Province, @Country, @PaymentTerms, @Whatsapp, @Notes, @Active, 'manuale', @now, @now); SELECT last_insert_rowid();", Parameters(request, now), t);
            // The row is re-read so the returned entity carries columns the INSERT leaves to the
            // database, such as version.
            var created = c.QuerySingle<Supplier>("SELECT * FROM suppliers WHERE id = @id", new { id }, t);
            StoreHelpers.Audit(c, t, actor, now, "create", "supplier", id, after: ToDto(created));
            return (created, StoreHelpers.Change(c, t, now, "supplier", id, "create"));
        });
        notifier.Publish(result.Item2);
        return result.Item1;
    }

    public Supplier Update(long id, SupplierUpsertRequest request, Actor actor)
    {
        Validate(request);
        var now = Iso.Now(clock);
        var result = db.InTransaction((c, t) =>
        {
            // A missing id throws inside the transaction, so no audit or change record is written.
            var current = c.QuerySingleOrDefault<Supplier>("SELECT * FROM suppliers WHERE id = @id", new { id }, t) ?? throw new NotFoundException("Fornitore non trovato.");
            // Compares the caller's ExpectedVersion with the stored version before anything is
            // written.
            StoreHelpers.EnsureVersion(request.ExpectedVersion, current.Version, "Il fornitore");
            var parameters = Parameters(request, now);
            parameters.Add("id", id);
            // Bumps version by one and refreshes updated_at; created_at and source are never
            // touched.
            c.Execute(@"UPDATE suppliers SET name = @Name, vat_number = @VatNumber, tax_code = @TaxCode, phone = @Phone, email = @Email, website = @Website, address = @Address, zip = @Zip, city = @City, province = @Province, country = @Country,
                payment_terms = @PaymentTerms, whatsapp_channel = @Whatsapp, notes = @Notes, active = @Active, updated_at = @now, version = version + 1 WHERE id = @id", parameters, t);
            var updated = c.QuerySingle<Supplier>("SELECT * FROM suppliers WHERE id = @id", new { id }, t);
            // The audit entry keeps both the pre-update and post-update DTOs.
            StoreHelpers.Audit(c, t, actor, now, "update", "supplier", id, ToDto(current), ToDto(updated));
            return (updated, StoreHelpers.Change(c, t, now, "supplier", id, "update"));
        });
        notifier.Publish(result.Item2);
        return result.Item1;
    }

    private static Dapper.DynamicParameters Parameters(SupplierUpsertRequest r, string now)
    {
        var p = new Dapper.DynamicParameters();
        p.Add("Name", r.Name.Trim());
        p.Add("VatNumber", StoreHelpers.Clean(r.VatNumber));
        p.Add("TaxCode", StoreHelpers.Clean(r.TaxCode)?.ToUpperInvariant());
        p.Add("Phone", StoreHelpers.Clean(r.Phone));
        p.Add("Email", StoreHelpers.Clean(r.Email));
        p.Add("Website", StoreHelpers.Clean(r.Website));
        p.Add("Address", StoreHelpers.Clean(r.Address));
        p.Add("Zip", StoreHelpers.Clean(r.Zip));
        p.Add("City", StoreHelpers.Clean(r.City));
        p.Add("Province", StoreHelpers.Clean(r.Province)?.ToUpperInvariant());
        p.Add("Country", StoreHelpers.Clean(r.Country)?.ToUpperInvariant() ?? "IT");
        p.Add("PaymentTerms", StoreHelpers.Clean(r.PaymentTerms));
        p.Add("Whatsapp", StoreHelpers.Clean(r.WhatsappChannel));
        p.Add("Notes", StoreHelpers.Clean(r.Notes));
        // Active is stored as the integer 1 or 0.
        p.Add("Active", r.Active ? 1 : 0);
        p.Add("now", now);
        return p;
    }

    /// <summary>
    /// Requires Name of at most 200 characters, checks the Email format and caps Notes at 4000
    /// characters, then throws if any check failed.
    /// </summary>
    private static void Validate(SupplierUpsertRequest r) => new Validator().Require(r.Name, "Ragione sociale", 200).Email(r.Email, "Email").MaxLength(r.Notes, "Note", 4000).ThrowIfInvalid();
}
