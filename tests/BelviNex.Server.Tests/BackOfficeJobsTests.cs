/*
 * Exercises the back-office routes of a running server end to end. The BackOfficeServer fixture
 * starts one server with demo data for the whole class, and every test shares it, so records made
 * by one test stay visible to the others. That is why list checks use Contains, >= or a lookup by
 * id rather than exact counts. Admin holds an operator session together with its terminal token.
 * Other clients are built from that token alone (a terminal with no operator), from a freshly
 * paired terminal, or from a clerk login created on demand. The first group of tests follows the
 * normal paths and the second group the refusals and replay rules, with helpers that upload
 * statements, generate supplier PDFs and a dump folder, and read XLSX exports.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BelviNex.Core.Contracts;
using ExcelDataReader;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace BelviNex.Server.Tests;

/// <summary>The demo server shared by the back-office job tests: demo catalogue and stock at colli-aminei.</summary>
public sealed class BackOfficeServer : IAsyncLifetime
{
    /// <summary>
    /// A single host for the class. It is created with the fixture and started by InitializeAsync,
    /// once per test class.
    /// </summary>
    public ServerHost Host { get; } = new();
    public Task InitializeAsync()
    {
        // Set before InitializeAsync starts the server. The tests search for demo products such as
        // "Pellicola vetro", "Auricolari" and "Cavo USB-C", and for the colli-aminei site.
        Host.Environment["ELRAVIA_Elravia__Demo"] = "true";
        return Host.InitializeAsync();
    }
    public Task DisposeAsync() => Host.DisposeAsync();
}

/// <summary>
/// Back-office jobs through the real server, with the routes and bodies of the client view models
/// (Admin, Treasury, Reports, Statistics, PriceBatches, SupplierCatalog, PrintQueue, Chat, Import,
/// Settings); then the rules and error paths they rest on.
/// </summary>
public sealed class BackOfficeJobsTests(BackOfficeServer fixture) : IClassFixture<BackOfficeServer>
{
    /// <summary>
    /// Every client below addresses the same server, so data created here outlives the test that
    /// made it.
    /// </summary>
    private readonly ServerHost _server = fixture.Host;
    private Api Admin => _server.Admin;
    /// <summary>The server's business day (Rome), which dates sales and price lists.</summary>
    private static readonly string Today = BelviNex.Core.Logic.Iso.BusinessDate(DateTimeOffset.UtcNow);

    /// <summary>
    /// Fixes every field except description, amount, due date and recurrence. Tests change the rest
    /// with a with-expression, as the personal-deadline test does for Personal and RequestId.
    /// </summary>
    private static AdminPaymentUpsertRequest Payment(string description, long cents, string due, string recurrence = "nessuna")
        => new("fornitore", description, "Fornitore Srl", cents, due, recurrence, "colli-aminei", null!, null, false, null!);

    /// <summary>
    /// Re-reads one payment by fetching the whole list and selecting the id; Single fails the test
    /// if the id is absent. Because the lambda reads t.Result, a failed list request surfaces as an
    /// AggregateException.
    /// </summary>
    private Task<AdminPaymentDto> PaymentAsync(long id)
        => Admin.GetAsync<List<AdminPaymentDto>>("api/v1/admin/payments").ContinueWith(t => t.Result.Single(x => x.Id == id));

    [Fact]
    public async Task Payments_DueSeriesPayHistoryVoidAndReminders()
    {
        // Due three days after the business day, so the reminder at the end of this test falls in
        // the "entro 7 giorni" band.
        var due = DateTime.Parse(Today).AddDays(3).ToString("yyyy-MM-dd");
        // Recurrence "mensile" marks this payment as the base of a monthly series.
        var rent = await Admin.PostAsync<AdminPaymentDto>("api/v1/admin/payments", Payment("Affitto negozio", 120000, due, "mensile"));
        Assert.Equal("da_pagare", rent.Status);
        // The save is audited and goes out on the change feed that the Admin and Dashboard screens reload on.
        Assert.Equal("create", Assert.Single(await Admin.GetAsync<List<AuditEntryDto>>($"api/v1/audit?entity=admin_payment&entityId={rent.Id}")).Action);
        Assert.Contains(await Admin.GetAsync<List<ChangeEventDto>>("api/v1/changes?since=0"), x => x.Entity == "admin_payment" && x.EntityId == rent.Id.ToString());

        // The series generates the next deadlines up to 90 days ahead (MaintenanceService runs the
        // same generation every 15 minutes).
        await Admin.SendAsync<JsonElement>(HttpMethod.Post, $"api/v1/admin/payments/{rent.Id}/series/true");
        // Only rows with this description are counted, because other tests add payments too. A
        // monthly series from a first due date three days out, with a 90-day horizon, holds 3 or 4
        // deadlines depending on month lengths.
        var series = (await Admin.GetAsync<List<AdminPaymentDto>>("api/v1/admin/payments")).Where(x => x.Description == "Affitto negozio").ToList();
        Assert.InRange(series.Count, 3, 4);
        Assert.All(series, x => Assert.Equal(series[0].SeriesId, x.SeriesId));
        // The generated deadline follows the first one by exactly one calendar month, and the list
        // order puts the first deadline before it.
        Assert.Equal(DateTime.Parse(due).AddMonths(1).ToString("yyyy-MM-dd"), series[1].DueDate);

        // Re-read so that the pay request quotes the current Version; the stale-version test shows
        // that a mismatched Version is refused with 409.
        rent = await PaymentAsync(rent.Id);
        // The request id combines payment id, version and amount, so sending the identical call
        // again is treated as a replay, not a second payment.
        var partial = await Admin.PostAsync<AdminPaymentDto>($"api/v1/admin/payments/{rent.Id}/pay",
            new AdminPaymentPayRequest(20000, null!, null!, rent.Version, $"manual:{rent.Id}:{rent.Version}:20000"));
        // 20000 of 120000 paid gives "parziale". The next 100000 brings the paid total to 120000
        // and the status to "pagato".
        Assert.Equal(("parziale", 20000L), (partial.Status, partial.PaidCents));
        var paid = await Admin.PostAsync<AdminPaymentDto>($"api/v1/admin/payments/{rent.Id}/pay",
            new AdminPaymentPayRequest(100000, null!, null!, partial.Version, $"manual:{rent.Id}:{partial.Version}:100000"));
        Assert.Equal("pagato", paid.Status);

        var history = await Admin.GetAsync<List<PaymentEventDto>>($"api/v1/admin/payments/{rent.Id}/history");
        // History is listed oldest first, so history[1] is the 100000 event.
        Assert.Equal([20000L, 100000L], history.Select(x => x.AmountCents));
        // Voiding the 100000 event takes it back out: the paid amount returns to 20000 and the
        // status to "parziale". The void reason is stored on the event, as the re-read history
        // shows.
        var voided = await Admin.PostAsync<AdminPaymentDto>($"api/v1/admin/payments/{rent.Id}/history/{history[1].Id}/void",
            new PaymentVoidRequest("void:" + history[1].Id, "Bonifico respinto dalla banca", paid.Version));
        Assert.Equal(("parziale", 20000L), (voided.Status, voided.PaidCents));
        history = await Admin.GetAsync<List<PaymentEventDto>>($"api/v1/admin/payments/{rent.Id}/history");
        Assert.Equal("Bonifico respinto dalla banca", history[1].VoidReason);

        var reminders = await Admin.GetAsync<List<PaymentReminderDto>>("api/v1/admin/reminders");
        var reminder = Assert.Single(reminders, x => x.PaymentId == rent.Id);
        // After the void, 120000 − 20000 = 100000 is still owed, and the due date three days away
        // gives the urgency text.
        Assert.Equal((100000L, "entro 7 giorni"), (reminder.RemainingCents, reminder.Urgency));

        // Stopping the series keeps what was generated.
        await Admin.SendAsync<JsonElement>(HttpMethod.Post, $"api/v1/admin/payments/{rent.Id}/series/false");
        Assert.Equal(series.Count, (await Admin.GetAsync<List<AdminPaymentDto>>("api/v1/admin/payments")).Count(x => x.Description == "Affitto negozio"));
    }

    [Fact]
    public async Task Treasury_StatementPreviewedCommittedAndAllocated()
    {
        // The account opens with a balance of 500000 cents, which the balance check below starts
        // from.
        var account = await Admin.PostAsync<TreasuryAccountDto>("api/v1/treasury/accounts",
            new TreasuryAccountRequest("Conto BCC", "operativo", 500000, "2025-01-01"));
        // The bill for 18000 is the same amount as the statement's debit, so the allocation below
        // settles it exactly.
        var bill = await Admin.PostAsync<AdminPaymentDto>("api/v1/admin/payments", Payment("Bolletta luce", 18000, DateTime.Parse(Today).AddDays(10).ToString("yyyy-MM-dd")));

        // A semicolon CSV with Italian number format: "-180,00" is −18000 cents and "1.250,50",
        // with a thousands dot, is 125050 cents. "abc" cannot be read, so that row's status is
        // "errore". The CRO references are what later marks repeated rows.
        var csv = "Data contabile;Data valuta;Descrizione;Importo;Riferimento\r\n" +
                  "03/02/2025;03/02/2025;Addebito ENEL bolletta;-180,00;CRO1001\r\n" +
                  "04/02/2025;04/02/2025;Incasso POS;1.250,50;CRO1002\r\n" +
                  "05/02/2025;05/02/2025;Riga rotta;abc;CRO1003\r\n";
        var preview = await UploadStatement(account.Id, "estratto.csv", csv);
        Assert.Equal(["nuova", "nuova", "errore"], preview.Rows.Select(x => x.Status));
        Assert.Equal([-18000L, 125050L], preview.Rows.Take(2).Select(x => x.AmountCents));

        // Only the two readable rows are committed, chosen by their Row numbers. The false flag is
        // the confirmation that the repeat test sets to true for "da_verificare" rows.
        var committed = await Admin.PostAsync<TreasuryImportPreview>($"api/v1/treasury/imports/{preview.Id}/commit",
            new TreasuryImportCommitRequest([preview.Rows[0].Row, preview.Rows[1].Row], false));
        Assert.Equal("completato", committed.Status);
        var accounts = await Admin.GetAsync<List<TreasuryAccountDto>>("api/v1/treasury/accounts");
        // The balance is the opening amount plus the booked movements: 500000 − 18000 + 125050 =
        // 607050.
        Assert.Equal(500000 - 18000 + 125050, accounts.Single(x => x.Id == account.Id).BalanceCents);

        var transactions = await Admin.GetAsync<List<TreasuryTransactionDto>>($"api/v1/treasury/accounts/{account.Id}/transactions");
        var outflow = transactions.Single(x => x.AmountCents == -18000);
        // Allocating the −18000 outflow to the 18000 bill pays it in full. Its PaidAt is the
        // movement's date, 03/02/2025, not today.
        var allocated = await Admin.PostAsync<AdminPaymentDto>($"api/v1/treasury/transactions/{outflow.Id}/allocate",
            new TreasuryAllocationRequest(bill.Id, 18000, bill.Version, Guid.NewGuid().ToString("N"), "ENEL febbraio"));
        Assert.Equal(("pagato", "2025-02-03"), (allocated.Status, allocated.PaidAt));
        // The bank movement records the 18000 now allocated, and the bill's only payment event
        // links back to that movement.
        Assert.Equal(18000, (await Admin.GetAsync<List<TreasuryTransactionDto>>($"api/v1/treasury/accounts/{account.Id}/transactions")).Single(x => x.Id == outflow.Id).AllocatedCents);
        Assert.Equal(outflow.Id, Assert.Single(await Admin.GetAsync<List<PaymentEventDto>>($"api/v1/admin/payments/{bill.Id}/history")).BankTransactionId);

        // The same file again gives back the same import; a new file repeating a reference is a duplicate.
        Assert.Equal(preview.Id, (await UploadStatement(account.Id, "estratto.csv", csv)).Id);
        // Uploading the same bytes under the same name returns the same import id. A different
        // file that repeats the CRO1001 and CRO1002 references marks both rows "duplicata", and
        // only the changed third row is "nuova".
        var again = await UploadStatement(account.Id, "estratto-2.csv", csv.Replace("Riga rotta;abc", "Altro;-1,00"));
        Assert.Equal(["duplicata", "duplicata", "nuova"], again.Rows.Select(x => x.Status));
    }

    /// <summary>
    /// Encodes the text as UTF-8 and delegates to the byte overload.
    /// </summary>
    private Task<TreasuryImportPreview> UploadStatement(long accountId, string fileName, string text) => UploadStatement(accountId, fileName, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Sends the file as multipart field "file" with a generic octet-stream type, so the format is
    /// not given by the content type. A failed status fails the test and shows the response body as
    /// the message.
    /// </summary>
    private async Task<TreasuryImportPreview> UploadStatement(long accountId, string fileName, byte[] bytes)
    {
        var form = new MultipartFormDataContent();
        var part = new ByteArrayContent(bytes);
        part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(part, "file", fileName);
        using var response = await Admin.Http.PostAsync($"api/v1/treasury/accounts/{accountId}/preview", form);
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        return JsonSerializer.Deserialize<TreasuryImportPreview>(body, ServerHost.Json)!;
    }

    /// <summary>
    /// Sells the first product matching the search text at its list price, with no discount, paid
    /// in full in cash. A fresh request id makes every call a separate sale.
    /// </summary>
    private async Task<SaleDto> SellAsync(string productCode, int quantity)
    {
        var product = (await Admin.GetAsync<Page<ProductDto>>("api/v1/products?q=" + Uri.EscapeDataString(productCode))).Items.First();
        // Unit price × quantity, so the single cash payment matches the sale exactly; two cables
        // at 990 give 1980.
        var total = product.PriceCents * quantity;
        return await Admin.PostAsync<SaleDto>("api/v1/sales", new SaleCreateRequest("colli-aminei", null, "vendita_banco",
            [new SaleLineRequest(product.Id, null, product.Description, "prodotto", quantity, product.PriceCents, 0, product.VatCode)],
            0, [new PaymentRequest("contanti", total, null)], null, Guid.NewGuid().ToString("N"), null));
    }

    [Fact]
    public async Task Reports_SalesPeriodExportedAsCsvAndXlsx_StatisticsByGrouping()
    {
        // The day's totals include 1980 for the two cables and 2990 for the earbuds, plus whatever
        // other tests sold today, hence the >= checks.
        await SellAsync("Cavo USB-C", 2);
        await SellAsync("Auricolari", 1);
        // The same query string serves the JSON report and both exports, so they describe the same
        // rows.
        var query = $"from={Today}&to={Today}&groupBy=articolo&siteCode=colli-aminei&includeInternal=false";
        var report = await Admin.GetAsync<ReportDto>("api/v1/reports/sales?" + query);
        var cable = report.Rows.Single(x => x.Label == "Cavo USB-C 1 m");
        Assert.Equal((1, 2.0, 1980L), (cable.Documents, cable.Units, cable.GrossCents));
        Assert.True(report.Total.GrossCents >= 1980 + 2990);

        var csv = Encoding.UTF8.GetString(await Admin.Http.GetByteArrayAsync("api/v1/reports/sales/export?" + query + "&format=csv"));
        // The CSV begins with a UTF-8 byte order mark and uses semicolons. Amounts are in euros
        // with a decimal comma and no trailing zero, so 1980 cents is written "19,8".
        Assert.StartsWith("\uFEFFRaggruppamento;Documenti;", csv);
        Assert.Contains("Cavo USB-C 1 m;1;2;19,8;", csv);

        var xlsx = await Admin.Http.GetByteArrayAsync("api/v1/reports/sales/export?" + query + "&format=xlsx");
        // In the XLSX the first row is the header, the amounts are numeric euros (19.8), and the
        // last row is the period total.
        var sheet = ReadSheet(xlsx);
        Assert.Equal("Raggruppamento", sheet[0][0]);
        var row = sheet.Single(r => (r[0] as string) == "Cavo USB-C 1 m");
        Assert.Equal((1.0, 2.0, 19.8), (Convert.ToDouble(row[1]), Convert.ToDouble(row[2]), Convert.ToDouble(row[3])));
        Assert.Equal("Totale periodo", sheet[^1][0]);

        // Day grouping over a single day yields one period. Month grouping labels the period by
        // year and month, the first seven characters of the ISO date.
        var stats = await Admin.GetAsync<StatisticsDto>($"api/v1/statistics?from={Today}&to={Today}&siteCode=colli-aminei&grouping=day");
        Assert.Equal("day", stats.Grouping);
        Assert.True(Assert.Single(stats.Periods).TotalCents >= 1980 + 2990);
        Assert.Contains(stats.ByCategory, x => x.Label == "Cavi");
        var monthly = await Admin.GetAsync<StatisticsDto>($"api/v1/statistics?from={Today}&to={Today}&siteCode=colli-aminei&grouping=month");
        Assert.Equal(Today[..7], Assert.Single(monthly.Periods).Period);
        var rows = await Admin.GetAsync<JsonElement>($"api/v1/statistics/sales?from={Today}&to={Today}&siteCode=colli-aminei&limit=5000&offset=0");
        // A limit of 5000 covers all of the day's rows here, so hasMore is false.
        Assert.False(rows.GetProperty("hasMore").GetBoolean());
        Assert.True(rows.GetProperty("rows").GetArrayLength() >= 2);
    }

    [Fact]
    public async Task PriceBatches_PreviewAppliedAnotherCancelled_Exported()
    {
        // Single requires the search to match exactly one demo product.
        var film = (await Admin.GetAsync<Page<ProductDto>>("api/v1/products?q=Pellicola%20vetro")).Items.Single();
        // Previews a gross increase of 250 cents on products matching "Pellicola vetro". The
        // preview only creates a draft batch; the product price stays as it is until apply.
        var batch = await Admin.PostAsync<PriceBatchDto>("api/v1/pricing/batches/preview",
            new PriceBatchPreviewRequest("Pellicola vetro", null!, null, "gross", 250, "Aumento fornitore pellicole", Guid.NewGuid().ToString("N")));
        Assert.Equal(("draft", 1), (batch.State, batch.Products));
        var line = Assert.Single((await Admin.GetAsync<Page<PriceBatchLineDto>>($"api/v1/pricing/batches/{batch.Id}/lines?pageSize=100&page=1")).Items);
        // The preview line shows the old gross and the same value plus 250.
        Assert.Equal((film.PriceCents, film.PriceCents + 250), (line.OldGrossCents, line.NewGrossCents));
        Assert.Equal(film.PriceCents, (await Admin.GetAsync<ProductDto>($"api/v1/products/{film.Id}")).PriceCents);

        // Apply quotes the batch Version it read, and the product price then rises by the 250.
        var applied = await Admin.PostAsync<PriceBatchDto>($"api/v1/pricing/batches/{batch.Id}/apply", new PriceBatchActionRequest(batch.Version));
        Assert.Equal("applied", applied.State);
        Assert.Equal(film.PriceCents + 250, (await Admin.GetAsync<ProductDto>($"api/v1/products/{film.Id}")).PriceCents);

        // A second batch on a "net" basis is cancelled instead. The batch list afterwards still
        // shows the first one as applied.
        var other = await Admin.PostAsync<PriceBatchDto>("api/v1/pricing/batches/preview",
            new PriceBatchPreviewRequest("Cover", null!, null, "net", 100, "Prova da archiviare", Guid.NewGuid().ToString("N")));
        var cancelled = await Admin.PostAsync<PriceBatchDto>($"api/v1/pricing/batches/{other.Id}/cancel", new PriceBatchActionRequest(other.Version));
        Assert.Equal("cancelled", cancelled.State);
        var list = await Admin.GetAsync<Page<PriceBatchDto>>("api/v1/pricing/batches?pageSize=100&page=1");
        Assert.Contains(list.Items, x => x.Id == batch.Id && x.State == "applied");

        var csv = Encoding.UTF8.GetString(await Admin.Http.GetByteArrayAsync($"api/v1/pricing/batches/{batch.Id}/export?format=csv"));
        // The export row holds the code, the description, VAT 22, the old and new gross in euros,
        // the basis "gross" and the 2,5 change. The row only matches if the price before the batch
        // was 1500 cents, because 15 + 2,5 = 17,5.
        Assert.Contains(film.Code + ";Pellicola vetro iPhone 15;22;15;17,5;gross;2,5", csv);
        var sheet = ReadSheet(await Admin.Http.GetByteArrayAsync($"api/v1/pricing/batches/{batch.Id}/export?format=xlsx"));
        // Row 1 is the first data row after the header: column 0 holds the batch id as a number
        // and column 6 the new gross price, 17.5.
        Assert.Equal((double)batch.Id, Convert.ToDouble(sheet[1][0]));
        Assert.Equal(17.5, Convert.ToDouble(sheet[1][6]));
    }

    /// <summary>A one-page price list in the layout SupplierPdfParser reads: rows between thin rules, prices in the right column.</summary>
    private static byte[] SupplierPdf(string date, params (string Label, string Right)[] rows)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        // The header line carries the supplier name and the list date, which come back as Supplier
        // and SourceDate.
        page.AddText("Listino Techlist - listini@fornitore-uno.example - aggiornato al " + date, 10, new PdfPoint(40, 780), font);
        // The first rule sits 40 points below the header. Each row is 20 points tall, with its
        // text 14 points below the rule above, and the DESCRIZIONE/PREZZO header is drawn as the
        // first row.
        var y = 740.0;
        page.DrawLine(new PdfPoint(30, y), new PdfPoint(565, y), 0.5);
        foreach (var (label, right) in new[] { ("DESCRIZIONE", "PREZZO") }.Concat(rows))
        {
            page.AddText(label, 9, new PdfPoint(40, y - 14), font);
            // The price text goes at x = 500, the right-hand column.
            page.AddText(right, 9, new PdfPoint(500, y - 14), font);
            y -= 20;
            page.DrawLine(new PdfPoint(30, y), new PdfPoint(565, y), 0.5);
        }
        return builder.Build();
    }

    [Fact]
    public async Task SupplierCatalog_PdfUploadedReviewedPublishedWithdrawn()
    {
        // The date is written as dd/MM/yyyy so that the parsed SourceDate equals Today. "IN
        // ARRIVO" in the price column leaves the item without a cost.
        var pdf = SupplierPdf(DateTime.Parse(Today).ToString("dd/MM/yyyy"),
            ("APPLE iPhone 15 128GB Nero", "612,50"), ("SAMSUNG Galaxy A55 5G Blu", "289,90"), ("XIAOMI Redmi Note 13 Pro", "IN ARRIVO"));
        var detail = await Admin.PostAsync<SupplierImportDetail>("api/v1/supplier-catalog/upload", new SupplierUploadRequest("listino-techlist.pdf", Convert.ToBase64String(pdf)));
        Assert.Equal(("Techlist", Today), (detail.Document.Supplier, detail.Document.SourceDate));
        // "612,50" becomes 61250 cents and "289,90" becomes 28990. The third item has no cost, and
        // in each row the brand matches the first word of the description.
        Assert.Equal([61250L, 28990L, null], detail.Items.Select(x => x.CostCents));
        Assert.Equal(["APPLE", "SAMSUNG", "XIAOMI"], detail.Items.Select(x => x.Brand));
        Assert.Equal("incoming", detail.Items[2].Availability);
        Assert.Contains(await Admin.GetAsync<List<SupplierImportInfo>>("api/v1/supplier-catalog/imports"), x => x.Id == detail.Document.Id);
        // The stored original is byte for byte the uploaded PDF.
        Assert.Equal(pdf, await Admin.Http.GetByteArrayAsync($"api/v1/supplier-catalog/imports/{detail.Document.Id}/original"));

        // Review quotes the current revision, sets one public price on every item, and enables
        // only the items that have a cost. That keeps the "IN ARRIVO" item out of the published
        // catalogue.
        var reviewed = await Admin.PostAsync<SupplierImportDetail>($"api/v1/supplier-catalog/imports/{detail.Document.Id}/review",
            new SupplierReviewRequest(detail.Document.Revision, detail.Items.Select(x => x with { PublicPriceCents = 79900, VatBasis = "net", Reviewed = true, Enabled = x.CostCents != null }).ToArray()));
        // Publish quotes the revision returned by review, not the one from upload. The catalogue
        // then lists the two enabled items with the reviewed price, neither marked stale.
        var published = await Admin.PostAsync<SupplierImportDetail>($"api/v1/supplier-catalog/imports/{detail.Document.Id}/publish",
            new SupplierPublishRequest(reviewed.Document.Revision, true, false));
        Assert.Equal("pubblicato", published.Document.Status);
        var catalog = await Admin.GetAsync<List<SupplierSellingOffer>>("api/v1/supplier-catalog");
        Assert.Equal(["APPLE iPhone 15 128GB Nero", "SAMSUNG Galaxy A55 5G Blu"], catalog.Select(x => x.Description));
        Assert.All(catalog, x => Assert.Equal((79900L, false), (x.PublicPriceCents, x.Stale)));
        // A clerk who sells reads the same offers (SupplierCatalogViewModel).
        var (clerk, _) = await ClerkAsync("lbianchi", "735190");
        // The clerk's list must equal the admin's record by record.
        Assert.Equal(catalog, await clerk.GetAsync<List<SupplierSellingOffer>>("api/v1/supplier-catalog"));

        // Withdrawing sets the import back to "verificato" and leaves the selling catalogue empty.
        await Admin.PostAsync($"api/v1/supplier-catalog/imports/{detail.Document.Id}/withdraw", new SupplierPublishRequest(published.Document.Revision, true, false));
        Assert.Equal("verificato", (await Admin.GetAsync<SupplierImportDetail>($"api/v1/supplier-catalog/imports/{detail.Document.Id}")).Document.Status);
        Assert.Empty(await Admin.GetAsync<List<SupplierSellingOffer>>("api/v1/supplier-catalog"));
    }

    /// <summary>
    /// Calls the pairing-status route with a bare terminal token (no operator) and returns that
    /// terminal's id.
    /// </summary>
    private async Task<long> TerminalIdAsync(string token)
        => (await new Api(_server.BaseAddress, token, null).GetAsync<JsonElement>("api/v1/pairing/status")).GetProperty("terminalId").GetInt64();

    [Fact]
    public async Task PrintQueue_LabelsQueuedClaimedReported_RetriedReconciled_Preferences()
    {
        // A client holding only the terminal token. Preferences are stored per terminal, which the
        // label-destinations list shows by pairing this terminal id with the printer.
        var terminal = new Api(_server.BaseAddress, Admin.TerminalToken, null);
        var terminalId = await TerminalIdAsync(Admin.TerminalToken!);
        await terminal.PutAsync<JsonElement>("api/v1/print/preferences", new PrinterPreferenceDto("etichetta_prodotto", "Zebra GK420", "50x30", "{\"dpi\":203}"));
        await terminal.PutAsync<JsonElement>("api/v1/print/preferences", new PrinterPreferenceDto("ricevuta", "Epson TM-T20", null!, null!));
        var preferences = await terminal.GetAsync<List<PrinterPreferenceDto>>("api/v1/print/preferences");
        // Preferences are compared as records, so all four fields must come back unchanged.
        Assert.Contains(new PrinterPreferenceDto("etichetta_prodotto", "Zebra GK420", "50x30", "{\"dpi\":203}"), preferences);
        Assert.Contains(preferences, x => x.PrinterName == "Epson TM-T20");
        Assert.Contains(await Admin.GetAsync<List<LabelDestinationDto>>("api/v1/print/label-destinations"), x => x.TerminalId == terminalId && x.PrinterName == "Zebra GK420");

        // A product label for this terminal, printed as AutomaticLabelQueue does: list, claim-label, result.
        var product = (await Admin.GetAsync<Page<ProductDto>>("api/v1/products?q=Caricatore")).Items.Single();
        // A label job aimed at this terminal is queued with the printer named in its
        // etichetta_prodotto preference.
        var queued = await Admin.PostAsync<PrintJobDto>("api/v1/print/product-labels", new ProductLabelRequest(Guid.NewGuid().ToString(), product.Id, product.Version, terminalId, 2));
        Assert.Equal(("in_coda", "Zebra GK420"), (queued.Status, queued.PrinterName));
        var page = await Admin.GetAsync<Page<PrintJobDto>>("api/v1/print/jobs/page?status=in_coda&siteCode=colli-aminei&page=1");
        var job = Assert.Single(page.Items, x => x.Id == queued.Id);
        // Checks that the client-side eligibility rule accepts the job for this site, terminal and
        // printer before it is claimed.
        Assert.True(BelviNex.Core.Logic.AutomaticLabelDispatch.Eligible(job, "colli-aminei", terminalId, "Zebra GK420"));
        // The claim quotes the job version and the printer name. It moves the job to "in_stampa"
        // and returns a payload carrying the current price, plus a ClaimToken that the result call
        // must echo.
        var claimed = await Admin.PostAsync<PrintJobDto>($"api/v1/print/jobs/{job.Id}/claim-label", new PrintLabelClaimRequest(job.Version, "Zebra GK420"));
        Assert.Equal("in_stampa", claimed.Status);
        Assert.Contains("\"priceCents\":" + product.PriceCents, claimed.PayloadJson);
        var done = await Admin.PostAsync<PrintJobDto>($"api/v1/print/jobs/{job.Id}/result", new PrintJobResultRequest("completato", null, claimed.ClaimToken));
        Assert.Equal("completato", done.Status);

        // A second label taken by the terminal's polling claim fails; the operator requeues it,
        // it fails again and is reconciled as printed after checking the printer.
        var second = await Admin.PostAsync<PrintJobDto>("api/v1/print/product-labels", new ProductLabelRequest(Guid.NewGuid().ToString(), product.Id, product.Version, terminalId, 1));
        // The terminal's polling claim returns the next job queued for it, here the second label.
        var polled = await terminal.PostAsync<PrintJobDto>("api/v1/print/jobs/claim");
        Assert.Equal(second.Id, polled.Id);
        var failed = await terminal.PostAsync<PrintJobDto>($"api/v1/print/jobs/{polled.Id}/result", new PrintJobResultRequest("errore", "Carta esaurita", polled.ClaimToken));
        // Retry needs the failed job's version and a note. It puts the job back in the queue, with
        // Attempts at 1 after one claim; after the second claim Attempts is 2.
        var requeued = await Admin.PostAsync<PrintJobDto>($"api/v1/print/jobs/{polled.Id}/retry", new PrintJobRetryRequest(failed.Version, "Carta ricaricata, stampante pronta"));
        Assert.Equal(("in_coda", 1), (requeued.Status, requeued.Attempts));
        var polledAgain = await terminal.PostAsync<PrintJobDto>("api/v1/print/jobs/claim");
        failed = await terminal.PostAsync<PrintJobDto>($"api/v1/print/jobs/{polledAgain.Id}/result", new PrintJobResultRequest("errore", "Timeout spooler", polledAgain.ClaimToken));
        // Reconcile marks the failed job as completed without printing again, quoting the version
        // left by the last failure.
        var reconciled = await Admin.PostAsync<PrintJobDto>($"api/v1/print/jobs/{polled.Id}/reconcile", new PrintJobReconcileRequest("completato", failed.Version, "Etichetta uscita, verificata sul rotolo"));
        Assert.Equal(("completato", 2), (reconciled.Status, reconciled.Attempts));
        var events = await Admin.GetAsync<List<PrintJobEventDto>>($"api/v1/print/jobs/{polled.Id}/events");
        // Events are listed newest first, hence the Reverse before comparing with the order of the
        // calls.
        Assert.Equal(["create", "claim", "result", "retry", "claim", "result", "reconcile"], events.Select(x => x.Action).Reverse());
        // With nothing left queued for this terminal, a polling claim answers 204.
        Assert.Equal(HttpStatusCode.NoContent, await terminal.StatusAsync(HttpMethod.Post, "api/v1/print/jobs/claim"));
    }

    /// <summary>
    /// Returns a session for the named operator plus its id. The operator is created only when no
    /// operator has that username, so repeated calls on the shared server reuse it. The login goes
    /// through the admin's terminal token.
    /// </summary>
    private async Task<(Api Api, long Id)> ClerkAsync(string username, string pin)
    {
        var list = await Admin.GetAsync<List<OperatorDto>>("api/v1/operators");
        if (list.FirstOrDefault(x => x.Username == username) is not { } op)
            op = await Admin.PostAsync<OperatorDto>("api/v1/operators", new { username, displayName = "Luca Bianchi", role = "operatore", siteCode = "colli-aminei", pin, active = true, extraGrant = Array.Empty<string>(), extraDeny = Array.Empty<string>() });
        return (await _server.LoginAsync(Admin.TerminalToken!, username, pin), op.Id);
    }

    [Fact]
    public async Task Chat_SeededChannels_MessageReadByAnother_DirectConversation_Unread()
    {
        var (clerk, _) = await ClerkAsync("lbianchi", "735190");
        var adminChannels = await Admin.GetAsync<List<ChatChannelDto>>("api/v1/chat/channels");
        // The admin sees the general channel and three site channels. The clerk sees only the
        // general channel and its own site's channel, in that order.
        Assert.Equal(["generale", "sede", "sede", "sede"], adminChannels.Select(x => x.Kind));
        var clerkChannels = await clerk.GetAsync<List<ChatChannelDto>>("api/v1/chat/channels");
        Assert.Equal([("generale", null), ("sede", "colli-aminei")], clerkChannels.Select(x => (x.Kind, x.SiteCode)));
        var general = clerkChannels[0];

        // The sender name is the admin operator's display name.
        var sent = await Admin.PostAsync<ChatMessageDto>($"api/v1/chat/channels/{general.Id}/messages", new ChatSendRequest("Inventario sabato alle 9", null, Guid.NewGuid().ToString("N")));
        Assert.Equal("Giulia Verdi", sent.SenderName);
        // At least one unread, since other tests may also post in the general channel.
        var unread = (await clerk.GetAsync<List<ChatChannelDto>>("api/v1/chat/channels")).Single(x => x.Id == general.Id).UnreadCount;
        Assert.True(unread >= 1);
        var messages = await clerk.GetAsync<List<ChatMessageDto>>($"api/v1/chat/channels/{general.Id}/messages?after=0&limit=200");
        Assert.Equal("Inventario sabato alle 9", messages[^1].Body);
        // Marking the newest message as read brings the clerk's count in that channel back to 0.
        await clerk.SendAsync<JsonElement>(HttpMethod.Post, $"api/v1/chat/channels/{general.Id}/read/{messages[^1].Id}");
        Assert.Equal(0, (await clerk.GetAsync<List<ChatChannelDto>>("api/v1/chat/channels")).Single(x => x.Id == general.Id).UnreadCount);

        // The admin operator's id, read from auth/me, is the partner for the direct chat.
        var me = (await Admin.GetAsync<JsonElement>("api/v1/auth/me")).GetProperty("operator").GetProperty("id").GetInt64();
        var direct = await clerk.PostAsync<ChatChannelDto>("api/v1/chat/direct", new ChatDirectRequest(me));
        Assert.Equal(("privato", "Giulia Verdi"), (direct.Kind, direct.Name));
        // Asking again for a direct chat with the same partner returns the same channel.
        Assert.Equal(direct.Id, (await clerk.PostAsync<ChatChannelDto>("api/v1/chat/direct", new ChatDirectRequest(me))).Id);
        await clerk.PostAsync<ChatMessageDto>($"api/v1/chat/channels/{direct.Id}/messages", new ChatSendRequest("Posso uscire alle 18?", null, Guid.NewGuid().ToString("N")));
        var adminDirect = (await Admin.GetAsync<List<ChatChannelDto>>("api/v1/chat/channels")).Single(x => x.Id == direct.Id);
        // The admin sees the channel under the clerk's display name, with the clerk's message
        // unread; the dashboard counts it as well.
        Assert.Equal(("Luca Bianchi", 1), (adminDirect.Name, adminDirect.UnreadCount));
        Assert.True((await Admin.GetAsync<DashboardDto>("api/v1/dashboard")).UnreadMessages >= 1);
        // A reply sent without a request id leaves the sender's own count at 0. Reading with after
        // = reply.Id − 1 returns just that reply.
        var reply = await Admin.PostAsync<ChatMessageDto>($"api/v1/chat/channels/{direct.Id}/messages", new ChatSendRequest("Sì, a domani", null, null));
        Assert.Equal(0, (await Admin.GetAsync<List<ChatChannelDto>>("api/v1/chat/channels")).Single(x => x.Id == direct.Id).UnreadCount);
        Assert.Equal(reply.Id, (await clerk.GetAsync<List<ChatMessageDto>>($"api/v1/chat/channels/{direct.Id}/messages?after={reply.Id - 1}&limit=200")).Single().Id);
    }

    /// <summary>
    /// Posts a raw string body with an explicit content type and an optional X-File-Name header,
    /// which comes back as the preview's FileName. A non-success status fails the test with the
    /// body as the message.
    /// </summary>
    private async Task<T> SendRawAsync<T>(string path, string body, string contentType, string? fileName = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body, Encoding.UTF8) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType) { CharSet = "utf-8" };
        if (fileName != null) request.Headers.Add("X-File-Name", fileName);
        using var response = await Admin.Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        return JsonSerializer.Deserialize<T>(text, ServerHost.Json)!;
    }

    /// <summary>
    /// Two products in the XML export layout. GrossPrice1 15.00 becomes the 1500-cent price checked
    /// after the run.
    /// </summary>
    private const string EasyfattProducts = """
        <?xml version="1.0" encoding="UTF-8"?>
        <EasyfattProducts AppVersion="2" Creator="Danea Soft" Mode="full">
          <Products>
            <Product><Code>XML-001</Code><Description>Custodia libro Galaxy A55</Description><Category>Cover</Category><Vat Perc="22" Class="Imponibile">22</Vat><NetPrice1>12.30</NetPrice1><GrossPrice1>15.00</GrossPrice1><ManageWarehouse>true</ManageWarehouse></Product>
            <Product><Code>XML-002</Code><Description>Alimentatore 65W GaN</Description><Category>Caricatori</Category><Vat Perc="22" Class="Imponibile">22</Vat><NetPrice1>28.69</NetPrice1><GrossPrice1>35.00</GrossPrice1><ManageWarehouse>true</ManageWarehouse></Product>
          </Products>
        </EasyfattProducts>
        """;

    /// <summary>A Danea dump folder as DumpReader reads it: schema.json plus one JSONL file per table.</summary>
    private static string DaneaDump()
    {
        // Writes a temporary folder of table files with one JSON object per line: two articles,
        // one stock row and one contact, the counts the preview expects. The caller deletes the
        // folder.
        var dir = Directory.CreateTempSubdirectory("danea-dump-").FullName;
        File.WriteAllText(Path.Combine(dir, "schema.json"), "{}");
        File.WriteAllText(Path.Combine(dir, "TIva.jsonl"), """{"CodIva":"22","PercIva":22,"DescIva":"Iva 22%","ClasseIva":"Imponibile"}""" + "\n");
        File.WriteAllText(Path.Combine(dir, "TArticoli.jsonl"),
            """{"IDArticolo":1,"CodArticolo":"DMP-001","Desc":"Vetro temperato Redmi 13","NomeCategoria":"Pellicole","CodIva":"22","PrezzoNetto1":8.11,"PrezzoIvato1":9.90,"GestMagazzino":1}""" + "\n" +
            """{"IDArticolo":2,"CodArticolo":"DMP-002","Desc":"Cavo Lightning 2 m","NomeCategoria":"Cavi","CodIva":"22","PrezzoNetto1":9.84,"PrezzoIvato1":12.00,"GestMagazzino":1}""" + "\n");
        File.WriteAllText(Path.Combine(dir, "TArticoliMagazz.jsonl"), """{"IDArticolo":1,"Magazz":"Principale","QtaCaricata":5,"QtaScaricata":1}""" + "\n");
        File.WriteAllText(Path.Combine(dir, "TAnagrafica.jsonl"), """{"IDAnagr":1,"CodAnagr":"C001","Nome":"Mario Esposito","Citta":"Napoli","Prov":"NA","Tel":"0811234567"}""" + "\n");
        return dir;
    }

    [Fact]
    public async Task DaneaImport_EasyfattXmlAndDumpFolder_PreviewedRunListed()
    {
        // The preview reports the XML products under the same TArticoli key that a dump folder
        // uses.
        var xmlPreview = await SendRawAsync<ImportPreviewDto>("api/v1/import/danea/preview", EasyfattProducts, "application/xml", "articoli.xml");
        Assert.Equal(("articoli.xml", 2), (xmlPreview.FileName, xmlPreview.SourceCounts["TArticoli"]));
        // A reference date of today and overwriteStock=false are passed to both runs.
        var query = $"?siteCode=colli-aminei&referenceDate={Today}&overwriteStock=false";
        var xmlRun = await SendRawAsync<JsonElement>("api/v1/import/danea/run" + query, EasyfattProducts, "application/xml", "articoli.xml");
        Assert.Empty(xmlRun.GetProperty("errors").EnumerateArray());
        Assert.Equal(1500, (await Admin.GetAsync<Page<ProductDto>>("api/v1/products?q=XML-001")).Items.Single().PriceCents);

        var dump = DaneaDump();
        // try/finally removes the temporary folder even when an assertion fails.
        try
        {
            var dumpQuery = "dumpDirectory=" + Uri.EscapeDataString(dump);
            // The folder path travels in the query string, and the request body is empty.
            var preview = await SendRawAsync<ImportPreviewDto>("api/v1/import/danea/preview?" + dumpQuery, "", "text/plain");
            Assert.Equal((2, 1, 1), (preview.SourceCounts["TArticoli"], preview.SourceCounts["TAnagrafica"], preview.SourceCounts["TArticoliMagazz"]));
            var run = await SendRawAsync<JsonElement>("api/v1/import/danea/run" + query + "&" + dumpQuery, "", "text/plain");
            Assert.Empty(run.GetProperty("errors").EnumerateArray());
            var glass = (await Admin.GetAsync<Page<ProductDto>>("api/v1/products?q=DMP-001")).Items.Single();
            // PrezzoIvato1 9.90 becomes 990 cents.
            Assert.Equal(990, glass.PriceCents);
            Assert.Contains((await Admin.GetAsync<Page<CustomerDto>>("api/v1/customers?q=Esposito")).Items, x => x.Name == "Mario Esposito");
            var again = await SendRawAsync<ImportPreviewDto>("api/v1/import/danea/preview?" + dumpQuery, "", "text/plain");
            // A second preview of the same folder counts the articles as already imported.
            Assert.True(again.AlreadyImported["TArticoli"] >= 2);
        }
        finally { Directory.Delete(dump, true); }

        // Runs are listed newest first, so the dump run is runs[0] and the XML run runs[1].
        var runs = await Admin.GetAsync<List<ImportRunDto>>("api/v1/import/danea/runs");
        Assert.True(runs.Count >= 2);
        Assert.All(runs.Take(2), x => Assert.Equal("completato", x.Status));
        Assert.Equal("articoli.xml", runs[1].FileName);
    }

    [Fact]
    public async Task Settings_CompanySavedReadBack_DiagnosticsFromTerminal_Audit()
    {
        // Local helper that PUTs a raw JSON value under a key and expects 204.
        async Task Put(string key, string json)
        {
            var request = new HttpRequestMessage(HttpMethod.Put, "api/v1/settings/" + Uri.EscapeDataString(key)) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            using var response = await Admin.Http.SendAsync(request);
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        }
        // Serialised with the server's JSON options. The read-back uses camelCase property names
        // such as "name" and "zip".
        var company = new { Name = "Belvi Telefonia Srl", VatNumber = "01234567890", Vat = "01234567890", Address = "Via Colli Aminei 10", Zip = "80131", City = "Napoli", Province = "NA", Country = "IT", Phone = "0815550101", Email = "info@belvi.example", Website = "" };
        await Put("company", JsonSerializer.Serialize(company, ServerHost.Json));
        // Scalar values are sent as JSON text and read back as the strings "12.5" and "true".
        await Put("telecom.operator_share_percent", "12.5");
        await Put("ui.simplified_default", "true");
        var values = (await Admin.GetAsync<SettingsDto>("api/v1/settings")).Values;
        var saved = JsonSerializer.Deserialize<JsonElement>(values["company"]);
        Assert.Equal(("Belvi Telefonia Srl", "80131"), (saved.GetProperty("name").GetString(), saved.GetProperty("zip").GetString()));
        Assert.Equal(("12.5", "true"), (values["telecom.operator_share_percent"], values["ui.simplified_default"]));

        // A terminal reports a client event without an operator session.
        var terminal = new Api(_server.BaseAddress, Admin.TerminalToken, null);
        // A terminal-only client gets 202. The event is stored under the area "client:" plus the
        // given area, with the sending terminal's id, which is 1 for the admin's terminal here.
        Assert.Equal(HttpStatusCode.Accepted, await terminal.StatusAsync(HttpMethod.Post, "api/v1/diagnostics/events",
            new ClientDiagnosticRequest("error", "stampa", "spooler", "Stampante etichette non raggiungibile", "{\"printer\":\"Zebra\"}")));
        // A level of info still lists error events.
        var events = await Admin.GetAsync<List<DiagnosticEventDto>>("api/v1/diagnostics/events?limit=300&level=info");
        Assert.Contains(events, x => x.Area == "client:stampa" && x.Code == "spooler" && x.Level == "error" && x.TerminalId == 1);
        var status = await Admin.GetAsync<ServerStatusDto>("api/v1/diagnostics/status");
        Assert.Contains(status.RecentErrors, x => x.Area == "client:stampa");

        var audit = await Admin.GetAsync<List<AuditEntryDto>>("api/v1/audit?limit=300&entity=settings");
        // Saving a setting is audited with the action "setting" and the operator's name, and
        // AfterJson holds the new value.
        var entry = audit.First(x => x.EntityId == "company");
        Assert.Equal(("setting", "Giulia Verdi"), (entry.Action, entry.OperatorName));
        Assert.Contains("Belvi Telefonia Srl", entry.AfterJson);
    }

    [Fact]
    public async Task LiveChanges_FeedAndStreamDeliverJobEvents_MobileInbox()
    {
        var terminal = new Api(_server.BaseAddress, Admin.TerminalToken, null);
        var before = await terminal.GetAsync<List<ChangeEventDto>>("api/v1/changes?since=0");
        // The last sequence already in the feed, or 0 when the feed is empty. Every later feed
        // entry must be above it.
        var since = before.Count == 0 ? 0 : before[^1].Seq;

        // The stream is read as RealtimeService reads it: "event:" names the event, "data:" carries it, a blank line ends it.
        var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/changes/stream");
        request.Headers.Accept.ParseAdd("text/event-stream");
        // ResponseHeadersRead returns once the headers arrive, so the open-ended stream can be
        // read line by line.
        using var stream = await Admin.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal("text/event-stream", stream.Content.Headers.ContentType?.MediaType);
        using var reader = new StreamReader(await stream.Content.ReadAsStreamAsync());
        // One 20-second limit shared by every read, so a missing event fails the test instead of
        // hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        async Task<(string Event, string Data)> NextEvent()
        {
            string? name = null, data = null;
            // Keeps reading until a blank line ends an event that has a name; blank lines seen
            // before any "event:" line are skipped. A later "data:" line replaces an earlier one.
            for (var line = await reader.ReadLineAsync(timeout.Token); line!.Length > 0 || name is null; line = await reader.ReadLineAsync(timeout.Token))
            {
                if (line.StartsWith("event:")) name = line[6..].Trim();
                else if (line.StartsWith("data:")) data = line[5..].Trim();
            }
            return (name, data!);
        }
        // The stream opens with a hello event whose seq is at least the feed's last sequence.
        var hello = await NextEvent();
        Assert.Equal("hello", hello.Event);
        Assert.True(JsonSerializer.Deserialize<JsonElement>(hello.Data).GetProperty("seq").GetInt64() >= since);

        var general = (await Admin.GetAsync<List<ChatChannelDto>>("api/v1/chat/channels")).Single(x => x.Kind == "generale");
        // A chat message and a sale each produce a change event.
        await Admin.PostAsync<ChatMessageDto>($"api/v1/chat/channels/{general.Id}/messages", new ChatSendRequest("Consegna corriere alle 11", null, null));
        var sale = await SellAsync("Cover trasparente", 1);

        var received = new List<ChangeEventDto>();
        // Other events may arrive in between and in any order, so reading continues until both
        // kinds have been seen; events not named "change" are ignored.
        while (!received.Any(x => x.Entity == "chat") || !received.Any(x => x.Entity == "sale"))
        {
            var (name, data) = await NextEvent();
            if (name == "change") received.Add(JsonSerializer.Deserialize<ChangeEventDto>(data, ServerHost.Json)!);
        }
        var chat = received.First(x => x.Entity == "chat");
        // The chat event's EntityId is the channel id and its Action is "message".
        Assert.Equal((general.Id.ToString(), "message"), (chat.EntityId, chat.Action));
        // Polling the feed after since returns the same events with the same Seq numbers as the
        // stream.
        var feed = await terminal.GetAsync<List<ChangeEventDto>>($"api/v1/changes?since={since}");
        Assert.Contains(feed, x => x.Seq == chat.Seq && x.Entity == "chat");
        Assert.Contains(feed, x => x.Entity == "sale" && x.EntityId == sale.Id.ToString());
        Assert.All(feed, x => Assert.True(x.Seq > since));

        // The mobile inbox, read from the start, contains a sale alert for this sale with its site
        // code.
        var inbox = await Admin.GetAsync<List<JsonElement>>("api/v1/mobile/events?after=0");
        var alert = inbox.First(x => x.GetProperty("kind").GetString() == "sale" && x.GetProperty("entityId").GetInt64() == sale.Id);
        Assert.Equal("colli-aminei", alert.GetProperty("siteCode").GetString());
    }

    // ---------- Rules and error paths ----------

    [Fact]
    public async Task Payments_StaleVersionOverpaymentAndReplayedRequests()
    {
        var tax = await Admin.PostAsync<AdminPaymentDto>("api/v1/admin/payments", Payment("F24 acconto IVA", 50000, DateTime.Parse(Today).AddDays(20).ToString("yyyy-MM-dd")));
        // Quoting a version other than the current one gives 409.
        Assert.Equal(HttpStatusCode.Conflict, await Admin.StatusAsync(HttpMethod.Post, $"api/v1/admin/payments/{tax.Id}/pay", new AdminPaymentPayRequest(1000, null!, null!, tax.Version + 1, "stale")));
        // Paying 50001 against a 50000 payment gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Post, $"api/v1/admin/payments/{tax.Id}/pay", new AdminPaymentPayRequest(50001, null!, null!, tax.Version, "over")));
        // Starting a series on a one-off payment (recurrence "nessuna") gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Post, $"api/v1/admin/payments/{tax.Id}/series/true"));

        // A pay or void repeated after a lost answer is recognised by its request id and not applied twice.
        var pay = new AdminPaymentPayRequest(10000, null!, null!, tax.Version, "manual:replay");
        // The identical request with id "manual:replay" is sent twice. The second call returns
        // PaidCents 10000, not 20000, and the history holds a single event.
        var paid = await Admin.PostAsync<AdminPaymentDto>($"api/v1/admin/payments/{tax.Id}/pay", pay);
        Assert.Equal(10000, (await Admin.PostAsync<AdminPaymentDto>($"api/v1/admin/payments/{tax.Id}/pay", pay)).PaidCents);
        var paymentEvent = Assert.Single(await Admin.GetAsync<List<PaymentEventDto>>($"api/v1/admin/payments/{tax.Id}/history"));
        var voidRequest = new PaymentVoidRequest("void:replay", "Registrato per errore", paid.Version);
        var voided = await Admin.PostAsync<AdminPaymentDto>($"api/v1/admin/payments/{tax.Id}/history/{paymentEvent.Id}/void", voidRequest);
        // Repeating the void with the same id returns PaidCents 0 again, while a new void id on
        // the already voided event is refused with 400.
        Assert.Equal(0, (await Admin.PostAsync<AdminPaymentDto>($"api/v1/admin/payments/{tax.Id}/history/{paymentEvent.Id}/void", voidRequest)).PaidCents);
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Post, $"api/v1/admin/payments/{tax.Id}/history/{paymentEvent.Id}/void", new PaymentVoidRequest("void:other", "Ancora", voided.Version)));
        // Voiding the only payment puts the status back to "da_pagare".
        Assert.Equal("da_pagare", voided.Status);
    }

    [Fact]
    public async Task Payments_PersonalDeadlineOwnedByItsCreator_ReplayedCreateReturnsIt()
    {
        // A personal deadline with a fixed request id. Posting the same create again returns a
        // record equal to the first.
        var request = Payment("Bollo auto", 21000, DateTime.Parse(Today).AddDays(30).ToString("yyyy-MM-dd")) with { Personal = true, RequestId = "personal:replay" };
        var personal = await Admin.PostAsync<AdminPaymentDto>("api/v1/admin/payments", request);
        Assert.True(personal.Personal);
        Assert.Equal(personal, await Admin.PostAsync<AdminPaymentDto>("api/v1/admin/payments", request));
        Assert.True((await PaymentAsync(personal.Id)).Personal);

        var list = await Admin.GetAsync<List<OperatorDto>>("api/v1/operators");
        // Creates a second operator only once, then logs in as that operator. The personal payment
        // is missing from that operator's list.
        if (list.All(x => x.Username != "mconti"))
            await Admin.PostAsync("api/v1/operators", new { username = "mconti", displayName = "Marco Conti", role = "amministratore", siteCode = (string?)null, pin = "519374", active = true, extraGrant = Array.Empty<string>(), extraDeny = Array.Empty<string>() });
        var other = await _server.LoginAsync(Admin.TerminalToken!, "mconti", "519374");
        Assert.DoesNotContain(await other.GetAsync<List<AdminPaymentDto>>("api/v1/admin/payments"), x => x.Id == personal.Id);
    }

    [Fact]
    public async Task Treasury_RowsNotBookable_AmbiguousRepeats_AllocationLimits()
    {
        // The account opens at 0 cents.
        var account = await Admin.PostAsync<TreasuryAccountDto>("api/v1/treasury/accounts", new TreasuryAccountRequest("Conto Poste", "imposte", 0, "2025-01-01"));
        // A minimal CSV with no reference column. The third row has an empty amount.
        var csv = "Data;Descrizione;Importo\r\n10/03/2025;Commissioni tenuta conto;-5,00\r\n11/03/2025;Versamento contanti;300,00\r\n12/03/2025;Senza importo;\r\n";
        var preview = await UploadStatement(account.Id, "marzo.csv", csv);
        // Committing the row without an amount is refused with 400. The first two rows are then
        // booked as −500 and +30000.
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Post, $"api/v1/treasury/imports/{preview.Id}/commit", new TreasuryImportCommitRequest([preview.Rows[2].Row])));
        await Admin.PostAsync<TreasuryImportPreview>($"api/v1/treasury/imports/{preview.Id}/commit", new TreasuryImportCommitRequest([preview.Rows[0].Row, preview.Rows[1].Row]));

        // Without a bank reference an equal movement may be a second operation: booked only when confirmed.
        var repeat = await UploadStatement(account.Id, "marzo-bis.csv", "Data;Descrizione;Importo\r\n10/03/2025;Commissioni tenuta conto;-5,00\r\n");
        Assert.Equal("da_verificare", repeat.Rows[0].Status);
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Post, $"api/v1/treasury/imports/{repeat.Id}/commit", new TreasuryImportCommitRequest([repeat.Rows[0].Row])));
        await Admin.PostAsync<TreasuryImportPreview>($"api/v1/treasury/imports/{repeat.Id}/commit", new TreasuryImportCommitRequest([repeat.Rows[0].Row], true));
        var transactions = await Admin.GetAsync<List<TreasuryTransactionDto>>($"api/v1/treasury/accounts/{account.Id}/transactions");
        Assert.Equal(2, transactions.Count(x => x.AmountCents == -500));

        // A spreadsheet statement with debit and credit columns reads like the CSV one.
        var xlsx = BelviNex.Data.Stores.TabularExport.Xlsx([
            ["Data operazione", "Descrizione", "Dare", "Avere"], ["14/03/2025", "Addebito SDD Telecom", 49.9, null], ["15/03/2025", "Bonifico cliente", null, 120.0]]);
        // The Dare value 49.9 is read as −4990 cents and the Avere value 120.0 as +12000. These
        // rows are previewed only, never committed.
        var sheet = await UploadStatement(account.Id, "aprile.xlsx", xlsx);
        Assert.Equal([(-4990L, "nuova"), (12000L, "nuova")], sheet.Rows.Select(x => (x.AmountCents, x.Status)));

        var fee = await Admin.PostAsync<AdminPaymentDto>("api/v1/admin/payments", Payment("Canone conto", 1000, DateTime.Parse(Today).AddDays(5).ToString("yyyy-MM-dd")));
        // transactions was read before the spreadsheet upload, so its one positive movement is the
        // +30000 cash deposit.
        var inflow = transactions.Single(x => x.AmountCents > 0);
        // Allocating an inflow to a payment is 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Post, $"api/v1/treasury/transactions/{inflow.Id}/allocate", new TreasuryAllocationRequest(fee.Id, 500, fee.Version, "in")));
        // A 600 allocation from the first listed movement is refused as well.
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Post, $"api/v1/treasury/transactions/{transactions[0].Id}/allocate", new TreasuryAllocationRequest(fee.Id, 600, fee.Version, "over")));
        // After both refusals the fee still shows nothing paid.
        Assert.Equal(0, (await PaymentAsync(fee.Id)).PaidCents);
    }

    [Fact]
    public async Task PriceBatches_ChangedProductBlocksApply_ReusedRequestIdRefused()
    {
        var product = (await Admin.GetAsync<Page<ProductDto>>("api/v1/products?q=Auricolari")).Items.Single();
        var requestId = Guid.NewGuid().ToString("N");
        // The second preview repeats the request id with identical content and gets the same batch
        // back. The third changes the amount to 200 under that id and gets 409.
        var batch = await Admin.PostAsync<PriceBatchDto>("api/v1/pricing/batches/preview", new PriceBatchPreviewRequest("Auricolari", null!, null, "gross", 100, "Listino audio", requestId));
        Assert.Equal(batch.Id, (await Admin.PostAsync<PriceBatchDto>("api/v1/pricing/batches/preview", new PriceBatchPreviewRequest("Auricolari", null!, null, "gross", 100, "Listino audio", requestId))).Id);
        Assert.Equal(HttpStatusCode.Conflict, await Admin.StatusAsync(HttpMethod.Post, "api/v1/pricing/batches/preview", new PriceBatchPreviewRequest("Auricolari", null!, null, "gross", 200, "Listino audio", requestId)));

        // Another batch moves the price first: the older preview no longer applies and changes nothing.
        var first = await Admin.PostAsync<PriceBatchDto>("api/v1/pricing/batches/preview", new PriceBatchPreviewRequest("Auricolari", null!, null, "net", 82, "Prima variazione", Guid.NewGuid().ToString("N")));
        await Admin.PostAsync<PriceBatchDto>($"api/v1/pricing/batches/{first.Id}/apply", new PriceBatchActionRequest(first.Version));
        var moved = (await Admin.GetAsync<ProductDto>($"api/v1/products/{product.Id}")).PriceCents;
        Assert.Equal(product.PriceCents + 100, moved);
        // The older preview was computed on the old price, so its apply gives 409 and leaves the
        // price at the moved value.
        Assert.Equal(HttpStatusCode.Conflict, await Admin.StatusAsync(HttpMethod.Post, $"api/v1/pricing/batches/{batch.Id}/apply", new PriceBatchActionRequest(batch.Version)));
        Assert.Equal(moved, (await Admin.GetAsync<ProductDto>($"api/v1/products/{product.Id}")).PriceCents);
        // Cancelling with a version one ahead of the current one gives 409.
        Assert.Equal(HttpStatusCode.Conflict, await Admin.StatusAsync(HttpMethod.Post, $"api/v1/pricing/batches/{first.Id}/cancel", new PriceBatchActionRequest(first.Version + 1)));
    }

    [Fact]
    public async Task SupplierCatalog_UnknownLayoutKeptButNotPublishable_NonPdfRefused()
    {
        var builder = new PdfDocumentBuilder();
        builder.AddPage(PageSize.A4).AddText("Listino generico senza formato noto 01/01/2025", 10, new PdfPoint(40, 780), builder.AddStandard14Font(Standard14Font.Helvetica));
        // A PDF without a known layout is kept, with supplier "Da riconoscere" and no items, but
        // publishing it is refused with 400.
        var unknown = await Admin.PostAsync<SupplierImportDetail>("api/v1/supplier-catalog/upload", new SupplierUploadRequest("altro.pdf", Convert.ToBase64String(builder.Build())));
        Assert.Equal(("Da riconoscere", 0), (unknown.Document.Supplier, unknown.Document.ItemsCount));
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Post, $"api/v1/supplier-catalog/imports/{unknown.Document.Id}/publish", new SupplierPublishRequest(unknown.Document.Revision, true, true)));
        // Bytes that are not a PDF give 400, and so does a string that is not valid base64.
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Post, "api/v1/supplier-catalog/upload", new SupplierUploadRequest("listino.pdf", Convert.ToBase64String("non un pdf"u8.ToArray()))));
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Post, "api/v1/supplier-catalog/upload", new SupplierUploadRequest("listino.pdf", "%%%")));

        // A review against an old revision is refused, and an unreviewed list cannot go live.
        var pdf = SupplierPdf(DateTime.Parse(Today).ToString("dd/MM/yyyy"), ("HONOR Magic 6 Lite 256GB", "199,00"));
        var detail = await Admin.PostAsync<SupplierImportDetail>("api/v1/supplier-catalog/upload", new SupplierUploadRequest("honor.pdf", Convert.ToBase64String(pdf)));
        // Publishing straight after upload, before any review, is 400. A review quoting the
        // revision plus one is 409.
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Post, $"api/v1/supplier-catalog/imports/{detail.Document.Id}/publish", new SupplierPublishRequest(detail.Document.Revision, true, false)));
        Assert.Equal(HttpStatusCode.Conflict, await Admin.StatusAsync(HttpMethod.Post, $"api/v1/supplier-catalog/imports/{detail.Document.Id}/review", new SupplierReviewRequest(detail.Document.Revision + 1, detail.Items)));
    }

    [Fact]
    public async Task PrintQueue_OnlyTheClaimingTerminalWithItsCurrentClaimReports()
    {
        // Both clients use the admin's terminal token, so the label preference and the reports
        // below belong to that terminal.
        var terminalId = await TerminalIdAsync(Admin.TerminalToken!);
        var terminal = new Api(_server.BaseAddress, Admin.TerminalToken, null);
        await terminal.PutAsync<JsonElement>("api/v1/print/preferences", new PrinterPreferenceDto("etichetta_prodotto", "Zebra GK420", "50x30", "{}"));
        // Pairs and approves a second terminal at the same site, to act as a reporter that does
        // not hold the claim.
        var otherToken = await _server.PairAsync("print-other-pc");
        await Admin.PostAsync($"api/v1/terminals/{await TerminalIdAsync(otherToken)}/approve", new { siteCode = "colli-aminei", name = "Cassa 3" });
        var other = new Api(_server.BaseAddress, otherToken, null);

        var product = (await Admin.GetAsync<Page<ProductDto>>("api/v1/products?q=Cavo USB-C")).Items.First();
        var job = await Admin.PostAsync<PrintJobDto>("api/v1/print/product-labels", new ProductLabelRequest(Guid.NewGuid().ToString(), product.Id, product.Version, terminalId, 1));
        // Claiming with a printer other than the one in the terminal's preference is refused with
        // 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Post, $"api/v1/print/jobs/{job.Id}/claim-label", new PrintLabelClaimRequest(job.Version, "Brother QL")));
        var claimed = await Admin.PostAsync<PrintJobDto>($"api/v1/print/jobs/{job.Id}/claim-label", new PrintLabelClaimRequest(job.Version, "Zebra GK420"));
        // The other terminal reporting with the correct token still gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, await other.StatusAsync(HttpMethod.Post, $"api/v1/print/jobs/{job.Id}/result", new PrintJobResultRequest("completato", null, claimed.ClaimToken)));
        var failed = await terminal.PostAsync<PrintJobDto>($"api/v1/print/jobs/{job.Id}/result", new PrintJobResultRequest("errore", "Inceppata", claimed.ClaimToken));
        // A retry with the note "ok" is refused with 400, while a descriptive note is accepted.
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Post, $"api/v1/print/jobs/{job.Id}/retry", new PrintJobRetryRequest(failed.Version, "ok")));
        var requeued = await Admin.PostAsync<PrintJobDto>($"api/v1/print/jobs/{job.Id}/retry", new PrintJobRetryRequest(failed.Version, "Rullo pulito e carta reinserita"));
        var reclaimed = await Admin.PostAsync<PrintJobDto>($"api/v1/print/jobs/{job.Id}/claim-label", new PrintLabelClaimRequest(requeued.Version, "Zebra GK420"));
        // The first attempt's late answer cannot overwrite the new one.
        Assert.Equal(HttpStatusCode.Conflict, await terminal.StatusAsync(HttpMethod.Post, $"api/v1/print/jobs/{job.Id}/result", new PrintJobResultRequest("completato", null, claimed.ClaimToken)));
        // Only the token from the current claim completes the job.
        Assert.Equal("completato", (await terminal.PostAsync<PrintJobDto>($"api/v1/print/jobs/{job.Id}/result", new PrintJobResultRequest("completato", null, reclaimed.ClaimToken))).Status);
    }

    [Fact]
    public async Task Chat_OtherSiteChannelClosed_SelfDirectAndEmptyRefused_ResendKept()
    {
        var (clerk, clerkId) = await ClerkAsync("lbianchi", "735190");
        // The clerk gets 403 on another site's channel, for reading and for posting alike.
        var otherSite = (await Admin.GetAsync<List<ChatChannelDto>>("api/v1/chat/channels")).Single(x => x.SiteCode == "rione-alto");
        Assert.Equal(HttpStatusCode.Forbidden, await clerk.StatusAsync(HttpMethod.Get, $"api/v1/chat/channels/{otherSite.Id}/messages?after=0&limit=200"));
        Assert.Equal(HttpStatusCode.Forbidden, await clerk.StatusAsync(HttpMethod.Post, $"api/v1/chat/channels/{otherSite.Id}/messages", new ChatSendRequest("ciao", null, null)));
        // A direct chat with oneself is 400.
        Assert.Equal(HttpStatusCode.BadRequest, await clerk.StatusAsync(HttpMethod.Post, "api/v1/chat/direct", new ChatDirectRequest(clerkId)));
        var general = (await clerk.GetAsync<List<ChatChannelDto>>("api/v1/chat/channels"))[0];
        // A whitespace-only message is 400. Resending with the same request id returns the first
        // message's id rather than a new one.
        Assert.Equal(HttpStatusCode.BadRequest, await clerk.StatusAsync(HttpMethod.Post, $"api/v1/chat/channels/{general.Id}/messages", new ChatSendRequest("   ", null, null)));
        var send = new ChatSendRequest("Messaggio inviato una volta", null, "resend-1");
        var first = await clerk.PostAsync<ChatMessageDto>($"api/v1/chat/channels/{general.Id}/messages", send);
        Assert.Equal(first.Id, (await clerk.PostAsync<ChatMessageDto>($"api/v1/chat/channels/{general.Id}/messages", send)).Id);
    }

    [Fact]
    public async Task Import_UnknownXmlAndFolderWithoutDumpRefused()
    {
        // XML with an unknown root element is 400.
        var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/import/danea/preview") { Content = new StringContent("<Listino/>", Encoding.UTF8, "application/xml") };
        Assert.Equal(HttpStatusCode.BadRequest, (await Admin.Http.SendAsync(request)).StatusCode);
        var empty = Directory.CreateTempSubdirectory("not-a-dump-").FullName;
        // A folder without dump files gives 400, and so does a preview with neither a body nor a
        // folder. The empty folder is deleted afterwards.
        Assert.Equal(HttpStatusCode.BadRequest, (await Admin.Http.PostAsync("api/v1/import/danea/run?dumpDirectory=" + Uri.EscapeDataString(empty), new StringContent(""))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Admin.Http.PostAsync("api/v1/import/danea/preview", new StringContent(""))).StatusCode);
        Directory.Delete(empty);
    }

    [Fact]
    public async Task BackOffice_RefusedToAClerkAndToUnknownTerminals()
    {
        var (clerk, _) = await ClerkAsync("lbianchi", "735190");
        // Each back-office route gives 403 for the clerk. Non-GET calls carry an empty object as
        // the body, and the failing path is used as the assertion message.
        foreach (var (method, path) in new[]
        {
            (HttpMethod.Get, "api/v1/admin/payments"), (HttpMethod.Get, "api/v1/treasury/accounts"), (HttpMethod.Get, $"api/v1/reports/sales?from={Today}&to={Today}"),
            (HttpMethod.Get, $"api/v1/statistics?from={Today}&to={Today}"), (HttpMethod.Get, "api/v1/pricing/batches"), (HttpMethod.Get, "api/v1/supplier-catalog/imports"),
            (HttpMethod.Get, "api/v1/import/danea/runs"), (HttpMethod.Get, "api/v1/diagnostics/events"), (HttpMethod.Get, "api/v1/audit"),
            (HttpMethod.Post, "api/v1/server/backup"), (HttpMethod.Get, "api/v1/server/backups"), (HttpMethod.Put, "api/v1/settings/company"),
        })
            Assert.True(await clerk.StatusAsync(method, path, method == HttpMethod.Get ? null : new { }) == HttpStatusCode.Forbidden, path);

        // A token no terminal holds gets 401, on the change feed and on diagnostics alike.
        var stranger = new Api(_server.BaseAddress, "0000", null);
        Assert.Equal(HttpStatusCode.Unauthorized, await stranger.StatusAsync(HttpMethod.Get, "api/v1/changes?since=0"));
        Assert.Equal(HttpStatusCode.Unauthorized, await stranger.StatusAsync(HttpMethod.Post, "api/v1/diagnostics/events", new ClientDiagnosticRequest("info", "x", "y", "z", null!)));
        // A paired terminal that was never approved gets 403 on the print claim.
        var pending = new Api(_server.BaseAddress, await _server.PairAsync("pending-pc"), null);
        Assert.Equal(HttpStatusCode.Forbidden, await pending.StatusAsync(HttpMethod.Post, "api/v1/print/jobs/claim"));
    }

    [Fact]
    public async Task Settings_ValueMustBeJson_BackupNamesConfined_UnknownServerActionRefused()
    {
        // A value that is not valid JSON is refused with 400.
        using (var response = await Admin.Http.PutAsync("api/v1/settings/company", new StringContent("Belvi senza virgolette", Encoding.UTF8, "application/json")))
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // elravia-1.db gives 400 while the missing elravia-assente.zip gives 404, and an unknown
        // server action gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Post, "api/v1/server/backups/elravia-1.db/verify"));
        Assert.Equal(HttpStatusCode.NotFound, await Admin.StatusAsync(HttpMethod.Post, "api/v1/server/backups/elravia-assente.zip/verify"));
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Post, "api/v1/server/stop"));
    }

    /// <summary>
    /// Reads every row of the sheet into object arrays, header row included, with one slot per
    /// column.
    /// </summary>
    private static List<object?[]> ReadSheet(byte[] xlsx)
    {
        // ExcelDataReader needs the code-pages encoding provider registered on .NET Core before it
        // opens a file.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using var reader = ExcelReaderFactory.CreateOpenXmlReader(new MemoryStream(xlsx));
        var rows = new List<object?[]>();
        while (reader.Read())
        {
            var row = new object?[reader.FieldCount];
            for (var i = 0; i < row.Length; i++) row[i] = reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }
}
