/*
 * Builds the reporting figures for sales, repairs and telecom cases over a date range and an
 * optional site, reading them with SQL through Dapper inside one db.Read call. Resolve turns raw
 * request values into a Scope, checking the permission, site, dates and grouping; Summary and
 * SaleRows then take only that Scope, so the filters and visibility flags they apply are fixed
 * there. Summary registers a business_date SQL function on the connection before any query that
 * needs it, and the private Repairs and Telecom helpers run on that same connection. Breakdowns
 * pass through Groups, which turns rows into labelled entries with a percentage share of a base
 * the caller supplies.
 */
using System.Globalization;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;
using Microsoft.Data.Sqlite;

namespace BelviNex.Data.Stores;

/// <summary>
/// Statistiche di vendite, riparazioni e pratiche telecom per periodo e sede, lette dal registro. Costi e margini
/// solo per chi ha il permesso; le registrazioni interne restano fuori dai totali delle vendite.
/// </summary>
public sealed class StatisticsStore
{
    /// <summary>
    /// Upper bound on the span from start to end in days, checked in Resolve; 2024-01-01 to
    /// 2025-12-31 spans 730 days and passes.
    /// </summary>
    private const int MaxDays = 740;
    /// <summary>
    /// Source of read connections; the queries here run inside db.Read.
    /// </summary>
    private readonly SqliteDatabase db;
    /// <summary>
    /// Supplies today's business date for the default end date and the generation time stamped on
    /// the summary.
    /// </summary>
    private readonly IClock clock;

    public StatisticsStore(SqliteDatabase db, IClock clock)
    {
        this.db = db;
        this.clock = clock;
    }

    /// <summary>
    /// Validates the request and freezes it into a Scope; any failed check throws
    /// ValidationException, so no partial scope is ever returned.
    /// </summary>
    public Scope Resolve(Principal principal, string? siteCode, string? from, string? to, string? grouping)
    {
        // The reports permission is checked before any input is looked at.
        principal.Require(Permission.ReportsView);
        // A blank site code counts as no site; a given code is trimmed and then format-checked.
        var site = string.IsNullOrWhiteSpace(siteCode) ? null : siteCode.Trim();
        if (site is not null && !SiteCodes.IsValid(site)) throw new ValidationException("Sede non valida.");
        // With no site asked for, users who are neither admins nor allowed to see all sites are
        // pinned to their own site, while the others keep a null site, which the queries read as
        // every site; an explicit site must pass RequireSite instead.
        if (site is null)
        {
            if (!principal.IsAdmin && !principal.Has(Permission.SalesViewAllSites)) site = principal.SiteCode;
        }
        else principal.RequireSite(site);
        var today = Iso.Today(clock);
        // A missing end date means today, taken as a business date from the clock.
        var end = string.IsNullOrWhiteSpace(to) ? today : to.Trim();
        if (!Iso.IsBusinessDate(end)) throw new ValidationException("Data finale non valida.");
        // A missing start date means the first of the end date's month: end 2024-03-15 gives start
        // 2024-03-01.
        var start = string.IsNullOrWhiteSpace(from) ? end[..8] + "01" : from.Trim();
        if (!Iso.IsBusinessDate(start) || !Iso.IsBusinessDate(end)) throw new ValidationException("Date non valide (formato AAAA-MM-GG).");
        // Dates in yyyy-MM-dd form sort the same as strings, so an ordinal comparison is enough to
        // reject a reversed range.
        if (string.CompareOrdinal(start, end) > 0) throw new ValidationException("La data iniziale è successiva a quella finale.");
        // Whole days between the two dates; equal dates give 0, which is allowed.
        var days = (DateTime.ParseExact(end, "yyyy-MM-dd", CultureInfo.InvariantCulture) - DateTime.ParseExact(start, "yyyy-MM-dd", CultureInfo.InvariantCulture)).TotalDays;
        if (days > MaxDays) throw new ValidationException($"Periodo troppo lungo: massimo {MaxDays} giorni.");
        // An explicit month is kept; null, empty or day becomes month when the range exceeds 92
        // days, so 2024-01-01 to 2024-06-30, 181 days, is grouped by month even if day was asked;
        // any other value is rejected.
        var group = grouping == "month" ? "month" : grouping is null or "" or "day" ? (days > 92 ? "month" : "day") : throw new ValidationException("Raggruppamento non valido (day | month).");
        // Il segnale C:EP (costi d'acquisto) è riservato ai profili che lo hanno.
        var costs = principal.Has(Permission.CostsView);
        // Le commissioni altrui le vede solo il profilo C:T; gli altri vedono soltanto le proprie.
        var allCommissions = principal.Has(Permission.TelecomCommissionsAll);
        // OperatorId is kept so telecom commissions can be narrowed to the caller's own cases, and
        // the last flag decides whether internal registrations are visible.
        return new Scope(site, start, end, group, costs, allCommissions, principal.OperatorId, principal.Has(Permission.SalesInternalSca));
    }

