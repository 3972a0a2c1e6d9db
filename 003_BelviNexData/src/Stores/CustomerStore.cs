/*
 * Keeps customers in SQLite through Dapper, offering paged search, a duplicate lookup, create,
 * version-checked update and a merge of two records. Reads go through db.Read. Each write runs
 * inside db.InTransaction, where StoreHelpers records an audit entry and a change row. The change
 * event comes back out of the transaction and is published through the notifier only after
 * InTransaction returns. Create and Update both validate the request first and share the cleaned,
 * normalized parameter set built by Parameters.
 */
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

/// <summary>Persistent customer registry with duplicate detection and controlled merge.</summary>
public sealed class CustomerStore
{
    /// <summary>
    /// The clock supplies the timestamp written to created_at, updated_at and the audit rows. The
    /// notifier receives one change event per successful write.
    /// </summary>
    private readonly SqliteDatabase db;
    private readonly IClock clock;
    private readonly IChangeNotifier notifier;

    public CustomerStore(SqliteDatabase db, IClock clock, IChangeNotifier notifier)
    {
        this.db = db;
        this.clock = clock;
        this.notifier = notifier;
    }

    /// <summary>
    /// Maps the entity positionally to the CustomerDto constructor, so argument order must follow
    /// that constructor; a new column needs adding in both places.
    /// </summary>
    public static CustomerDto ToDto(Customer c) =>
        new(
            c.Id, c.Kind, c.Name, c.FirstName, c.LastName, c.CompanyName, c.TaxCode, c.VatNumber, c.SdiCode, c.Pec,
            c.Phone, c.Phone2, c.Email, c.Address, c.Zip, c.City, c.Province, c.Country, c.Notes,
            c.ConsentMarketing, c.IsSupplier, c.Active, c.LegacyCode, c.CreatedAt, c.UpdatedAt, c.Version);

    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    public Customer? Get(long id) => db.Read(c => c.QuerySingleOrDefault<Customer>(
        "SELECT * FROM customers WHERE id = @id", new { id }));

    public Page<CustomerDto> Search(string? query, bool includeInactive, int pageNumber, int pageSize)
    {
        // Out-of-range paging is corrected rather than rejected: pageSize 0 becomes 1, 900 becomes
        // 500, and pageNumber -3 becomes 1, so the offset is never negative.
        pageSize = Math.Clamp(pageSize, 1, 500);
        pageNumber = Math.Max(1, pageNumber);
        // Starting with "1=1" lets every later clause be appended with " AND".
        var where = includeInactive ? "1=1" : "active = 1";
        // Digits are pulled from the query for phone matching, e.g. "333 12-34" gives "3331234".
        var digits = new string((query ?? string.Empty).Where(char.IsDigit).ToArray());
        var parameters = new DynamicParameters();
        if (!string.IsNullOrWhiteSpace(query))
        {
            where += " AND (name LIKE @like COLLATE NOCASE OR company_name LIKE @like COLLATE NOCASE OR email LIKE @like COLLATE NOCASE O" +
                     "R tax_code LIKE @like COLLATE NOCASE OR vat_number LIKE @like OR legacy_code LIKE @like";
            // Phone matching is added only for three or more digits. Stored phones are stripped of
            // spaces, dashes and slashes before the LIKE.
            if (digits.Length >= 3)
            {
                where += " OR replace(replace(replace(phone,' ',''),'-',''),'/','') LIKE @digits OR replace(replace(replace(phone2,' '" +
                         ",''),'-',''),'/','') LIKE @digits";
            }
            where += ")";
            // Both parameters are added whenever the query is non-blank; @digits simply goes
            // unused when the phone clause was skipped.
            parameters.Add("like", StoreHelpers.Like(query));
            parameters.Add("digits", "%" + digits + "%");
        }
        parameters.Add("offset", (pageNumber - 1) * pageSize);
        parameters.Add("limit", pageSize);
        return db.Read(c =>
        {
            // The count and the page query share the same filter and parameters inside one Read
            // call, so total counts every match, not only the returned page.
            var total = (int)c.ExecuteScalar<long>("SELECT COUNT(*) FROM customers WHERE " + where, parameters);
            var items = c.Query<Customer>(
                "SELECT * FROM customers WHERE " + where + " ORDER BY name COLLATE NOCASE LIMIT @limit OFFSET @offset", parameters)
                .Select(ToDto).ToList();
            return new Page<CustomerDto>(items, total, pageNumber, pageSize);
        });
    }

