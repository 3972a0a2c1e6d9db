/*
 * Integration tests for telecom cases and their commission ledger, follow-up reminders, energy
 * cases and a business price list imported from PDF, all against one shared ServerHost fixture.
 * Each test creates its own customer with a distinct name and tax code, and searches filter by
 * surname, so records other tests write are left out. Every status change is a PUT that quotes the
 * Version from the previous response. Price lists are built in memory as PDFs and uploaded, then
 * checked through parsing, activation and serving.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace BelviNex.Server.Tests;

/// <summary>Telecom cases, follow-ups, energy cases and the Vodafone Business price list, with the
/// bodies TelecomViewModel, TelecomFollowUpsViewModel, EnergyViewModel and VodafoneBusinessViewModel send.</summary>
public sealed class TelecomJobsTests(ServerHost server) : IClassFixture<ServerHost>
{
    private Api Admin => server.Admin;
    /// <summary>
    /// The business date as yyyy-MM-dd, the format DueOn and SourceDate are compared in.
    /// </summary>
    private static string Today => Iso.BusinessToday.ToString("yyyy-MM-dd");

    /// <summary>
    /// Creates a customer from an anonymous body and returns only its id.
    /// </summary>
    private async Task<long> CustomerAsync(string name, string taxCode) =>
        (await Admin.PostAsync("api/v1/customers", new { kind = "privato", name, taxCode, phone = "3331234567" })).GetProperty("id").GetInt64();

    /// <summary>The request TelecomCaseDraft.ToRequest builds for a number portability.</summary>
    private static TelecomCaseUpsertRequest Case(long customerId, long? offerId, string status, long? version, string? contractEnd = null) =>
        new("colli-aminei", customerId, null, "WindTre", offerId, null, "mobile", "portabilita", "3331234567", "8939010000000000001",
            null, null, null, null, 0, "contanti", status, null, null, null, null, version, "8939010000000000999", "Iliad", contractEnd, null);

    [Fact]
    public async Task Telecom_OfferCaseThroughStatuses_CommissionLedger()
    {
        // An active offer whose 3000-cent commission is copied into each case that uses it.
        var offer = await Admin.PostAsync<TelecomOfferDto>("api/v1/telecom/offers",
            new TelecomOfferUpsertRequest("WindTre", "Go 150 Special", "mobile", 999, null, 3000, null, null, null!, null, true, null));
        var old = await Admin.PostAsync<TelecomOfferDto>("api/v1/telecom/offers",
            new TelecomOfferUpsertRequest("WindTre", "Go 50 vecchia", "mobile", 599, null, null, null, null, null!, null, true, null));
        // Deactivates the second offer by a full PUT that copies every field, flips Active and
        // quotes its Version.
        await Admin.PutAsync<TelecomOfferDto>($"api/v1/telecom/offers/{old.Id}", new TelecomOfferUpsertRequest(
            old.Carrier, old.Name, old.Kind, old.MonthlyCents, old.ActivationCents, old.CommissionCents, old.CommissionPercent,
            old.Notes, old.ValidFrom, old.ValidTo, !old.Active, old.Version));
        var active = await Admin.GetAsync<List<TelecomOfferDto>>("api/v1/telecom/offers?includeInactive=false");
        Assert.Contains(active, o => o.Id == offer.Id);
        Assert.DoesNotContain(active, o => o.Id == old.Id);

        var customer = await CustomerAsync("Anna Esposito", "SPSNNA85M41F839X");
        var draft = await Admin.PostAsync<TelecomCaseDto>("api/v1/telecom/cases", Case(customer, offer.Id, "bozza", null));
        // The operator's share is 5% of the commission: 3000 × 0.05 = 150.
        Assert.Equal((3000L, 150L), (draft.CommissionCents!.Value, draft.OperatorCommissionCents!.Value));
        // Each step quotes the Version returned by the previous one, going bozza, inviata, attiva.
        var sent = await Admin.PutAsync<TelecomCaseDto>($"api/v1/telecom/cases/{draft.Id}", Case(customer, offer.Id, "inviata", draft.Version));
        var live = await Admin.PutAsync<TelecomCaseDto>($"api/v1/telecom/cases/{draft.Id}", Case(customer, offer.Id, "attiva", sent.Version));
        Assert.Equal("attiva", live.Status);
        // Reaching attiva stamps ActivatedAt.
        Assert.NotNull(live.ActivatedAt);
        var page = await Admin.GetAsync<Page<TelecomCaseDto>>("api/v1/telecom/cases-page?status=attiva&q=Esposito");
        Assert.Equal(draft.Id, Assert.Single(page.Items).Id);

        var ledger = await Admin.GetAsync<CommissionLedgerDto>($"api/v1/telecom/cases/{draft.Id}/ledger");
        Assert.Equal(3000, ledger.EstimatedCents);
        // Each ledger action carries a fresh random key and the ledger's current Version. conferma
        // sets 3000 confirmed, and pagamento records 2000 paid.
        ledger = await Admin.PostAsync<CommissionLedgerDto>($"api/v1/telecom/cases/{draft.Id}/ledger",
            new CommissionActionRequest("conferma", 3000, "REND-12", Guid.NewGuid().ToString("N"), ledger.Version));
        ledger = await Admin.PostAsync<CommissionLedgerDto>($"api/v1/telecom/cases/{draft.Id}/ledger",
            new CommissionActionRequest("pagamento", 2000, "BON-7", Guid.NewGuid().ToString("N"), ledger.Version));
        Assert.Equal((3000L, 2000L), (ledger.ConfirmedCents!.Value, ledger.PaidCents!.Value));
        var history = await Admin.GetAsync<Page<CommissionEventDto>>($"api/v1/telecom/cases/{draft.Id}/ledger/history?pageSize=100");
        // History lists the newest event first.
        Assert.Equal(["pagamento", "conferma"], history.Items.Select(e => e.Action));

        // Today[..8] keeps the "yyyy-MM-" prefix, and appending 01 gives the first day of the
        // current month.
        var first = Today[..8] + "01";
        var summary = await Admin.GetAsync<List<CommissionSummaryDto>>($"api/v1/telecom/commissions?from={first}&to={Today}");
        // Only this case has confirmed and paid figures: 5% of 3000 and of 2000.
        var row = Assert.Single(summary, s => s.SiteCode == "colli-aminei");
        Assert.Equal((150L, 100L), (row.ConfirmedShareCents, row.PaidShareCents));
    }

    [Fact]
    public async Task Telecom_FollowUpScheduledCompletedAndInHistory()
    {
        var customer = await CustomerAsync("Paolo Ferrara", "FRRPLA70A01F839K");
        // Created directly as attiva with a contract end years ahead.
        var created = await Admin.PostAsync<TelecomCaseDto>("api/v1/telecom/cases", Case(customer, null, "attiva", null, "2030-01-31"));
        var settings = await Admin.GetAsync<TelecomFollowUpSettingsDto>($"api/v1/telecom/cases/{created.Id}/follow-up");
        Assert.Equal("2030-01-31", settings.ContractEnd);
        // Schedules a callback due today with 30 and records consent, quoting the settings
        // Version.
        await Admin.PutAsync<TelecomFollowUpSettingsDto>($"api/v1/telecom/cases/{created.Id}/follow-up",
            new TelecomFollowUpSettingsRequest(settings.Version, settings.ContractEnd, Today, 30, true, "consenso firmato in negozio"));
        // Reminders are listed through a date 60 days ahead and filtered by surname, so only this
        // case's callback appears.
        var through = Iso.BusinessToday.AddDays(60).ToString("yyyy-MM-dd");
        var due = await Admin.GetAsync<Page<TelecomReminderDto>>($"api/v1/telecom/reminders?pageSize=100&through={through}&q=Ferrara");
        var reminder = Assert.Single(due.Items);
        Assert.Equal(("callback", Today), (reminder.Kind, reminder.DueOn));

        var current = await Admin.GetAsync<TelecomFollowUpSettingsDto>($"api/v1/telecom/cases/{created.Id}/follow-up");
        // Completing quotes the settings' current Version and the reminder's ScheduleKey, and
        // records the outcome contacted.
        var done = await Admin.PostAsync<TelecomFollowUpEventDto>($"api/v1/telecom/cases/{created.Id}/follow-up/complete",
            new TelecomFollowUpCompleteRequest(current.Version, reminder.ScheduleKey, "contacted", "Cliente richiamato, rinnovo a gennaio", null!, Guid.NewGuid().ToString("N")));
        Assert.Equal("contacted", done.Outcome);
        // Once completed, the reminder is no longer due, the history holds exactly that event and
        // the case's CallbackAt is cleared.
        Assert.Empty((await Admin.GetAsync<Page<TelecomReminderDto>>($"api/v1/telecom/reminders?pageSize=100&through={through}&q=Ferrara")).Items);
        var history = await Admin.GetAsync<Page<TelecomFollowUpEventDto>>($"api/v1/telecom/cases/{created.Id}/follow-up/history?pageSize=100");
        Assert.Equal(done.Id, Assert.Single(history.Items).Id);
        Assert.Null((await Admin.GetAsync<TelecomCaseDto>($"api/v1/telecom/cases/{created.Id}")).CallbackAt);
    }

    [Fact]
    public async Task Energy_CaseWithOfferComparisonThroughStatuses_WithAttachment()
    {
        var customer = await CustomerAsync("Lucia Romano", "RMNLCU90B50F839P");
        // EnergyCaseDraft.ToRequest: a bill of 120,00 and an offer estimate of 95,50.
        EnergyCaseUpsertRequest Request(string status, long? version) => new("colli-aminei", customer, "luce_gas", "IT001E12345678",
            "12345678901234", "Enel", 2700, 800, 12000, "Edison", "Edison Web Luce",
            null, JsonSerializer.Serialize(new { offerEstimateCents = 9550L, billCents = 12000L, notes = "Confronto su importi dichiarati" }),
            2450, 5000, status, "2030-01-31", null, version);
        var draft = await Admin.PostAsync<EnergyCaseDto>("api/v1/energy/cases", Request("bozza", null));
        var sent = await Admin.PutAsync<EnergyCaseDto>($"api/v1/energy/cases/{draft.Id}", Request("inviata", draft.Version));
        var live = await Admin.PutAsync<EnergyCaseDto>($"api/v1/energy/cases/{draft.Id}", Request("attiva", sent.Version));
        // The saving of 2450 matches the bill minus the offer estimate: 12000 − 9550 = 2450.
        Assert.Equal(("attiva", 2450L), (live.Status, live.EstimatedSavingCents!.Value));
        Assert.Equal(9550, JsonDocument.Parse(live.ComparisonJson!).RootElement.GetProperty("offerEstimateCents").GetInt64());

        // A few bytes starting with a PDF header line are enough for the attachment store.
        var bill = "%PDF-1.4 bolletta Enel novembre"u8.ToArray();
        using var body = new ByteArrayContent(bill);
        body.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        // Attachments go through a raw PUT with the reference type, id and file name in the query,
        // and the answer is 201.
        using var put = await Admin.Http.PutAsync($"api/v1/attachments?refType=energy_case&refId={draft.Id}&fileName=bolletta.pdf", body);
        Assert.Equal(HttpStatusCode.Created, put.StatusCode);
        var attached = Assert.Single((await Admin.GetAsync<EnergyCaseDto>($"api/v1/energy/cases/{draft.Id}")).Attachments);
        Assert.Equal(("bolletta.pdf", (long)bill.Length), (attached.FileName, attached.SizeBytes));
        // The download returns exactly the bytes uploaded.
        Assert.Equal(bill, await Admin.Http.GetByteArrayAsync($"api/v1/attachments/{attached.Id}"));
        Assert.Contains(await Admin.GetAsync<List<EnergyCaseDto>>("api/v1/energy/cases?status=attiva"), c => c.Id == draft.Id);
    }

    /// <summary>A one-page price list in the layout VodafoneBusinessParser reads.</summary>
    private static byte[] PriceListPdf(string validFrom)
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(595, 842);
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        string[] lines =
        [
            "LISTINO OFFERTA BUSINESS", "Validita dal " + validFrom, "SMARTPHONE", "IPHONE 15 128GB",
            "CONTRIBUTO INIZIALE PACCHETTO IMPORTO RATA NUMERO RATE METODO PAGAMENTO",
            "49,90 EUR Business Base 12,50 EUR 30 CDC/RID", "- Business Plus 15,90 EUR 30 RID",
            "ONE SERVICE KASKO 4,99 EUR/mese Colori: Nero, Blu",
        ];
        // Each line is drawn at x 40, 20 points below the previous one, starting at y 800.
        for (var i = 0; i < lines.Length; i++) page.AddText(lines[i], 10, new PdfPoint(40, 800 - i * 20), font);
        return builder.Build();
    }

    [Fact]
    public async Task VodafoneBusiness_PdfParsedActivatedAndCatalogServed()
    {
        // The validity date in Italian long form (day, full month name, year), which the import
        // must report back as yyyy-MM-dd.
        var validFrom = Iso.BusinessToday.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("it-IT"));
        var pdf = PriceListPdf(validFrom);
        // The PDF travels base64-encoded inside JSON, and the new import lands in review.
        var imported = await Admin.PostAsync<BusinessCatalog>("api/v1/vodafone-business/upload", new BusinessUploadRequest("listino.pdf", Convert.ToBase64String(pdf)));
        Assert.Equal(("review", Today), (imported.Document.Status, imported.Parsed.SourceDate));
        Assert.Empty(imported.Parsed.Errors);
        var device = Assert.Single(imported.Parsed.Products);
        Assert.Equal(("IPHONE 15 128GB", "4,99 EUR/mese"), (device.Title, device.Kasko));
        Assert.Equal(["Nero", "Blu"], device.Colors);
        // Two plans: the first has a 49,90 initial fee and a 12,50 installment (4990, 1250). The
        // second line starts with "-" and has no initial amount, which the ?? turns into 0.
        Assert.Equal([(4990L, 1250L), (0L, 1590L)], device.Plans.Select(p => (p.InitialCents ?? 0, p.InstallmentCents)));
        Assert.Contains(await Admin.GetAsync<List<BusinessDocument>>("api/v1/vodafone-business/imports"), d => d.Id == imported.Document.Id);

        // Activation quotes the import's Revision and a note, and the active import is what the
        // catalog endpoint then serves.
        var activated = await Admin.PostAsync<BusinessCatalog>($"api/v1/vodafone-business/imports/{imported.Document.Id}/activate",
            new BusinessActivationRequest(true, false, imported.Document.Revision, "Verificato con il referente Business"));
        Assert.Equal("active", activated.Document.Status);
        var catalog = await Admin.GetAsync<BusinessCatalog>("api/v1/vodafone-business/catalog");
        Assert.Equal((imported.Document.Id, "IPHONE 15 128GB"), (catalog.Document.Id, catalog.Parsed.Products[0].Title));
        // The stored original document comes back byte for byte.
        Assert.Equal(pdf, await Admin.Http.GetByteArrayAsync($"api/v1/vodafone-business/imports/{imported.Document.Id}/document"));
    }

    [Fact]
    public async Task ClosedTelecomCase_RefusesOperatorEditAndNewFollowUps()
    {
        var customer = await CustomerAsync("Marco Russo", "RSSMRC75C10F839T");
        var created = await Admin.PostAsync<TelecomCaseDto>("api/v1/telecom/cases", Case(customer, null, "inviata", null));
        // Cancels the case from inviata, keeping the returned Version for the later attempt.
        var cancelled = await Admin.PutAsync<TelecomCaseDto>($"api/v1/telecom/cases/{created.Id}", Case(customer, null, "annullata", created.Version));
        // Creates an operator-role user at the same site with a PIN, then logs in through the
        // administrator's terminal token.
        await Admin.PostAsync("api/v1/operators", new { username = "tclerk", displayName = "Sara Telefonia", role = "operatore", siteCode = "colli-aminei", pin = "735291", active = true, extraGrant = Array.Empty<string>(), extraDeny = Array.Empty<string>() });
        var clerk = await server.LoginAsync(Admin.TerminalToken!, "tclerk", "735291");

        // A cancelled case goes back to "attiva" only through an administrator.
        Assert.Equal(HttpStatusCode.BadRequest, await clerk.StatusAsync(HttpMethod.Put, $"api/v1/telecom/cases/{created.Id}", Case(customer, null, "attiva", cancelled.Version)));
        var settings = await Admin.GetAsync<TelecomFollowUpSettingsDto>($"api/v1/telecom/cases/{created.Id}/follow-up");
        // Even the administrator gets 400 when setting follow-ups on a cancelled case.
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Put, $"api/v1/telecom/cases/{created.Id}/follow-up",
            new TelecomFollowUpSettingsRequest(settings.Version, null, Today, 30, null, null)));
        // Neither refused request changed the case, which is still annullata.
        Assert.Equal("annullata", (await Admin.GetAsync<TelecomCaseDto>($"api/v1/telecom/cases/{created.Id}")).Status);
    }
}