    /// <summary>
    /// Runs every summary query on one read connection and assembles the whole statistics object,
    /// repair and telecom sections and generation time included.
    /// </summary>
    public StatisticsDto Summary(Scope s) => db.Read(c =>
    {
        // business_date() porta un istante registrato alla data di business, con la stessa regola di Iso.BusinessDate.
        ((SqliteConnection)c).CreateFunction<string?, string?>("business_date", value => value is null ? null : Iso.BusinessDate(Iso.Parse(value)));
        // Le registrazioni interne restano fuori dai totali; tra gli annullati e a parte si contano solo per chi le vede.
        var p = new { site = s.SiteCode, from = s.From, to = s.To, operatorId = s.OperatorId, internalAllowed = s.Internal };
        // Headline totals over sales that are neither voided nor internal registrations; COALESCE
        // turns an empty period into zeros instead of NULL.
        var t = c.QuerySingle<TotalsRow>(
            "SELECT COUNT(*) Count, COALESCE(SUM(s.subtotal_cents),0) Gross, COALESCE(SUM(s.discount_cents),0) Discount, COALESCE(SUM(s.total_cents),0) Net " +
            "FROM sales s WHERE s.business_date BETWEEN @from AND @to AND (@site IS NULL OR s.site_code = @site) AND s.status <> 'annullata' " +
            "AND s.document_type <> 'registrazione_interna'", p);
        // Voided sales are counted apart; internal registrations among them appear only when the
        // scope allows them.
        var voided = c.QuerySingle<(long Count, long Total)>(
            "SELECT COUNT(*), COALESCE(SUM(s.total_cents),0) FROM sales s WHERE s.business_date BETWEEN @from AND @to " +
            "AND (@site IS NULL OR s.site_code = @site) AND (@internalAllowed OR s.document_type <> 'registrazione_interna') AND s.status = 'annullata'",
            p);
        // Le registrazioni interne non annullate si contano a parte.
        var interni = c.QuerySingle<(long Count, long Total)>(
            "SELECT COUNT(*), COALESCE(SUM(s.total_cents),0) FROM sales s WHERE s.business_date BETWEEN @from AND @to " +
            "AND (@site IS NULL OR s.site_code = @site) AND (@internalAllowed OR s.document_type <> 'registrazione_interna') AND s.status <> 'annullata' " +
            "AND s.document_type = 'registrazione_interna'",
            p);
        // Returns are dated by the business date of their own creation time through the registered
        // function, not by the sale's date, so a return inside the period can belong to a sale
        // made earlier.
        var returns = c.QuerySingle<(long Count, long Total)>(
            "SELECT COUNT(*), COALESCE(SUM(r.amount_cents),0) FROM sale_returns r JOIN sales s ON s.id = r.sale_id " +
            "WHERE business_date(r.created_at) BETWEEN @from AND @to AND (@site IS NULL OR s.site_code = @site)", p);
        // Per metodo: un incasso in un metodo che non è né contanti né carta finisce in "altro" invece di sparire dai totali.
        var payments = c.Query<(string Method, long Amount)>(
            "SELECT p.method, COALESCE(SUM(p.amount_cents),0) FROM payments p JOIN sales s ON s.id = p.sale_id " +
            "WHERE s.business_date BETWEEN @from AND @to AND (@site IS NULL OR s.site_code = @site) AND s.status <> 'annullata' " +
            "AND s.document_type <> 'registrazione_interna' GROUP BY p.method", p).ToList();
        // The three buckets are summed in memory from the per-method rows of the query above.
        var cash = payments.Where(x => PaymentMethods.IsCash(x.Method)).Sum(x => x.Amount);
        var card = payments.Where(x => PaymentMethods.IsCard(x.Method)).Sum(x => x.Amount);
        var other = payments.Where(x => !PaymentMethods.IsCash(x.Method) && !PaymentMethods.IsCard(x.Method)).Sum(x => x.Amount);
        // Cost, margin and percentage stay null unless the scope includes costs.
        long? cost = null;
        long? margin = null;
        double? marginPercent = null;
        if (s.Costs)
        {
            // Il costo e il margine si danno solo se ogni riga venduta ha un costo registrato su base netta;
            // la percentuale si calcola sull'imponibile di quelle righe, non sul lordo dello scontrino.
            var m = c.QuerySingle<(long? Cost, long? Margin, long? CostedNet)>(
                "SELECT CASE WHEN COUNT(*) = COUNT(CASE WHEN l.cost_cents IS NOT NULL AND l.cost_basis_snapshot = 'net' THEN CAST(ROUND(l.cost_cents * l.quantity) AS INTEGER) END) THEN SUM(CASE WHEN l.cost_cents IS NOT NULL AND l.cost_basis_snapshot = 'net' THEN CAST(ROUND(l.cost_cents * l.quantity) AS INTEGER) END) END, " +
                "CASE WHEN COUNT(*) = COUNT(CASE WHEN l.cost_cents IS NOT NULL AND l.cost_basis_snapshot = 'net' THEN l.total_cents - l.vat_cents - CAST(ROUND(l.cost_cents * l.quantity) AS INTEGER) END) THEN SUM(CASE WHEN l.cost_cents IS NOT NULL AND l.cost_basis_snapshot = 'net' THEN l.total_cents - l.vat_cents - CAST(ROUND(l.cost_cents * l.quantity) AS INTEGER) END) END, " +
                "CASE WHEN COUNT(*) = COUNT(CASE WHEN l.cost_cents IS NOT NULL AND l.cost_basis_snapshot = 'net' THEN l.total_cents - l.vat_cents END) THEN SUM(CASE WHEN l.cost_cents IS NOT NULL AND l.cost_basis_snapshot = 'net' THEN l.total_cents - l.vat_cents END) END " +
                "FROM sale_lines l JOIN sales s ON s.id = l.sale_id WHERE s.business_date BETWEEN @from AND @to AND (@site IS NULL OR s.site_code = @site) AND s.status <> 'annullata' " +
                "AND s.document_type <> 'registrazione_interna'", p);
            // All or nothing: three lines of which two carry a net cost give COUNT(*) 3 against 2
            // costed lines, so all three values come back null rather than a partial figure; with
            // no lines at all SUM also yields null.
            cost = m.Cost;
            margin = m.Margin;
            // One line of total 1220, VAT 220 and cost 600 gives CostedNet 1000, margin 400 and
            // 40.0 percent; the percentage stays null when CostedNet is not positive or the margin
            // is null.
            marginPercent = m.CostedNet is > 0 && m.Margin is not null ? Math.Round(100.0 * m.Margin.Value / m.CostedNet.Value, 1) : null;
        }
        // The average ticket is integer division of net by count, so 1000 cents over 3 sales gives
        // 333, and 0 when there are no sales.
        var totals = new StatTotalsDto(
            (int)t.Count, t.Gross, t.Discount, t.Net, t.Count > 0 ? t.Net / t.Count : 0,
            (int)voided.Count, voided.Total, (int)returns.Count, returns.Total, (int)interni.Count, interni.Total,
            cost, margin, marginPercent, cash, card, other);
        // Raggruppato per giorno o per mese: il giorno è la data di business, il mese sono i primi sette caratteri
        // della stessa data (YYYY-MM).
        var day = s.Grouping == "month" ? "substr(s.business_date,1,7)" : "s.business_date";
        // The day expression is rewritten from s. to s2. so each correlated subquery sums only
        // payments and lines of sales in the same bucket as the outer group; the literal method
        // names here decide the cash and card columns, and the per-period margin is computed
        // anyway and dropped in the mapping when costs are hidden.
        var periods = c.Query<PeriodRow>(
            $"SELECT {day} Period, COUNT(*) Count, COALESCE(SUM(s.total_cents),0) Total,\r\n" +
            $"              COALESCE((SELECT SUM(p.amount_cents) FROM payments p JOIN sales s2 ON s2.id = p.sale_id WHERE {day.Replace("s.", "s2.")} = {day} AND s2.business_date BETWEEN @from AND @to AND (@site IS NULL OR s2.site_code = @site) AND s2.status <> 'annullata' AND s2.document_type <> 'registrazione_interna' AND p.method = 'contanti'),0) Cash,\r\n" +
            $"              COALESCE((SELECT SUM(p.amount_cents) FROM payments p JOIN sales s2 ON s2.id = p.sale_id WHERE {day.Replace("s.", "s2.")} = {day} AND s2.business_date BETWEEN @from AND @to AND (@site IS NULL OR s2.site_code = @site) AND s2.status <> 'annullata' AND s2.document_type <> 'registrazione_interna' AND p.method IN ('carta','bancomat')),0) Card,\r\n" +
            $"              (SELECT CASE WHEN COUNT(*) = COUNT({PricedLine}) THEN SUM({PricedLine}) END FROM sale_lines l JOIN sales s2 ON s2.id = l.sale_id WHERE {day.Replace("s.", "s2.")} = {day} AND s2.business_date BETWEEN @from AND @to AND (@site IS NULL OR s2.site_code = @site) AND s2.status <> 'annullata' AND s2.document_type <> 'registrazione_interna') Margin\r\n" +
            $"            FROM sales s WHERE {ConsideredSale} GROUP BY {day} ORDER BY {day}", p)
            .Select(r => new StatPeriodDto(r.Period, (int)r.Count, r.Total, r.Cash, r.Card, s.Costs ? r.Margin : null)).ToList();
        // Each site's share is its total over the headline net total, so 2500 of 10000 gives 25.0;
        // the margin subquery is limited to the same site by its own condition.
        var bySite = Groups(c,
            $"SELECT s.site_code Key, s.site_code Label, COUNT(*) Count, 0 Quantity, COALESCE(SUM(s.total_cents),0) Total, (SELECT CASE WHEN COUNT(*) = COUNT({PricedLine}) THEN SUM({PricedLine}) END FROM sale_lines l WHERE l.sale_id IN (SELECT id FROM sales s2 WHERE s2.site_code = s.site_code AND s2.business_date BETWEEN @from AND @to AND s2.status <> 'annullata' AND s2.document_type <> 'registrazione_interna')) Margin FROM sales s WHERE {ConsideredSale} GROUP BY s.site_code ORDER BY Total DESC",
            p, s.Costs, totals.NetCents, SiteLabel);
        // L'operatore può mancare: quelle vendite si raccolgono sotto "Senza operatore".
        var byOperator = Groups(c,
            $"SELECT COALESCE(s.operator_id, 0) Key, COALESCE(o.display_name, 'Senza operatore') Label, COUNT(*) Count, 0 Quantity, COALESCE(SUM(s.total_cents),0) Total, (SELECT CASE WHEN COUNT(*) = COUNT({PricedLine}) THEN SUM({PricedLine}) END FROM sale_lines l WHERE l.sale_id IN (SELECT id FROM sales s2 WHERE COALESCE(s2.operator_id,0) = COALESCE(s.operator_id,0) AND s2.business_date BETWEEN @from AND @to AND (@site IS NULL OR s2.site_code = @site) AND s2.status <> 'annullata' AND s2.document_type <> 'registrazione_interna')) Margin FROM sales s LEFT JOIN operators o ON o.id = s.operator_id WHERE {ConsideredSale} GROUP BY COALESCE(s.operator_id,0), o.display_name ORDER BY Total DESC",
            p, s.Costs, totals.NetCents);
        // This breakdown includes internal registrations when allowed, so its share base adds
        // their total to the net total; no margin is reported here.
        var byDocument = Groups(c,
            "SELECT s.document_type Key, s.document_type Label, COUNT(*) Count, 0 Quantity, COALESCE(SUM(s.total_cents),0) Total, NULL Margin FROM sales s WHERE s.business_date BETWEEN @from AND @to AND (@site IS NULL OR s.site_code = @site) AND (@internalAllowed OR s.document_type <> 'registrazione_interna') AND s.status <> 'annullata' GROUP BY s.document_type ORDER BY Total DESC",
            p, false, totals.NetCents + interni.Total, DocumentLabel);
        // Count is distinct sales, since one sale can have several payment rows; the share base is
        // the sum of the cash, card and other buckets.
        var byMethod = Groups(c,
            "SELECT p.method Key, p.method Label, COUNT(DISTINCT s.id) Count, 0 Quantity, COALESCE(SUM(p.amount_cents),0) Total, NULL Margin FROM payments p JOIN sales s ON s.id = p.sale_id WHERE s.business_date BETWEEN @from AND @to AND (@site IS NULL OR s.site_code = @site) AND s.status <> 'annullata' AND s.document_type <> 'registrazione_interna' GROUP BY p.method ORDER BY Total DESC",
            p, false, cash + card + other, PaymentMethods.Label);
        // Il margine del gruppo esce solo se ogni riga ha un costo su base netta.
        var byKind = Groups(c,
            $"SELECT l.kind Key, l.kind Label, COUNT(DISTINCT s.id) Count, COALESCE(SUM(l.quantity),0) Quantity, COALESCE(SUM(l.total_cents),0) Total, CASE WHEN COUNT(*) = COUNT(CASE WHEN l.cost_cents IS NOT NULL AND l.cost_basis_snapshot = 'net' THEN l.total_cents - l.vat_cents - CAST(ROUND(l.cost_cents * l.quantity) AS INTEGER) END) THEN SUM(CASE WHEN l.cost_cents IS NOT NULL AND l.cost_basis_snapshot = 'net' THEN l.total_cents - l.vat_cents - CAST(ROUND(l.cost_cents * l.quantity) AS INTEGER) END) END Margin FROM sale_lines l JOIN sales s ON s.id = l.sale_id WHERE s.business_date BETWEEN @from AND @to AND (@site IS NULL OR s.site_code = @site) AND s.status <> 'annullata' AND s.document_type <> 'registrazione_interna' GROUP BY l.kind ORDER BY Total DESC",
            p, s.Costs, totals.NetCents, KindLabel);
        // La categoria può mancare a un articolo senza categoria o a una riga libera (senza articolo):
        // i due casi hanno etichette distinte.
        var byCategory = Groups(c,
            "SELECT COALESCE(cat.id, 0) Key, COALESCE(cat.name, CASE WHEN l.product_id IS NULL THEN 'Righe libere' ELSE 'Senza categoria' END) Label, COUNT(DISTINCT s.id) Count, COALESCE(SUM(l.quantity),0) Quantity, COALESCE(SUM(l.total_cents),0) Total, CASE WHEN COUNT(*) = COUNT(CASE WHEN l.cost_cents IS NOT NULL AND l.cost_basis_snapshot = 'net' THEN l.total_cents - l.vat_cents - CAST(ROUND(l.cost_cents * l.quantity) AS INTEGER) END) THEN SUM(CASE WHEN l.cost_cents IS NOT NULL AND l.cost_basis_snapshot = 'net' THEN l.total_cents - l.vat_cents - CAST(ROUND(l.cost_cents * l.quantity) AS INTEGER) END) END Margin\r\n" +
            "            FROM sale_lines l JOIN sales s ON s.id = l.sale_id LEFT JOIN products pr ON pr.id = l.product_id LEFT JOIN categories cat ON cat.id = pr.category_id WHERE s.business_date BETWEEN @from AND @to AND (@site IS NULL OR s.site_code = @site) AND s.status <> 'annullata' AND s.document_type <> 'registrazione_interna' GROUP BY COALESCE(cat.id,0), Label ORDER BY Total DESC LIMIT 60",
            p, s.Costs, totals.NetCents);
        // Top 30 products by total; free lines without a product are left out here, while the
        // category breakdown above keeps them under their own label and stops at 60 groups.
        // Quantities are rounded to two decimals and cost and margin are blanked without the costs
        // permission.
        var byProduct = c.Query<ProductRow>(
            $"SELECT l.product_id ProductId, pr.code Code, COALESCE(pr.description, l.description) Description, cat.name Category, COALESCE(SUM(l.quantity),0) Quantity, COALESCE(SUM(l.total_cents),0) Total, CASE WHEN COUNT(*) = COUNT(CASE WHEN l.cost_cents IS NOT NULL AND l.cost_basis_snapshot = 'net' THEN CAST(ROUND(l.cost_cents * l.quantity) AS INTEGER) END) THEN SUM(CASE WHEN l.cost_cents IS NOT NULL AND l.cost_basis_snapshot = 'net' THEN CAST(ROUND(l.cost_cents * l.quantity) AS INTEGER) END) END Cost, CASE WHEN COUNT(*) = COUNT(CASE WHEN l.cost_cents IS NOT NULL AND l.cost_basis_snapshot = 'net' THEN l.total_cents - l.vat_cents - CAST(ROUND(l.cost_cents * l.quantity) AS INTEGER) END) THEN SUM(CASE WHEN l.cost_cents IS NOT NULL AND l.cost_basis_snapshot = 'net' THEN l.total_cents - l.vat_cents - CAST(ROUND(l.cost_cents * l.quantity) AS INTEGER) END) END Margin\r\n" +
            "            FROM sale_lines l JOIN sales s ON s.id = l.sale_id LEFT JOIN products pr ON pr.id = l.product_id LEFT JOIN categories cat ON cat.id = pr.category_id WHERE s.business_date BETWEEN @from AND @to AND (@site IS NULL OR s.site_code = @site) AND s.status <> 'annullata' AND s.document_type <> 'registrazione_interna' AND l.product_id IS NOT NULL GROUP BY l.product_id ORDER BY Total DESC LIMIT 30", p)
            .Select(r => new StatProductDto(r.ProductId, r.Code, r.Description, r.Category, Math.Round(r.Quantity, 2), r.Total, s.Costs ? r.Cost : null, s.Costs ? r.Margin : null)).ToList();
        // Repairs and Telecom run inside the same lambda, so their use of business_date relies on
        // the function registered at the top.
        return new StatisticsDto(s.SiteCode, s.From, s.To, s.Grouping, s.Costs, totals, periods, bySite, byOperator, byCategory, byKind, byMethod, byDocument, byProduct,
            Repairs(c, s), Telecom(c, s), Iso.Now(clock));
    });