    /// <summary>
    /// Runs exact-match lookups in a fixed order: phones, email, tax code, VAT number, then name.
    /// excludeId lets an edit skip the record being edited; a null excludeId filters nothing.
    /// </summary>
    public IReadOnlyList<CustomerDuplicateDto> FindDuplicates(CustomerUpsertRequest request, long? excludeId)
    {
        return db.Read(c =>
        {
            var results = new List<CustomerDuplicateDto>();
            void Add(IEnumerable<Customer> rows, string reason)
            {
                // An id already reported under an earlier reason is not added again, so each
                // duplicate carries the first reason that matched it.
                results.AddRange(rows.Where(r => r.Id != excludeId && results.All(x => x.Id != r.Id))
                    .Select(r => new CustomerDuplicateDto(r.Id, r.Name, r.Phone, r.Email, r.TaxCode, reason)));
            }
            // Each phone is reduced to digits and '+', and only results of at least six characters
            // are searched. For example, "+39 333-1234567" becomes "+393331234567".
            foreach (var phone in new[] { request.Phone, request.Phone2 }.Select(NormalizePhone).Where(p => p != null && p.Length >= 6))
            {
                Add(c.Query<Customer>(
                    "SELECT * FROM customers WHERE replace(replace(replace(COALESCE(phone,''),' ',''),'-',''),'/','') = @p OR replace(" +
                    "replace(replace(COALESCE(phone2,''),' ',''),'-',''),'/','') = @p", new { p = phone }), "stesso numero di telefono");
            }
            // Email and tax code compare case-insensitively. VAT number compares exactly. A field
            // that cleans to null skips its query.
            if (StoreHelpers.Clean(request.Email) is { } email)
            {
                Add(c.Query<Customer>("SELECT * FROM customers WHERE email = @email COLLATE NOCASE", new { email }), "stessa email");
            }
            if (StoreHelpers.Clean(request.TaxCode) is { } tax)
            {
                Add(c.Query<Customer>("SELECT * FROM customers WHERE tax_code = @tax COLLATE NOCASE", new { tax }), "stesso codice fiscale");
            }
            if (StoreHelpers.Clean(request.VatNumber) is { } vat)
            {
                Add(c.Query<Customer>("SELECT * FROM customers WHERE vat_number = @vat", new { vat }), "stessa partita IVA");
            }
            if (StoreHelpers.Clean(request.Name) is { } name)
            {
                Add(c.Query<Customer>("SELECT * FROM customers WHERE name = @name COLLATE NOCASE", new { name }), "stesso nome");
            }
            return results;
        });
    }

    /// <summary>
    /// Validation runs before the transaction opens, so an invalid request never reaches the
    /// database.
    /// </summary>
    public Customer Create(CustomerUpsertRequest request, Actor actor)
    {
        Validate(request);
        var now = Iso.Now(clock);
        var result = db.InTransaction(
            (c, t) =>
            {
                // New rows always get is_supplier 0 and source 'manuale'. One statement inserts
                // the row and returns its rowid.
                var id = c.ExecuteScalar<long>(
                    """
                INSERT INTO customers(kind, name, first_name, last_name, company_name, tax_code, vat_number, sdi_code, pec, phone, phone2, email, address, zip, city, province, country, notes, consent_marketing, is_supplier, active, source, created_at, updated_at)
                VALUES (@Kind, @Name, @FirstName, @LastName, @CompanyName, @TaxCode, @VatNumber, @SdiCode, @Pec, @Phone, @Phone2, @Email, @Address, @Zip, @City, @Province, @Country, @Notes, @Consent, 0, @Active, 'manuale', @now, @now); SELECT last_insert_rowid();
                """, Parameters(request, now), t);
                // The row is read back so the audit entry and the return value include values the
                // insert did not set, such as version.
                var created = c.QuerySingle<Customer>("SELECT * FROM customers WHERE id = @id", new { id }, t);
                StoreHelpers.Audit(c, t, actor, now, "create", "customer", id, before: null, ToDto(created));
                var ev = StoreHelpers.Change(c, t, now, "customer", id, "create", actor.SiteCode);
                return (created, ev);
            },
            serializable: false);
        // This line is reached only if InTransaction returned, so a failed transaction publishes
        // nothing.
        notifier.Publish(result.ev);
        return result.created;
    }

