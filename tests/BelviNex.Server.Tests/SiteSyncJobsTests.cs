/*
 * Integration tests that drive the server's site-sync API against a shop website served over HTTPS
 * on a free loopback port. ShopSiteServer starts the site first and then hands its certificate
 * path and URL to the server's environment before the server starts, so every test class using the
 * fixture talks to one site and one server. LinkAsync runs the whole pairing handshake: settings,
 * pair request, approval on the site's own admin page, then a check. EnsureLinkedAsync runs it
 * only when the status is not already approved, so tests can run in any order and reuse an
 * existing link. The tests cover snapshots, the outbox after failed sends, proxied admin pages,
 * repair tracking, supplier catalogs, automatic sending and refused pairing.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BelviNex.Core.Contracts;
using ShopWebsite;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace BelviNex.Server.Tests;

/// <summary>
/// The shop website stand-in on a free loopback port, and a server that trusts its certificate
/// (SSL_CERT_FILE) and whose initial-database host points at it.
/// </summary>
public sealed class ShopSiteServer : IAsyncLifetime
{
    /// <summary>
    /// An eight-hex-character random suffix keeps fixtures from sharing one certificate file. The
    /// path is handed to the site, and DisposeAsync deletes it together with the matching .key
    /// file.
    /// </summary>
    private readonly string _certificate = Path.Combine(Path.GetTempPath(), "shop-website-" + Guid.NewGuid().ToString("N")[..8] + ".pem");
    /// <summary>
    /// Assigned only in InitializeAsync. The null! only silences the nullability check, so reading
    /// Site before initialization gives null.
    /// </summary>
    public ShopWebsiteStandIn Site { get; private set; } = null!;
    public ServerHost Server { get; } = new();
    public Api Admin => Server.Admin;

    /// <summary>
    /// The order matters. Certificate path and URL exist only once the site is running, and they
    /// must be in Server.Environment before Server.InitializeAsync.
    /// </summary>
    public async Task InitializeAsync()
    {
        Site = new ShopWebsiteStandIn(_certificate);
        await Site.StartAsync();
        Server.Environment["SSL_CERT_FILE"] = Site.CertificatePath;
        Server.Environment["ELRAVIA_Elravia__InitialDatabaseHost"] = Site.Url;
        await Server.InitializeAsync();
    }

    /// <summary>
    /// Tears down in the reverse order of start-up, then removes both files written for the
    /// certificate.
    /// </summary>
    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        await Site.DisposeAsync();
        File.Delete(_certificate);
        File.Delete(_certificate + ".key");
    }

    /// <summary>The site's own pages (its administrator, suppliers, customers).</summary>
    public HttpClient SitePages() => new(new HttpClientHandler
    { ServerCertificateCustomValidationCallback = (_, c, _, _) => c?.Thumbprint == Site.Certificate.Thumbprint })
    { BaseAddress = new Uri(Site.Url) };

    /// <summary>
    /// Reads the server's current link state: status, link id, last sent revision and any pending
    /// outbox job.
    /// </summary>
    public Task<SiteSyncStatusDto> Status() => Admin.GetAsync<SiteSyncStatusDto>("api/v1/site-sync");

    /// <summary>Site address, pairing request, approval by the site's administrator, check.</summary>
    public async Task<SiteSyncStatusDto> LinkAsync()
    {
        // The false and 30 arguments are the same ones SiteAutoSend later changes to true and 5,
        // so here automatic sending is off while the handshake runs.
        await Admin.PutAsync<SiteSyncStatusDto>("api/v1/site-sync/settings", new SiteSyncSettingsRequest(Site.Url, false, 30));
        // The pending status carries LinkId, which the site's approval page takes in its path.
        var pending = await Admin.PostAsync<SiteSyncStatusDto>("api/v1/site-sync/pair", new SiteSyncPairRequest("Server negozio"));
        using var pages = SitePages();
        (await pages.PostAsync($"site-admin/pairings/{pending.LinkId}/approve", null)).EnsureSuccessStatusCode();
        // Check asks the server to look up the decision on the site. Only after this call does the
        // returned status become approved.
        return await Admin.PostAsync<SiteSyncStatusDto>("api/v1/site-sync/check");
    }

    public async Task EnsureLinkedAsync()
    {
        // Tests that only need a link call this instead of LinkAsync, so no second pairing is
        // started when an approved link already exists.
        if ((await Status()).Status != "approved") await LinkAsync();
    }

    /// <summary>A product published on the site with 5 pieces in stock at colli-aminei.</summary>
    public async Task ProductWithStockAsync(string code)
    {
        var product = await Admin.PostAsync<ProductDto>("api/v1/products", new ProductUpsertRequest(code, "", "Cover iPhone 15 trasparente", "vendita",
            null, null, "Apple", null, null, "pz", "22", 500, 1990, null, null, false, true, null, null, true, true, [], null));
        // Five pieces loaded at colli-aminei give the snapshot its stock line, which the pairing
        // test later looks up by product code.
        await Admin.PostAsync("api/v1/stock/adjust", new StockAdjustRequest(product.Id, "colli-aminei", 5, "carico", "carico iniziale", null, null));
    }
}

/// <summary>
/// xUnit creates a new instance for every test, but the ShopSiteServer fixture and its database are
/// shared. Link state, outbox jobs and products therefore carry over from one test to the next.
/// </summary>
public sealed class SiteSyncJobsTests(ShopSiteServer shop) : IClassFixture<ShopSiteServer>, IAsyncLifetime
{
    private Api Admin => shop.Admin;

    public async Task InitializeAsync()
    {
        // InitializeAsync runs before every test while the database persists. Searching by code
        // first creates COV-SITE only once instead of once per test.
        if ((await Admin.GetAsync<JsonElement>("api/v1/products?q=COV-SITE")).ToString().Contains("COV-SITE")) return;
        await shop.ProductWithStockAsync("COV-SITE");
    }

    public Task DisposeAsync() => Task.CompletedTask;

    [Fact]
    public async Task Pairing_SiteConfirms_ThenSnapshotSentAndKeptBySite()
    {
        // Pairs from scratch even if an earlier test left an approved link. The new request must
        // come back pending.
        await Admin.PutAsync<SiteSyncStatusDto>("api/v1/site-sync/settings", new SiteSyncSettingsRequest(shop.Site.Url, false, 30));
        var pending = await Admin.PostAsync<SiteSyncStatusDto>("api/v1/site-sync/pair", new SiteSyncPairRequest("Server negozio"));
        Assert.Equal("pending", pending.Status);
        // Before the site's administrator decides, a check leaves the request pending.
        Assert.Equal("pending", (await Admin.PostAsync<SiteSyncStatusDto>("api/v1/site-sync/check")).Status);
        using var pages = shop.SitePages();
        (await pages.PostAsync($"site-admin/pairings/{pending.LinkId}/approve", null)).EnsureSuccessStatusCode();
        // Approval applies to the request already made. The check keeps the same LinkId instead of
        // issuing a new one.
        var linked = await Admin.PostAsync<SiteSyncStatusDto>("api/v1/site-sync/check");
        Assert.Equal("approved", linked.Status);
        Assert.Equal(pending.LinkId, linked.LinkId);

        // A send builds a snapshot with a revision number. The site keeps the last snapshot it
        // received, and its revision must equal the one the server reports.
        var sent = await Admin.PostAsync<SiteSyncSendResultDto>("api/v1/site-sync/send");
        Assert.True(sent.Ok, sent.Message);
        Assert.Equal(sent.Revision, shop.Site.Snapshot!.Value.GetProperty("revision").GetInt64());
        Assert.Contains("COV-SITE", shop.Site.Snapshot.Value.GetProperty("stock").ToString());
        var status = await shop.Status();
        Assert.Equal(sent.Revision, status.LastRevision);
        // A confirmed send leaves no job pending in the outbox.
        Assert.Null(status.Pending);
    }

    [Fact]
    public async Task SiteUnreachable_OutboxKeepsJob_RetryDeliversIt_ResolveAbandonsAnother()
    {
        await shop.EnsureLinkedAsync();
        // With the site stopped, the send gets no HTTP response at all, which the result reports
        // as Ok false with StatusCode 0.
        await shop.Site.StopAsync();
        // The finally block restarts the site on its port even when an assertion fails, so later
        // tests sharing the fixture can reach it.
        try
        {
            var lost = await Admin.PostAsync<SiteSyncSendResultDto>("api/v1/site-sync/send");
            Assert.False(lost.Ok);
            Assert.Equal(0, lost.StatusCode);
            // The failed send leaves a job in Pending. Its Id and Version are needed to retry or
            // resolve it.
            var job = (await shop.Status()).Pending!;
            Assert.Equal("uncertain", job.State);
            // An uncertain job blocks fresh snapshots until it is handled from the queue.
            Assert.Equal(HttpStatusCode.Conflict, await Admin.StatusAsync(HttpMethod.Post, "api/v1/site-sync/send", new { }));
            // Restarted on the same port, so the site URL stored in the server's settings still
            // reaches it.
            await shop.Site.StartAsync(shop.Site.Port);

            // Retry sends the job's Version as a concurrency check. It delivers the job's own
            // revision rather than a fresh snapshot, as the revision comparison on the site shows.
            var retried = await Admin.PostAsync<SiteSyncSendResultDto>($"api/v1/site-sync/outbox/{job.Id}/retry", new SiteSyncRetryRequest(job.Version));
            Assert.True(retried.Ok, retried.Message);
            Assert.Equal(job.Revision, shop.Site.Snapshot!.Value.GetProperty("revision").GetInt64());
            var attempts = await Admin.GetAsync<List<SiteSyncAttemptDto>>($"api/v1/site-sync/outbox/{job.Id}/attempts");
            // Each delivery attempt is kept: the uncertain first one, then the confirmed retry.
            Assert.Equal(["uncertain", "confirmed"], attempts.Select(a => a.State));

            // A second send while the site is down leaves another uncertain job. It is resolved by
            // hand instead of retried.
            await shop.Site.StopAsync();
            await Admin.PostAsync<SiteSyncSendResultDto>("api/v1/site-sync/send");
            await shop.Site.StartAsync(shop.Site.Port);
            var second = (await shop.Status()).Pending!;
            // Resolving as abandoned needs the job's Version and a reason. Once the job is
            // abandoned, it no longer blocks the send below.
            var resolved = await Admin.PostAsync<SiteSyncOutboxDto>($"api/v1/site-sync/outbox/{second.Id}/resolve",
                new SiteSyncResolveRequest(second.Version, "abandoned", "Sito irraggiungibile, invio sostituito dal prossimo"));
            Assert.Equal("abandoned", resolved.State);
            Assert.True((await Admin.PostAsync<SiteSyncSendResultDto>("api/v1/site-sync/send")).Ok);
        }
        finally { await shop.Site.StartAsync(shop.Site.Port); }
    }

    [Fact]
    public async Task SiteAdminPages_ThroughTheProxy()
    {
        await shop.EnsureLinkedAsync();
        // The server relays admin pages under api/v1/site-sync/admin/{page} to the site. Each page
        // carries a revision that a save must quote.
        var settings = await Admin.GetAsync<JsonElement>("api/v1/site-sync/admin/site_settings");
        var revision = settings.GetProperty("revision").GetInt64();
        // expectedRevision is the revision just read. A successful save raises it by one, for
        // example 7 to 8, which makes this same body stale afterwards.
        var body = new { expectedRevision = revision, settings = new { orderWhatsapp = "+39 333 1234567", footerText = "Aperti 9-19" } };
        var saved = await Admin.PostAsync<JsonElement>("api/v1/site-sync/admin/site_settings", body);
        Assert.Equal(revision + 1, saved.GetProperty("revision").GetInt64());
        Assert.Equal("Aperti 9-19", (await Admin.GetAsync<JsonElement>("api/v1/site-sync/admin/site_settings")).GetProperty("settings").GetProperty("footerText").GetString());
        // A save on a stale revision: the site's 409 reaches the client unchanged.
        Assert.Equal(HttpStatusCode.Conflict, await Admin.StatusAsync(HttpMethod.Post, "api/v1/site-sync/admin/site_settings", body));

        var quotes = await Admin.GetAsync<JsonElement>("api/v1/site-sync/admin/quotes");
        var config = new { tradeDeductionCents = 1000, cashDeductionCents = 2000, sourceUpdatedAt = "", quotes = new[] { new { id = Guid.NewGuid().ToString(), model = "iPhone 13", storageGb = 128, condition = "Buono", functional = true, active = true, automatic = false, sourceCents = (long?)null, tradeInCents = 25000, cashCents = 20000 } }, rules = Array.Empty<object>() };
        // The quotes save uses the same pattern: the current revision plus the whole config,
        // echoed back in the response.
        var savedQuotes = await Admin.PostAsync<JsonElement>("api/v1/site-sync/admin/quotes", new { expectedRevision = quotes.GetProperty("revision").GetInt64(), config });
        Assert.Equal("iPhone 13", savedQuotes.GetProperty("config").GetProperty("quotes")[0].GetProperty("model").GetString());

        Assert.Equal(JsonValueKind.Array, (await Admin.GetAsync<JsonElement>("api/v1/site-sync/admin/supplier_inbox")).GetProperty("items").ValueKind);
        // A supplier inbox post with an empty body is answered with 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Post, "api/v1/site-sync/admin/supplier_inbox", new { }));
    }

    [Fact]
    public async Task RepairTracking_StatusChangesPublished_AndServedToTheCustomer()
    {
        await shop.EnsureLinkedAsync();
        var repair = await Admin.PostAsync<RepairDto>("api/v1/repairs", new RepairCreateRequest("colli-aminei", null,
            new CustomerUpsertRequest("privato", "Mario Bianchi", "Mario", "Bianchi", null, null, null, null, null, "3331234567", null, null, null, null, null, null, null, null),
            "smartphone", "Apple", "iPhone 13", null, null, null, "Schermo rotto", null, null, null, null, 12000, 0, null, null, null, Guid.NewGuid().ToString()));
        // The first argument is the tracking version, 0 before tracking exists. Enabling it
        // publishes to the site and returns a URL whose fragment after # is the customer's token.
        var tracking = await Admin.PutAsync<RepairTrackingDto>($"api/v1/repairs/{repair.Id}/tracking", new RepairTrackingRequest(0, true, "Ti avviseremo appena pronto"));
        Assert.True(tracking.Confirmed, tracking.LastError);
        Assert.StartsWith(shop.Site.Url + "/stato-riparazione#", tracking.Url);
        // The token is taken from the fragment and sent as a query parameter to the site's
        // customer API.
        var token = tracking.Url!.Split('#')[1];
        using var pages = shop.SitePages();
        async Task<HttpResponseMessage> CustomerPage() => await pages.GetAsync("stato-riparazione/api?token=" + token);
        Assert.Equal("accettato", (await (await CustomerPage()).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());

        var current = await Admin.GetAsync<RepairDto>($"api/v1/repairs/{repair.Id}");
        // The status change is followed by an explicit tracking sync before the customer page is
        // read again.
        await Admin.PutAsync<RepairDto>($"api/v1/repairs/{repair.Id}", new { expectedVersion = current.Version, status = "pronto" });
        await Admin.PostAsync<RepairTrackingDto>($"api/v1/repairs/{repair.Id}/tracking/sync");
        var shown = await (await CustomerPage()).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("pronto", shown.GetProperty("status").GetString());
        // The message set when tracking was enabled is still shown after the status change.
        Assert.Equal("Ti avviseremo appena pronto", shown.GetProperty("message").GetString());

        // Revoking publishes the revocation: the customer's link stops working.
        tracking = await Admin.GetAsync<RepairTrackingDto>($"api/v1/repairs/{repair.Id}/tracking");
        // Disabling quotes the tracking Version read just above, not the one from the first PUT.
        await Admin.PutAsync<RepairTrackingDto>($"api/v1/repairs/{repair.Id}/tracking", new RepairTrackingRequest(tracking.Version, false, null));
        Assert.Equal(HttpStatusCode.NotFound, (await CustomerPage()).StatusCode);
    }

    [Fact]
    public async Task SupplierCatalog_PulledFromTheSiteInbox_ThenPublishedToTheSite()
    {
        await shop.EnsureLinkedAsync();
        using var pages = shop.SitePages();
        // Uploads the generated PDF into the site's supplier inbox through the site's own page,
        // with the same sender written in the PDF header.
        var upload = new ByteArrayContent(TechlistPdf());
        upload.Headers.ContentType = new("application/pdf");
        (await pages.PostAsync("site-admin/supplier-inbox?filename=listino-techlist.pdf&sender=listini@fornitore-uno.example", upload)).EnsureSuccessStatusCode();
        var inbox = await Admin.GetAsync<JsonElement>("api/v1/site-sync/admin/supplier_inbox");
        Assert.Contains("listino-techlist.pdf", inbox.ToString());

        // Each inbox file is pulled once. The first pull takes the single new file, and the second
        // finds nothing left.
        Assert.Equal(1, (await Admin.PostAsync("api/v1/supplier-catalog/site/pull")).GetProperty("pulled").GetInt32());
        Assert.Equal(0, (await Admin.PostAsync("api/v1/supplier-catalog/site/pull")).GetProperty("pulled").GetInt32());

        var import = (await Admin.GetAsync<List<SupplierImportInfo>>("api/v1/supplier-catalog/imports")).Single(i => i.FileName == "listino-techlist.pdf");
        var detail = await Admin.GetAsync<SupplierImportDetail>($"api/v1/supplier-catalog/imports/{import.Id}");
        // The parser finds two priced rows in the generated PDF.
        Assert.Equal(2, detail.Items.Count);
        // Review sets each public price to twice the cost, for example a cost of 1250 cents
        // becomes 2500, the value the last assertion looks for. Every step quotes the latest
        // Document.Revision.
        detail = await Admin.PostAsync<SupplierImportDetail>($"api/v1/supplier-catalog/imports/{import.Id}/review", new SupplierReviewRequest(detail.Document.Revision,
            detail.Items.Select(i => i with { PublicPriceCents = i.CostCents * 2, Reviewed = true, Enabled = true }).ToArray()));
        detail = await Admin.PostAsync<SupplierImportDetail>($"api/v1/supplier-catalog/imports/{import.Id}/publish", new SupplierPublishRequest(detail.Document.Revision, true, false));

        // Publishing sends both enabled products, and the site's stored catalog must hold the same
        // two.
        var published = await Admin.PostAsync("api/v1/supplier-catalog/site/publish");
        Assert.Equal(2, published.GetProperty("products").GetInt32());
        Assert.Equal(2, shop.Site.SupplierCatalog!.Value.GetProperty("products").GetArrayLength());
        var offers = await Admin.GetAsync<List<SupplierSellingOffer>>("api/v1/supplier-catalog");
        // After publishing, every offer shows its site price as confirmed.
        Assert.All(offers, o => Assert.True(o.SitePriceConfirmed));
        Assert.Contains(offers, o => o.PublicPriceCents == 2500);
    }

    /// <summary>A one-page price list in the Techlist layout SupplierPdfParser reads, dated yesterday.</summary>
    private static byte[] TechlistPdf()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // An A4 page in points, 595 by 842.
        var page = builder.AddPage(595, 842);
        // The header carries the sender address and yesterday's date in dd/MM/yyyy form.
        page.AddText("Listino listini@fornitore-uno.example del " + DateTime.UtcNow.AddDays(-1).ToString("dd/MM/yyyy"), 10, new PdfPoint(30, 800), font);
        // Three horizontal rules at y 700, 680 and 660 bound two rows. Each description and price
        // sits inside a row, at y 686 and 666, with the price at x 510.
        foreach (var y in new[] { 700, 680, 660 }) page.DrawLine(new PdfPoint(30, y), new PdfPoint(580, y), 1);
        page.AddText("APPLE Cavo USB-C Lightning 1m", 9, new PdfPoint(30, 686), font);
        page.AddText("12,50", 9, new PdfPoint(510, 686), font);
        page.AddText("SAMSUNG Caricatore rapido 25W", 9, new PdfPoint(30, 666), font);
        page.AddText("9,90", 9, new PdfPoint(510, 666), font);
        return builder.Build();
    }
}

/// <summary>The background service sends on its own, without anyone pressing Send.</summary>
public sealed class SiteSyncAutoSendTests(ShopSiteServer shop) : IClassFixture<ShopSiteServer>
{
    [Fact]
    public async Task AutomaticSend_FirstTickAfterStart_SendsWhenIntervalIsDue()
    {
        await shop.ProductWithStockAsync("COV-AUTO");
        await shop.LinkAsync();
        // Automatic sending is turned on with interval 5 only after linking and product creation,
        // so the first due send has stock to carry.
        var status = await shop.Admin.PutAsync<SiteSyncStatusDto>("api/v1/site-sync/settings", new SiteSyncSettingsRequest(shop.Site.Url, true, 5));
        Assert.True(status.AutoEnabled);
        // The service ticks 30 s after start, then every minute; nothing was ever sent, so it is due.
        for (var i = 0; i < 90 && shop.Site.Snapshot is null; i++) await Task.Delay(500);
        // The loop above waits at most 90 × 500 ms = 45 s, which covers a first tick at 30 s. A
        // null snapshot here means no automatic send happened in that window.
        Assert.NotNull(shop.Site.Snapshot);
        status = await shop.Status();
        Assert.Equal(shop.Site.Snapshot.Value.GetProperty("revision").GetInt64(), status.LastRevision);
        // An automatic send is logged as kind send with no operator name.
        Assert.Contains(status.Log, l => l.Kind == "send" && l.OperatorName is null);
    }
}

/// <summary>A fresh server (empty archive): initial database and refused pairing.</summary>
public sealed class SiteLinkFreshServerTests(ShopSiteServer shop) : IClassFixture<ShopSiteServer>
{
    [Fact]
    public async Task InitialDatabase_StatusThenDownload_RefusedForASiteOutsideTheAllowedOrigins()
    {
        // On an empty archive the initial-database import is offered before any link exists.
        var status = await shop.Admin.GetAsync<InitialDatabaseStatus>("api/v1/server/initial-database");
        Assert.True(status.CanImport);
        await shop.EnsureLinkedAsync();
        status = await shop.Admin.GetAsync<InitialDatabaseStatus>("api/v1/server/initial-database");
        Assert.True(status.Linked);

        // The download is refused with 400, and the message names the required link, even though
        // the server is now linked.
        using var refused = await shop.Admin.SendAsync(HttpMethod.Post, "api/v1/server/initial-database/download", new { });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("richiede il collegamento al sito ELRAVIA", await refused.Content.ReadAsStringAsync());
        // The origin check stops the job before any call to the download host.
        Assert.DoesNotContain(shop.Site.Requests, r => r.Contains("/v1/database"));
    }

    [Fact]
    public async Task Pairing_RefusedBySite_LeavesTheLinkAsItWas_RejectedRequestUnlinks()
    {
        // Starts from an approved link, whose status and LinkId are kept for comparison.
        await shop.EnsureLinkedAsync();
        var before = await shop.Status();
        using var pages = shop.SitePages();
        (await pages.PostAsync("site-admin/pairing/close", null)).EnsureSuccessStatusCode();
        try
        {
            using var refused = await shop.Admin.SendAsync(HttpMethod.Post, "api/v1/site-sync/pair", new SiteSyncPairRequest("Server negozio"));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            var after = await shop.Status();
            // The refused request leaves the existing link approved with the same LinkId.
            Assert.Equal(("approved", before.LinkId), (after.Status, after.LinkId));
        }
        finally { (await pages.PostAsync("site-admin/pairing/open", null)).EnsureSuccessStatusCode(); }

        // With pairing reopened, a new request turns the link pending, and the site's
        // administrator then rejects it.
        var pending = await shop.Admin.PostAsync<SiteSyncStatusDto>("api/v1/site-sync/pair", new SiteSyncPairRequest("Server negozio"));
        (await pages.PostAsync($"site-admin/pairings/{pending.LinkId}/reject", null)).EnsureSuccessStatusCode();
        var rejected = await shop.Admin.PostAsync<SiteSyncStatusDto>("api/v1/site-sync/check");
        // After a rejection the check clears the link to none with no LinkId, and a send is then
        // refused with 400.
        Assert.Equal(("none", null), (rejected.Status, rejected.LinkId));
        Assert.Equal(HttpStatusCode.BadRequest, await shop.Admin.StatusAsync(HttpMethod.Post, "api/v1/site-sync/send", new { }));
    }
}