    /// <summary>
    /// Each repair metric uses its own event date, so one repair can count as registered in one
    /// period and delivered in another.
    /// </summary>
    private StatRepairsDto Repairs(System.Data.IDbConnection c, Scope s)
    {
        var p = new { site = s.SiteCode, from = s.From, to = s.To };
        // Registered repairs and their deposits by creation date, leaving out those in the storico
        // status.
        var reg = c.QuerySingle<(long Count, long Deposit)>(
            "SELECT COUNT(*), COALESCE(SUM(r.deposit_cents),0) FROM repairs r WHERE business_date(r.created_at) BETWEEN @from AND @to AND (@site IS NULL OR r.site_code = @site) AND r.status <> 'storico'", p);
        // Delivered value takes the final total, falling back to the estimate and then to 0 when
        // neither is set.
        var del = c.QuerySingle<(long Count, long Total)>(
            "SELECT COUNT(*), COALESCE(SUM(COALESCE(r.total_cents, r.estimate_cents, 0)),0) FROM repairs r WHERE r.status = 'consegnato' AND business_date(r.delivered_at) BETWEEN @from AND @to AND (@site IS NULL OR r.site_code = @site)", p);
        var cancelled = c.ExecuteScalar<long>("SELECT COUNT(*) FROM repairs r WHERE r.status = 'annullato' AND business_date(r.cancelled_at) BETWEEN @from AND @to AND (@site IS NULL OR r.site_code = @site)", p);
        // Open repairs ignore the date range: this is the current count for the site whatever the
        // period.
        var open = c.ExecuteScalar<long>("SELECT COUNT(*) FROM repairs r WHERE r.status NOT IN ('consegnato','annullato','storico') AND (@site IS NULL OR r.site_code = @site)", p);
        // julianday differences give fractional days, so a repair completed 36 hours after
        // creation counts 1.5; AVG over no rows is null and stays null in the result.
        var avgDays = c.ExecuteScalar<double?>(
            "SELECT AVG(julianday(r.completed_at) - julianday(r.created_at)) FROM repairs r WHERE r.completed_at IS NOT NULL AND business_date(r.completed_at) BETWEEN @from AND @to AND (@site IS NULL OR r.site_code = @site) AND r.status <> 'storico'", p);
        // Status and device breakdowns take their share from counts over the registered total, so
        // 5 of 20 gives 25.0.
        var byStatus = Groups(c,
            "SELECT r.status Key, r.status Label, COUNT(*) Count, 0 Quantity, COALESCE(SUM(COALESCE(r.total_cents, r.estimate_cents, 0)),0) Total, NULL Margin FROM repairs r WHERE business_date(r.created_at) BETWEEN @from AND @to AND (@site IS NULL OR r.site_code = @site) AND r.status <> 'storico' GROUP BY r.status ORDER BY Count DESC",
            p, false, reg.Count, RepairStatus.Label, countShare: true);
        // Technician shares use delivered value over the delivered total, with repairs lacking a
        // technician grouped under key 0.
        var byTechnician = Groups(c,
            "SELECT COALESCE(r.technician_id,0) Key, COALESCE(o.display_name,'Senza tecnico') Label, COUNT(*) Count, 0 Quantity, COALESCE(SUM(COALESCE(r.total_cents, r.estimate_cents, 0)),0) Total, NULL Margin FROM repairs r LEFT JOIN operators o ON o.id = r.technician_id WHERE r.status = 'consegnato' AND business_date(r.delivered_at) BETWEEN @from AND @to AND (@site IS NULL OR r.site_code = @site) GROUP BY COALESCE(r.technician_id,0), o.display_name ORDER BY Total DESC",
            p, false, del.Total);
        // Null and empty device types fall into one group keyed by the empty string; only the 20
        // largest groups are returned.
        var byDevice = Groups(c,
            "SELECT COALESCE(r.device_type,'') Key, COALESCE(NULLIF(r.device_type,''),'Non indicato') Label, COUNT(*) Count, 0 Quantity, COALESCE(SUM(COALESCE(r.total_cents, r.estimate_cents, 0)),0) Total, NULL Margin FROM repairs r WHERE business_date(r.created_at) BETWEEN @from AND @to AND (@site IS NULL OR r.site_code = @site) AND r.status <> 'storico' GROUP BY COALESCE(r.device_type,'') ORDER BY Count DESC LIMIT 20",
            p, false, reg.Count, countShare: true);
        // Counts are narrowed to int and the average is rounded to one decimal.
        return new StatRepairsDto((int)reg.Count, (int)del.Count, (int)cancelled, (int)open, del.Total, reg.Deposit, avgDays is null ? null : Math.Round(avgDays.Value, 1), byStatus, byTechnician, byDevice);
    }