    public Customer Update(long id, CustomerUpsertRequest request, Actor actor)
    {
        Validate(request);
        var now = Iso.Now(clock);
        var result = db.InTransaction(
            (c, t) =>
            {
                // The current row is read inside the same transaction, giving both the stored
                // version and the audit before-image.
                var before = c.QuerySingleOrDefault<Customer>("SELECT * FROM customers WHERE id = @id", new { id }, t)
                    ?? throw new NotFoundException("Cliente non trovato.");
                // The caller's ExpectedVersion is checked before any write. The UPDATE then bumps
                // version by one, so a client still holding the old number is checked against the
                // new one.
                StoreHelpers.EnsureVersion(request.ExpectedVersion, before.Version, "Il cliente");
                var p = Parameters(request, now);
                p.Add("id", id);
                c.Execute(
                    """
                UPDATE customers SET kind = @Kind, name = @Name, first_name = @FirstName, last_name = @LastName, company_name = @CompanyName, tax_code = @TaxCode, vat_number = @VatNumber, sdi_code = @SdiCode, pec = @Pec,
                phone = @Phone, phone2 = @Phone2, email = @Email, address = @Address, zip = @Zip, city = @City, province = @Province, country = @Country, notes = @Notes, consent_marketing = @Consent, active = @Active,
                updated_at = @now, version = version + 1 WHERE id = @id
                """, p, t);
                // The row is read again after the update to give the audit its after-image and the
                // caller its result.
                var after = c.QuerySingle<Customer>("SELECT * FROM customers WHERE id = @id", new { id }, t);
                StoreHelpers.Audit(c, t, actor, now, "update", "customer", id, ToDto(before), ToDto(after));
                var ev = StoreHelpers.Change(c, t, now, "customer", id, "update", actor.SiteCode);
                return (after, ev);
            },
            serializable: false);
        notifier.Publish(result.ev);
        return result.after;
    }

    /// <summary>Merges two mistaken records: sales, repairs and cases move to the kept customer; the other becomes inactive.</summary>
    public Customer Merge(long keepId, long mergeId, Actor actor)
    {
        // Merging a record into itself is rejected before any database work.
        if (keepId == mergeId) throw new ValidationException("Scegliere due clienti diversi.");
        var now = Iso.Now(clock);
        var result = db.InTransaction(
            (c, t) =>
            {
                // Both records must exist; either missing aborts the transaction before anything
                // moves.
                if (c.QuerySingleOrDefault<Customer>("SELECT * FROM customers WHERE id = @id", new { id = keepId }, t) is null)
                {
                    throw new NotFoundException("Cliente principale non trovato.");
                }
                var other = c.QuerySingleOrDefault<Customer>("SELECT * FROM customers WHERE id = @id", new { id = mergeId }, t)
                    ?? throw new NotFoundException("Cliente da unire non trovato.");
                // Every sale, repair and telecom or energy case of the merged customer is
                // reassigned to the kept one.
                foreach (var table in new[] { "sales", "repairs", "telecom_cases", "energy_cases" })
                {
                    c.Execute($"UPDATE {table} SET customer_id = @keepId WHERE customer_id = @mergeId", new { keepId, mergeId }, t);
                }
                // Fill missing fields on the kept record from the merged one.
                c.Execute(
                    "UPDATE customers SET phone2 = COALESCE(phone2, @phone), email = COALESCE(email, @email), tax_code = COALESCE(tax_code," +
                    " @tax), vat_number = COALESCE(vat_number, @vat), notes = COALESCE(notes, '') || CASE WHEN @notes IS NULL THEN '' E" +
                    "LSE char(10) || @notes END, updated_at = @now, version = version + 1 WHERE id = @keepId",
                    new { keepId, phone = other.Phone, email = other.Email, tax = other.TaxCode, vat = other.VatNumber, notes = other.Notes, now }, t);
                // The merged record stays in the table but is deactivated. A line such as "Unito
                // nel cliente #12 il <now>" is appended to its notes.
                c.Execute(
                    "UPDATE customers SET active = 0, notes = COALESCE(notes,'') || @note, updated_at = @now, version = version + 1 WHER" +
                    "E id = @mergeId",
                    new { mergeId, note = $"\nUnito nel cliente #{keepId} il {now}", now }, t);
                var kept = c.QuerySingle<Customer>("SELECT * FROM customers WHERE id = @id", new { id = keepId }, t);
                // The audit pairs the merged record as before-image with the updated kept record
                // as after-image.
                StoreHelpers.Audit(c, t, actor, now, "merge", "customer", keepId, ToDto(other), ToDto(kept));
                // Change rows are written for both ids, but only the kept customer's event is
                // returned and published.
                StoreHelpers.Change(c, t, now, "customer", mergeId, "update", actor.SiteCode);
                var ev = StoreHelpers.Change(c, t, now, "customer", keepId, "update", actor.SiteCode);
                return (kept, ev);
            },
            serializable: false);
        notifier.Publish(result.ev);
        return result.kept;
    }