    /// <summary>
    /// Case counts and carrier or operation counts are built for everyone, while commission amounts
    /// depend on AllCommissions.
    /// </summary>
    private StatTelecomDto Telecom(System.Data.IDbConnection c, Scope s)
    {
        var p = new { site = s.SiteCode, from = s.From, to = s.To, operatorId = s.OperatorId, internalAllowed = s.Internal };
        // Cases exclude the annullata and stornata states; Open counts the attiva ones, and the
        // confirmed sum reads each case's ledger amount through a scalar subquery.
        var tot = c.QuerySingle<(long Cases, long Open, long? Confirmed, long? Commission)>(
            "SELECT COUNT(*), COALESCE(SUM(CASE WHEN t.status = 'attiva' THEN 1 ELSE 0 END),0), SUM((SELECT l.confirmed_cents FROM commission_ledger l WHERE l.case_id=t.id)), SUM(t.operator_commission_cents) FROM telecom_cases t WHERE business_date(t.created_at) BETWEEN @from AND @to AND (@site IS NULL OR t.site_code = @site) AND t.status NOT IN ('annullata','stornata')", p);
        // Le righe del ledger delle pratiche del periodo: da qui si calcolano le provvigioni maturate.
        var rows = c.Query<CommissionRow>(
            "SELECT t.created_at, t.site_code, t.operator_id, o.display_name operator_name, l.confirmed_cents, l.share_percent FROM telecom_cases t JOIN commission_ledger l ON l.case_id=t.id LEFT JOIN operators o ON o.id=t.operator_id WHERE business_date(t.created_at) BETWEEN @from AND @to AND (@site IS NULL OR t.site_code = @site) AND t.status NOT IN ('annullata','stornata')", p).ToList();
        // Without AllCommissions only the caller's rows count, and rows with no operator never
        // match. Rounding per group matters: two rows of 1005 cents at 10% in the same month, site
        // and operator give 100.5 + 100.5 = 201, where rounding each would give 202.
        var earned = TelecomEarned(s.AllCommissions ? rows : rows.Where(r => r.OperatorId == s.OperatorId));
        // Without AllCommissions the Total column is the literal 0, so amounts are hidden while
        // counts and count-based shares remain.
        var byCarrier = Groups(c,
            $"SELECT t.carrier Key, t.carrier Label, COUNT(*) Count, 0 Quantity, {(s.AllCommissions ? "COALESCE(SUM((SELECT l.confirmed_cents FROM commission_ledger l WHERE l.case_id=t.id)),0)" : "0")} Total, NULL Margin FROM telecom_cases t WHERE business_date(t.created_at) BETWEEN @from AND @to AND (@site IS NULL OR t.site_code = @site) AND t.status NOT IN ('annullata','stornata') GROUP BY t.carrier ORDER BY Count DESC",
            p, false, tot.Cases, countShare: true);
        var byOperation = Groups(c,
            $"SELECT t.operation Key, t.operation Label, COUNT(*) Count, 0 Quantity, {(s.AllCommissions ? "COALESCE(SUM((SELECT l.confirmed_cents FROM commission_ledger l WHERE l.case_id=t.id)),0)" : "0")} Total, NULL Margin FROM telecom_cases t WHERE business_date(t.created_at) BETWEEN @from AND @to AND (@site IS NULL OR t.site_code = @site) AND t.status NOT IN ('annullata','stornata') GROUP BY t.operation ORDER BY Count DESC",
            p, false, tot.Cases, OperationLabel, countShare: true);
        // The per-operator list exists only with AllCommissions; a missing operator gets key 0 and
        // a fixed label, and the share is the group's ledger row count over the case count.
        var byOperator = s.AllCommissions ? rows.GroupBy(r => new { r.OperatorId, r.OperatorName }).Select(g => new StatGroupDto(
            g.Key.OperatorId?.ToString() ?? "0", g.Key.OperatorName ?? "Senza operatore", g.Count(), 0, TelecomEarned(g),
            null, tot.Cases > 0 ? Math.Round(100.0 * g.Count() / tot.Cases, 1) : 0)).ToList() : [];
        // Confirmed is null rather than 0 for restricted users, and the last argument carries
        // their operator id only when the figures are narrowed to them.
        return new StatTelecomDto((int)tot.Cases, (int)tot.Open, s.AllCommissions ? tot.Confirmed ?? 0 : null, earned, byCarrier, byOperation, byOperator, s.AllCommissions ? null : s.OperatorId);
    }

    /// <summary>
    /// Offset is floored at 0 and limit clamped to 1..20000, and ordering by date then id keeps
    /// pages stable; every status, voided included, is extracted with the status in the row.
    /// Payments arrive as text like "contanti 1500;carta 2000" and FormatPayments keeps any part
    /// that is not exactly a method and an integer amount as written.
    /// </summary>
    public IReadOnlyList<StatSaleRowDto> SaleRows(Scope s, int limit = 5000, int offset = 0) => db.Read(c => c.Query<SaleRow>(
        // Costo e margine per scontrino dalle sue righe: NULL se anche una sola riga non ha un costo su base netta.
        "SELECT s.id Id, s.numbering Numbering, s.number Number, s.business_date BusinessDate, s.site_code SiteCode, o.display_name OperatorName,\r\n" +
        "                COALESCE(cu.name, cu.company_name) CustomerName, s.document_type DocumentType, s.status Status, s.total_cents TotalCents, s.discount_cents DiscountCents, s.fiscal_status FiscalStatus,\r\n" +
        "                (SELECT group_concat(p.method || ' ' || p.amount_cents, ';') FROM payments p WHERE p.sale_id = s.id) Payments,\r\n" +
        "                (SELECT CASE WHEN COUNT(*) = COUNT(CASE WHEN l.cost_cents IS NOT NULL AND l.cost_basis_snapshot = 'net' THEN CAST(ROUND(l.cost_cents * l.quantity) AS INTEGER) END) THEN SUM(CASE WHEN l.cost_cents IS NOT NULL AND l.cost_basis_snapshot = 'net' THEN CAST(ROUND(l.cost_cents * l.quantity) AS INTEGER) END) END FROM sale_lines l WHERE l.sale_id = s.id) CostCents,\r\n" +
        $"                (SELECT CASE WHEN COUNT(*) = COUNT({PricedLine}) THEN SUM({PricedLine}) END FROM sale_lines l WHERE l.sale_id = s.id) MarginCents\r\n" +
        "            FROM sales s LEFT JOIN operators o ON o.id = s.operator_id LEFT JOIN customers cu ON cu.id = s.customer_id\r\n" +
        // Le registrazioni interne entrano nell'estrazione solo per chi le vede (C:MI).
        "            WHERE s.business_date BETWEEN @from AND @to AND (@site IS NULL OR s.site_code = @site) AND (@internalAllowed OR s.document_type <> 'registrazione_interna') ORDER BY s.business_date, s.id LIMIT @limit OFFSET @offset",
        new { site = s.SiteCode, from = s.From, to = s.To, internalAllowed = s.Internal, offset = Math.Max(0, offset), limit = Math.Clamp(limit, 1, 20000) })
        .Select(r => new StatSaleRowDto(r.Id, BelviNex.Core.Logic.Numbering.Display(r.Numbering, r.Number), r.BusinessDate, r.SiteCode, r.OperatorName, r.CustomerName, r.DocumentType, r.Status, r.TotalCents,
            r.DiscountCents, FormatPayments(r.Payments), r.FiscalStatus, s.Costs ? r.CostCents : null, s.Costs ? r.MarginCents : null)).ToList());