    /// <summary>
    /// Name falls back from Name to CompanyName to first plus last name. For example, FirstName
    /// null and LastName "Rossi" gives " Rossi", trimmed to "Rossi".
    /// </summary>
    private static DynamicParameters Parameters(CustomerUpsertRequest r, string now)
    {
        var p = new DynamicParameters();
        var name = StoreHelpers.Clean(r.Name) ?? StoreHelpers.Clean(r.CompanyName) ?? (r.FirstName + " " + r.LastName).Trim();
        p.Add("Kind", r.Kind);
        p.Add("Name", name);
        p.Add("FirstName", StoreHelpers.Clean(r.FirstName));
        p.Add("LastName", StoreHelpers.Clean(r.LastName));
        p.Add("CompanyName", StoreHelpers.Clean(r.CompanyName));
        // Tax code, SDI code, province and country are upper-cased. Country defaults to "IT" when
        // it cleans to null.
        p.Add("TaxCode", StoreHelpers.Clean(r.TaxCode)?.ToUpperInvariant());
        p.Add("VatNumber", StoreHelpers.Clean(r.VatNumber));
        p.Add("SdiCode", StoreHelpers.Clean(r.SdiCode)?.ToUpperInvariant());
        p.Add("Pec", StoreHelpers.Clean(r.Pec));
        p.Add("Phone", StoreHelpers.Clean(r.Phone));
        p.Add("Phone2", StoreHelpers.Clean(r.Phone2));
        p.Add("Email", StoreHelpers.Clean(r.Email));
        p.Add("Address", StoreHelpers.Clean(r.Address));
        p.Add("Zip", StoreHelpers.Clean(r.Zip));
        p.Add("City", StoreHelpers.Clean(r.City));
        p.Add("Province", StoreHelpers.Clean(r.Province)?.ToUpperInvariant());
        p.Add("Country", StoreHelpers.Clean(r.Country)?.ToUpperInvariant() ?? "IT");
        p.Add("Notes", StoreHelpers.Clean(r.Notes));
        // Booleans are stored as 1 or 0.
        p.Add("Consent", r.ConsentMarketing ? 1 : 0);
        p.Add("Active", r.Active ? 1 : 0);
        p.Add("now", now);
        return p;
    }

    /// <summary>
    /// All checks are chained on one validator, and ThrowIfInvalid is called only after the
    /// conditional company rule.
    /// </summary>
    private static void Validate(CustomerUpsertRequest r)
    {
        var validator = new Validator()
            .OneOf(r.Kind, CustomerKinds.All, "Tipo cliente")
            .MaxLength(r.Notes, "Note", 4000)
            .Email(r.Email, "Email")
            .Email(r.Pec, "PEC");
        // A first name alone does not satisfy this rule; it needs Name, CompanyName or LastName.
        validator.Must(
            !string.IsNullOrWhiteSpace(r.Name) || !string.IsNullOrWhiteSpace(r.CompanyName) || !string.IsNullOrWhiteSpace(r.LastName),
            "Indicare almeno il nome, il cognome o la ragione sociale.");
        // Only the "azienda" kind adds the requirement of a VAT number, tax code or company name.
        if (r.Kind == "azienda")
        {
            validator.Must(
                !string.IsNullOrWhiteSpace(r.VatNumber) || !string.IsNullOrWhiteSpace(r.TaxCode) || !string.IsNullOrWhiteSpace(r.CompanyName),
                "Per un'azienda indicare ragione sociale, partita IVA o codice fiscale.");
        }
        validator.ThrowIfInvalid();
    }

    /// <summary>
    /// Null stays null. Any other input keeps only digits and '+', so a string with neither becomes
    /// empty and is dropped by the length filter in FindDuplicates.
    /// </summary>
    private static string? NormalizePhone(string? phone) =>
        phone is null ? null : new string(phone.Where(ch => char.IsDigit(ch) || ch == '+').ToArray());
}