    // I pagamenti arrivano come "method importo;method importo": nell'estrazione si tengono leggibili.
    private static string FormatPayments(string? raw) => string.IsNullOrEmpty(raw) ? "" : string.Join(", ",
        raw.Split(';').Select(part => part.Split(' ') is { Length: 2 } kv && long.TryParse(kv[1], out var a) ? PaymentMethods.Label(kv[0]) + " " + Money.Format(a) : part));

    /// <summary>
    /// Maps a breakdown query to labelled groups: the label mapper gets the row label, or the key
    /// when it is null; the share uses count or total as countShare says and is 0 when the base is
    /// not positive; margin is blanked unless costs is true.
    /// </summary>
    private static List<StatGroupDto> Groups(System.Data.IDbConnection c, string sql, object p, bool costs, long shareBase, Func<string, string>? label = null, bool countShare = false) => c.Query<GroupRow>(sql, p).Select(r =>
    {
        // Key is an object because breakdowns key by text codes or by integer ids; it becomes a
        // string, empty when null.
        var key = r.Key?.ToString() ?? "";
        var l = label is not null ? label(r.Label ?? key) : r.Label ?? key;
        // With countShare, 3 of 12 cases gives 25.0; otherwise the total is measured against the
        // base.
        var metric = countShare ? r.Count : r.Total;
        return new StatGroupDto(key, l, (int)r.Count, Math.Round(r.Quantity, 2), r.Total, costs ? r.Margin : null,
            shareBase > 0 ? Math.Round(100.0 * metric / shareBase, 1) : 0);
    }).ToList();

    /// <summary>
    /// Codes without a known label are shown as they are; the other label mappers below behave the
    /// same way.
    /// </summary>
    private static string SiteLabel(string code) => code switch { "colli-aminei" => "Colli Aminei", "rione-alto" => "Rione Alto", "piazza-fanzago" => "Piazza Fanzago", _ => code };

    private static string DocumentLabel(string code) => code switch
    {
        "vendita_banco" => "Vendita al banco", "ricevuta" => "Ricevuta", "scontrino_fiscale" => "Scontrino fiscale", "fattura" => "Fattura",
        "registrazione_interna" => "Registrazione interna", _ => code,
    };
    private static string KindLabel(string code) => code switch { "prodotto" => "Articoli", "servizio" => "Servizi e riparazioni", "ricarica" => "Ricariche", "sca" => "SCA", "ricambio" => "Ricambi", _ => code };
    private static string OperationLabel(string code) => code switch { "nuova_linea" => "Nuova linea", "portabilita" => "Portabilità", "cambio_offerta" => "Cambio offerta", "rinnovo" => "Rinnovo", _ => code };

    // Provvigioni maturate: quota confermata per percentuale, sommata e arrotondata per mese di business,
    // sede e operatore, non per singola pratica.
    private static long TelecomEarned(IEnumerable<CommissionRow> rows) =>
        rows.GroupBy(r => (Iso.BusinessDate(Iso.Parse(r.CreatedAt))[..7], r.SiteCode, r.OperatorId))
            .Sum(g => (long)decimal.Round(g.Sum(r => (decimal)r.ConfirmedCents * r.SharePercent / 100m), MidpointRounding.AwayFromZero));

    // Margine netto di una riga con costo registrato su base netta; NULL altrimenti.
    private const string PricedLine = "CASE WHEN l.cost_cents IS NOT NULL AND l.cost_basis_snapshot = 'net' THEN l.total_cents - l.vat_cents - CAST(ROUND(l.cost_cents * l.quantity) AS INTEGER) END";
    // Vendite del periodo e della sede, né annullate né registrazioni interne.
    private const string ConsideredSale = "s.business_date BETWEEN @from AND @to AND (@site IS NULL OR s.site_code = @site) AND s.status <> 'annullata' AND s.document_type <> 'registrazione_interna'";

    /// <summary>
    /// Output of Resolve; Internal governs whether internal registrations appear in voided counts,
    /// the internal totals, the document breakdown and the extraction, while Costs blanks every
    /// cost and margin figure.
    /// </summary>
    public sealed record Scope(string? SiteCode, string From, string To, string Grouping, bool Costs, bool AllCommissions, long OperatorId, bool Internal);

    /// <summary>
    /// One instance per ledger row of a case in the period; TelecomEarned groups them.
    /// </summary>
    private sealed class CommissionRow
    {
        /// <summary>
        /// Parsed and turned into a business date whose first seven characters, YYYY-MM, form the
        /// month key.
        /// </summary>
        public string CreatedAt { get; set; } = "";
        public string SiteCode { get; set; } = "";
        public long? OperatorId { get; set; }
        public string? OperatorName { get; set; }
        public long ConfirmedCents { get; set; }
        /// <summary>
        /// decimal keeps the percentage product exact until the single rounding per group.
        /// </summary>
        public decimal SharePercent { get; set; }
    }

    private sealed class TotalsRow { public long Count { get; set; } public long Gross { get; set; } public long Discount { get; set; } public long Net { get; set; } }
    private sealed class PeriodRow { public string Period { get; set; } = ""; public long Count { get; set; } public long Total { get; set; } public long Cash { get; set; } public long Card { get; set; } public long? Margin { get; set; } }
    /// <summary>
    /// Quantity is a double because summed line quantities can be fractional and are rounded to two
    /// decimals.
    /// </summary>
    private sealed class GroupRow { public object? Key { get; set; } public string? Label { get; set; } public long Count { get; set; } public double Quantity { get; set; } public long Total { get; set; } public long? Margin { get; set; } }
    private sealed class ProductRow { public long? ProductId { get; set; } public string? Code { get; set; } public string Description { get; set; } = ""; public string? Category { get; set; } public double Quantity { get; set; } public long Total { get; set; } public long? Cost { get; set; } public long? Margin { get; set; } }
    /// <summary>
    /// One extraction row; CostCents and MarginCents are null when any line lacks a net-basis cost,
    /// and Payments is the raw concatenated text.
    /// </summary>
    private sealed class SaleRow
    {
        public long Id { get; set; }
        public string Numbering { get; set; } = ""; public long Number { get; set; } public string BusinessDate { get; set; } = ""; public string SiteCode { get; set; } = "";
        public string? OperatorName { get; set; } public string? CustomerName { get; set; } public string DocumentType { get; set; } = "";
        public string Status { get; set; } = ""; public string FiscalStatus { get; set; } = "";
        public long TotalCents { get; set; } public long DiscountCents { get; set; } public string? Payments { get; set; }
        public long? CostCents { get; set; } public long? MarginCents { get; set; }
    }
}
