/*
 * Tests the connector endpoints from both sides: the operator calls go through the admin Api of a
 * shared ServerHost fixture, and the agent PCs are plain HttpClients that carry the connector key
 * and version headers. Each test walks one job's lifecycle. The admin queues a lookup, activation,
 * recharge session or quote job; the agent polls a next endpoint and posts progress and results;
 * the admin reads the state back. The /api/connector routes take the gateway key that the server
 * writes to its data directory, and the /api/native-connector routes take a key returned by
 * enrolling an agent. Because the fixture is shared, each test uses its own agent ids and picks
 * out its records by id.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BelviNex.Core.Contracts;

namespace BelviNex.Server.Tests;

/// <summary>
/// Carrier-portal gateway, native connectors, Kolme top-ups and spare-part quotes. The operator side
/// sends what PortalsViewModel, ConnectorsViewModel, RechargesViewModel and RepairsViewModel send;
/// the test itself plays the agent PCs with the calls and bodies the connector endpoints read.
/// </summary>
public sealed class ConnectorJobsTests(ServerHost server) : IClassFixture<ServerHost>
{
    /// <summary>
    /// Authenticated operator client owned by the shared fixture.
    /// </summary>
    private Api Admin => server.Admin;

    /// <summary>An agent PC calling /api/connector or /api/native-connector with its key.</summary>
    private HttpClient AgentClient(string? key, string version = "0.7.0")
    {
        // The client has no base address beyond the server's own and no operator login, so only
        // the connector headers authenticate it.
        var http = new HttpClient { BaseAddress = server.BaseAddress };
        // With a null key the header is left out, which the missing-key test relies on. The
        // version header is always sent.
        if (key != null) http.DefaultRequestHeaders.Add("X-Elravia-Connector-Key", key);
        http.DefaultRequestHeaders.Add("X-Elravia-Connector-Version", version);
        return http;
    }

    /// <summary>
    /// Uses the key the server wrote to connector-key.txt in its data directory. Trim drops the
    /// trailing newline or spaces that would otherwise make the header value wrong.
    /// </summary>
    private HttpClient Gateway(string version = "0.7.0") =>
        AgentClient(File.ReadAllText(Path.Combine(server.DataDirectory, "connector-key.txt")).Trim(), version);

    /// <summary>
    /// Sends a JSON body serialised with the server's own options and fails the test by throwing,
    /// with the status code and body text, when the answer is not as expected.
    /// </summary>
    private static async Task<JsonElement> Call(HttpClient http, HttpMethod method, string path, object? body = null, HttpStatusCode? expect = null)
    {
        using var r = await http.SendAsync(new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body, options: ServerHost.Json) });
        var text = await r.Content.ReadAsStringAsync();
        // When an expected code is given it must match exactly, so even a different 2xx throws.
        // Without one, any success status passes.
        if (expect is { } code ? r.StatusCode != code : !r.IsSuccessStatusCode)
            throw new HttpRequestException($"{method} {path} -> {(int)r.StatusCode}: {text}");
        // An empty body yields a default JsonElement, whose ValueKind is Undefined. Clone makes
        // the returned element independent of the parsed document.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    private static Task<JsonElement> Get(HttpClient http, string path) => Call(http, HttpMethod.Get, path);
    private static Task<JsonElement> Post(HttpClient http, string path, object body) => Call(http, HttpMethod.Post, path, body);

    /// <summary>
    /// Heartbeat body in the shape the carrier heartbeat endpoint reads. It reports one portal as
    /// logged in for the fixed store "colli-aminei".
    /// </summary>
    private static object Heartbeat(string agentId, string browser, string version) => new
    {
        agentId, deviceName = "PC " + agentId, store = "colli-aminei", version, browser,
        portals = new[] { new { portal = "vodafone-next", origin = "https://negozionext.vodafone.it", path = "/retail", title = "NEXT", accessState = "logged_in" } }
    };

    [Fact]
    public async Task LegacyGateway_LookupOtpResultImported_SimActivationCompleted_LiveOffers()
    {
        // The admin endpoint must return the same key that the server wrote to the file.
        var key = await Admin.GetAsync<JsonElement>("api/v1/carriers/connector-key");
        Assert.Equal(File.ReadAllText(Path.Combine(server.DataDirectory, "connector-key.txt")).Trim(), key.GetProperty("key").GetString());
        var customer = (await Admin.PostAsync("api/v1/customers", new { kind = "privato", name = "Mario Rossi", taxCode = "RSSMRA80A01H501U", phone = "3331234567" })).GetProperty("id").GetInt64();
        using var gw = Gateway();
        await Get(gw, "api/connector/ping");
        // The test expects the status to show 0.7.0 right after the ping, so a ping alone records
        // the version header.
        Assert.Equal("0.7.0", (await Admin.GetAsync<JsonElement>("api/v1/carriers/connector-status")).GetProperty("version").GetString());
        await Post(gw, "api/connector/carrier/heartbeat", Heartbeat("gateway-pc-0001", "ELRAVIA Next Gateway", "0.7.0"));
        var snapshot = await Admin.GetAsync<ConnectorSnapshotDto>("api/v1/carriers/portals");
        // The heartbeat registers the agent and marks it online in the operator's portal snapshot.
        Assert.Contains(snapshot.Agents, a => a.AgentId == "gateway-pc-0001" && a.Online);

        var lookup = await Admin.PostAsync<PortalLookupDto>("api/v1/carriers/portal-customer-lookups",
            new PortalLookupRequest(null, "vodafone-next", "RSSMRA80A01H501U", "offers"));
        // The legacy lookup poll wraps the job under "lookup" and exposes the tax code as "query".
        // The native poll uses "job" instead.
        var job = (await Get(gw, "api/connector/carrier/customer-lookups/next?agentId=gateway-pc-0001&store=colli-aminei&portal=vodafone-next")).GetProperty("lookup");
        Assert.Equal((lookup.Id, "RSSMRA80A01H501U"), (job.GetProperty("id").GetInt64(), job.GetProperty("query").GetString()));
        await Post(gw, $"api/connector/carrier/customer-lookups/{lookup.Id}/progress", new { agentId = "gateway-pc-0001", percent = 30.4, stage = "Accesso", message = "Login NEXT", etaSeconds = 20 });
        // Progress comes back as a whole number: 30.4 is read back as 30.
        Assert.Equal(30, (await Admin.GetAsync<PortalLookupDto>($"api/v1/carriers/portal-customer-lookups/{lookup.Id}")).Progress!.Percent);

        // OTP: the agent asks, the administrator types it, the agent collects it once.
        await Post(gw, $"api/connector/carrier/customer-lookups/{lookup.Id}/otp/request", new { agentId = "gateway-pc-0001" });
        Assert.True((await Admin.GetAsync<PortalLookupDto>($"api/v1/carriers/portal-customer-lookups/{lookup.Id}")).OtpRequired);
        // Before the administrator submits a code, the agent's poll answers with state "waiting"
        // and no otp.
        Assert.Equal("waiting", (await Get(gw, $"api/connector/carrier/customer-lookups/{lookup.Id}/otp/next?agentId=gateway-pc-0001")).GetProperty("state").GetString());
        await Admin.PostAsync($"api/v1/carriers/portal-customer-lookups/{lookup.Id}/otp", new OtpSubmitRequest("123 456"));
        // The administrator typed "123 456" and the agent receives "123456", so the space is
        // removed before the code is handed over.
        Assert.Equal("123456", (await Get(gw, $"api/connector/carrier/customer-lookups/{lookup.Id}/otp/next?agentId=gateway-pc-0001")).GetProperty("otp").GetString());

        // The result carries customer fields, services with counters, and two offers, one of them
        // a device offer. These feed the lookup result, the live offers and the import below.
        await Post(gw, $"api/connector/carrier/customer-lookups/{lookup.Id}/result", new
        {
            agentId = "gateway-pc-0001", status = "found",
            fields = new { fullName = "Mario Rossi", taxCode = "RSSMRA80A01H501U", phone = "3331234567", email = "mario.rossi@example.it", city = "Napoli", postalCode = "80128" },
            services = new[] { new { type = "mobile", number = "3331234567", currentOffer = "Red", simSerial = "8939100000000000017", counters = new[] { new { label = "Giga", value = "50" } } } },
            offers = new[]
            {
                new { apiId = "OFF-123", category = "Offerte mobile", title = "Vodafone Silver", details = "100 giga", priceText = "9,99 €/mese", productUrl = "https://negozionext.vodafone.it/offerte/silver" },
                new { apiId = "DEV-1", category = "Device", title = "Smartphone a rate", details = "30 rate", priceText = "20 €/mese", productUrl = "https://negozionext.vodafone.it/device/1" },
            },
            pagePath = "/retail/cliente", accessMode = "api"
        });
        var found = await Admin.GetAsync<PortalLookupDto>($"api/v1/carriers/portal-customer-lookups/{lookup.Id}");
        // The SIM serial, sent only inside services, is expected to surface in
        // Result.Fields.SimSerial.
        Assert.Equal(("found", "8939100000000000017"), (found.Status, found.Result!.Fields.SimSerial));
        var offers = await Admin.GetAsync<PortalLiveOffersDto>($"api/v1/carriers/live-offers?lookupId={lookup.Id}");
        // Both offers are listed, the device one included.
        Assert.Equal(2, offers.Offers.Count);
        var imported = await Admin.PostAsync<PortalCustomerImportDto>($"api/v1/carriers/portal-customer-lookups/{lookup.Id}/import", new { });
        // The import, posted with an empty body, is expected to link the lookup to the customer
        // created at the start of the test rather than create a new one. After that the lookup
        // status reads "imported".
        Assert.Equal(customer, imported.LinkedCustomerId);
        Assert.Equal("imported", (await Admin.GetAsync<PortalLookupDto>($"api/v1/carriers/portal-customer-lookups/{lookup.Id}")).Status);
        Assert.Contains(await Admin.GetAsync<List<PortalCustomerDto>>("api/v1/carriers/portal-customers?q=Rossi"), c => c.CustomerId == customer);

        // SIM activation on the mobile offer: queued, taken by the gateway, progressed, completed.
        var silver = offers.Offers.Single(o => o.ApiId == "OFF-123");
        // The activation names the offer by the server's own id (silver.Id), not by the portal's
        // apiId. A new ICCID is given for the SIM to activate.
        var activation = await Admin.PostAsync<ActivationJobDto>("api/v1/carriers/activations", new ActivationCreateRequest(null!, lookup.Id, silver.Id,
            "8939100000000000025", "3331234567", "mario.rossi@example.it", true, false, false, TelecomCaseId: null));
        Assert.Equal("queued", activation.Status);
        var taken = (await Get(gw, "api/connector/carrier/activations/next?agentId=gateway-pc-0001&store=colli-aminei")).GetProperty("job");
        // The gateway receives the portal's offer id "OFF-123" and the ICCID, which are what it
        // needs on the portal side.
        Assert.Equal(("OFF-123", "8939100000000000025"), (taken.GetProperty("offerApiId").GetString(), taken.GetProperty("iccid").GetString()));
        await Post(gw, $"api/connector/carrier/activations/{activation.Id}/progress", new
        {
            agentId = "gateway-pc-0001", status = "working", stage = "CART_CREATED", percent = 30, message = "Carrello creato",
            context = new { cartId = "C-1", checkoutUrl = "https://negozionext.vodafone.it/retail/vendita/checkout/C-1" }, completedSteps = new[] { "CREATE_CART" }
        });
        // This second progress call omits checkoutUrl from its context. The listed job still shows
        // the URL from the first call, so context values from earlier progress are kept.
        var done = await Post(gw, $"api/connector/carrier/activations/{activation.Id}/progress", new
        {
            agentId = "gateway-pc-0001", status = "completed", stage = "COMPLETED", percent = 100, message = "Attivata",
            context = new { cartId = "C-1", assignedMsisdn = "3479990000" }, completedSteps = new[] { "CREATE_CART", "FINALIZE" }, approvalSent = true, contractSent = true
        });
        // The progress endpoint answers with the updated job under "job".
        Assert.Equal("completed", done.GetProperty("job").GetProperty("status").GetString());
        var listed = Assert.Single(await Admin.GetAsync<List<ActivationJobDto>>("api/v1/carriers/activations"), a => a.Id == activation.Id);
        Assert.Equal(("COMPLETED", "3479990000"), (listed.Stage, listed.AssignedMsisdn));
        Assert.Equal("https://negozionext.vodafone.it/retail/vendita/checkout/C-1", listed.CheckoutUrl);
    }

    [Fact]
    public async Task NativeConnector_EnrolledAgentTakesLookupAndActivation_RevokedAgentRefused()
    {
        // Enrolment returns a credential whose Key authenticates this agent on the native routes
        // only.
        var credential = await Admin.PostAsync<ConnectorCredential>("api/v1/connectors/agents",
            new ConnectorEnrollRequest("next-gw-colli-01", "PC Vodafone", "colli-aminei", "next-gateway", true));
        using var agent = AgentClient(credential.Key, "1.2.0");
        // The native ping answers with a protocol version string that the agent can check.
        Assert.Equal("elravia-native-connectors-v1", (await Get(agent, "api/native-connector/ping")).GetProperty("protocolVersion").GetString());
        await Post(agent, "api/native-connector/carrier/heartbeat", new { agentId = "next-gw-colli-01", deviceName = "PC Vodafone", store = "colli-aminei", version = "1.2.0", browser = "ELRAVIA Next Gateway", portals = new[] { new { portal = "vodafone-next", accessState = "connected" } } });
        // The heartbeat's accessState "connected" is what the agent list reports back.
        Assert.Contains(await Admin.GetAsync<List<ConnectorAgentDto>>("api/v1/connectors/agents"), a => a.AgentId == "next-gw-colli-01" && a.Online && a.AccessState == "connected");

        var lookup = await Admin.PostAsync<ConnectorLookupDto>("api/v1/native-carriers/portal-customer-lookups",
            new ConnectorLookupRequest("colli-aminei", "vodafone-next", "BNCGNN82C03F839Z", "offers", Guid.NewGuid().ToString("N")));
        var job = (await Get(agent, "api/native-connector/carrier/customer-lookups/next?agentId=next-gw-colli-01&store=colli-aminei&portal=vodafone-next")).GetProperty("job");
        Assert.Equal(lookup.Id, job.GetProperty("id").GetInt64());
        await Post(agent, $"api/native-connector/carrier/customer-lookups/{lookup.Id}/progress", new { agentId = "next-gw-colli-01", percent = 40, stage = "Lettura", message = "Anagrafica" });
        // Native lookups expose Percent directly on the DTO, not inside a Progress object.
        Assert.Equal(40, (await Admin.GetAsync<ConnectorLookupDto>($"api/v1/native-carriers/portal-customer-lookups/{lookup.Id}")).Percent);
        await Post(agent, $"api/native-connector/carrier/customer-lookups/{lookup.Id}/result", new
        {
            agentId = "next-gw-colli-01", status = "found",
            fields = new { fullName = "Giovanni Bianchi", taxCode = "BNCGNN82C03F839Z", phone = "3401234567" },
            services = new[] { new { number = "3401234567", currentOffer = "Red", counters = new[] { new { label = "Giga", value = "50" } } } },
            offers = new[] { new { apiId = "OFF-9", category = "Offerte mobile", title = "Vodafone Silver", details = "100 giga", priceText = "9,99" } }
        });
        var page = await Admin.GetAsync<Page<ConnectorLookupDto>>("api/v1/native-carriers/portal-customer-lookups?store=colli-aminei");
        var found = Assert.Single(page.Items, l => l.Id == lookup.Id);
        Assert.Equal("found", found.Status);
        // Unlike the legacy typed fields, the native result is kept as raw JSON, so the offer is
        // read back by property name.
        Assert.Equal("OFF-9", found.Result!.Value.GetProperty("offers")[0].GetProperty("apiId").GetString());

        // Standard offers: the administrator enables the offer for standard sale in the store.
        await Admin.PostAsync("api/v1/connectors/standard-offers", new ConnectorOfferPolicyRequest(lookup.Id, "OFF-9", true));
        // The activation names the offer by its apiId "OFF-9", uses the "standard" mode enabled
        // just above, and is sent with Confirmed: true.
        var activation = await Admin.PostAsync<ConnectorActivationDto>("api/v1/native-carriers/activations", new ConnectorActivationRequest(
            "colli-aminei", lookup.Id, "OFF-9", "8939100000000000033", "3401234567", "g.bianchi@example.it", true, false, false, "standard", Guid.NewGuid().ToString("N"), Confirmed: true));
        var taken = (await Get(agent, "api/native-connector/carrier/activations/next?agentId=next-gw-colli-01&store=colli-aminei")).GetProperty("activation");
        // The native poll wraps the job under "activation", and a newly taken job starts at stage
        // PREPARING.
        Assert.Equal((activation.Id, "PREPARING"), (taken.GetProperty("id").GetInt64(), taken.GetProperty("stage").GetString()));
        await Post(agent, $"api/native-connector/carrier/activations/{activation.Id}/progress", new
        {
            agentId = "next-gw-colli-01", status = "working", stage = "CART_CREATED", percent = 30, message = "Carrello", context = new { cartId = "C1" },
            completedSteps = new[] { "CREATE_CART" }, inflightStep = "SIM_ASSIGN"
        });
        // A "manual" status at 90% leaves the job waiting for the administrator instead of
        // completing it.
        await Post(agent, $"api/native-connector/carrier/activations/{activation.Id}/progress", new
        {
            agentId = "next-gw-colli-01", status = "manual", stage = "WAITING_MANUAL_FINALIZATION", percent = 90, message = "Da finalizzare",
            context = new { cartId = "C1", signatureStatus = "Firmato" }, completedSteps = new[] { "CREATE_CART", "SIM_ASSIGN", "CUSTOMER_APPROVED", "CONTRACT_SIGNED" }
        });
        var manual = Assert.Single((await Admin.GetAsync<Page<ConnectorActivationDto>>("api/v1/native-carriers/activations?store=colli-aminei")).Items, a => a.Id == activation.Id);
        Assert.Equal(("manual", 90), (manual.Status, manual.Percent));
        // Both the request key and the last argument carry the Version read just above, which ties
        // the reconcile to the state the administrator saw. The outcome sets status completed and
        // the external order reference.
        var completed = await Admin.PostAsync<ConnectorActivationDto>($"api/v1/native-carriers/activations/{activation.Id}/reconcile",
            new ConnectorReconcileRequest($"reconcile:{manual.Id}:{manual.Version}", "completed", "Ordine verificato su Next", "ORD-778", manual.Version));
        Assert.Equal(("completed", "ORD-778"), (completed.Status, completed.ExternalRef));
        var history = await Admin.GetAsync<List<ConnectorEventDto>>($"api/v1/native-carriers/activations/{activation.Id}/history");
        // History holds one entry per status change. The PREPARING take and the repeated progress
        // posts add no separate statuses.
        Assert.Equal(["queued", "working", "manual", "completed"], history.Select(e => e.Status));

        await Admin.PostAsync("api/v1/connectors/agents/next-gw-colli-01/revoke", new { });
        // Revocation keeps the agent in the list but marks it inactive.
        Assert.False(Assert.Single(await Admin.GetAsync<List<ConnectorAgentDto>>("api/v1/connectors/agents"), a => a.AgentId == "next-gw-colli-01").Active);
        // After revocation the same key gets 403 on both the ping and job polling.
        await Call(agent, HttpMethod.Get, "api/native-connector/ping", expect: HttpStatusCode.Forbidden);
        await Call(agent, HttpMethod.Get, "api/native-connector/carrier/activations/next?agentId=next-gw-colli-01&store=colli-aminei", expect: HttpStatusCode.Forbidden);
    }

    /// <summary>The sale RechargesViewModel.RegisterIncome posts for a receipt.</summary>
    private static SaleCreateRequest Income(RechargeReceiptDto receipt, long? linked) => new("colli-aminei", null, "vendita_banco",
        [new SaleLineRequest(null, null, $"Ricarica {receipt.Description} · {receipt.Phone} · Kolme {receipt.ExternalId}", "ricarica", 1d, receipt.AmountCents, 0L, "NS74")],
        0L, [new PaymentRequest("contanti", receipt.AmountCents, null)], "Ricarica Kolme " + receipt.ExternalId, "kolme-income:" + receipt.Id, null,
        RechargeReceiptId: linked);

    /// <summary>
    /// Wrappers matching the "session", "receipt" and "order" properties that the recharge
    /// endpoints return.
    /// </summary>
    private sealed record SessionEnvelope(RechargeSessionDto Session);
    private sealed record SessionState(RechargeSessionDto Session, RechargeReceiptDto? Receipt);
    private sealed record ReceiptEnvelope(RechargeReceiptDto Receipt);
    private sealed record OrderEnvelope(KolmeOrderDto Order);

    [Fact]
    public async Task Kolme_SessionCompletedByAgentReceipt_NativeOrderReceipt_BothLinkedToSales()
    {
        // The gateway key with version 1.16.2 plays the browser extension that handles recharges.
        using var extension = Gateway("1.16.2");
        await Post(extension, "api/connector/carrier/heartbeat", Heartbeat("kolme-ext-0001", "Chrome 120", "1.16.2"));
        // The legacy heartbeat alone makes the agent appear in the recharge overview.
        Assert.Contains((await Admin.GetAsync<RechargeOverviewDto>("api/v1/recharges")).Agents, a => a.AgentId == "kolme-ext-0001");
        var session = (await Admin.PostAsync<SessionEnvelope>("api/v1/recharges/sessions", new RechargeSessionRequest(SiteCode: null!, AgentId: "kolme-ext-0001"))).Session;
        // The agent's poll returns the session just opened for it, with a string id.
        Assert.Equal(session.Id, (await Get(extension, "api/connector/recharges/next?agentId=kolme-ext-0001")).GetProperty("session").GetProperty("id").GetString());
        // The phone is sent with a space ("333 1234567") and the text shows it without one, yet
        // the receipt is accepted with 201. The amount is also sent as a double.
        var stored = await Call(extension, HttpMethod.Post, "api/connector/recharges/receipt", new
        {
            sessionId = session.Id, agentId = "kolme-ext-0001", externalId = "4811", sourceUrl = "https://spazio.kolme.it/recharges/4811/show_receipt", statusVerified = true,
            phone = "333 1234567", description = "Vodafone 10 euro", amountCents = 1000.0, receiptText = "KOLME RICARICA\nNumero 3331234567\nImporto 10,00 EUR"
        }, HttpStatusCode.Created);
        var state = await Admin.GetAsync<SessionState>($"api/v1/recharges/sessions/{session.Id}");
        // Storing the receipt moves the session to "received" and attaches the receipt returned in
        // receiptId.
        Assert.Equal(("received", stored.GetProperty("receiptId").GetInt64()), (state.Session.Status, state.Receipt!.Id));
        // The sale posted with RechargeReceiptId set is enough to record its id on the receipt,
        // with no separate link call.
        var sale = await Admin.PostAsync<JsonElement>("api/v1/sales", Income(state.Receipt, state.Receipt.Id));
        Assert.Equal(sale.GetProperty("id").GetInt64(), (await Admin.GetAsync<ReceiptEnvelope>($"api/v1/recharges/receipts/{state.Receipt.Id}")).Receipt.SaleId);

        // Native order: prepared, dispatched, its receipt matched, then linked to a sale.
        var order = (await Admin.PostAsync<OrderEnvelope>("api/v1/recharges/native/orders", new KolmeOrderRequest(null!, "3471112222", "3", "15", "WindTre 15 euro", 1500, "5000"))).Order;
        // Dispatching leaves the order "uncertain" until a receipt for it is recorded.
        Assert.Equal("uncertain", (await Admin.PostAsync<OrderEnvelope>($"api/v1/recharges/native/orders/{order.Id}/dispatch", new { })).Order.Status);
        // The administrator records the receipt by hand. Its external id matches its URL, and its
        // text shows the number with spaces.
        var receipt = await Admin.PostAsync($"api/v1/recharges/native/orders/{order.Id}/receipt",
            new RechargeReceiptInput("5001", "https://spazio.kolme.it/recharges/5001/show_receipt", true, "3471112222", "WindTre 15 euro", 1500, "KOLME RICARICA\nNumero 347 1112222\nImporto 15,00 EUR"));
        var receiptId = receipt.GetProperty("receiptId").GetInt64();
        var nativeReceipt = (await Admin.GetAsync<ReceiptEnvelope>($"api/v1/recharges/receipts/{receiptId}")).Receipt;
        // This sale is posted without a receipt id and linked afterwards through link-sale.
        var plainSale = await Admin.PostAsync<JsonElement>("api/v1/sales", Income(nativeReceipt, null));
        await Admin.PostAsync($"api/v1/recharges/receipts/{receiptId}/link-sale", new { saleId = plainSale.GetProperty("id").GetInt64() });
        Assert.Equal(plainSale.GetProperty("id").GetInt64(), (await Admin.GetAsync<ReceiptEnvelope>($"api/v1/recharges/receipts/{receiptId}")).Receipt.SaleId);
        // A receipt already linked to a sale refuses a second sale with 409 Conflict.
        Assert.Equal(HttpStatusCode.Conflict, await Admin.StatusAsync(HttpMethod.Post, $"api/v1/recharges/receipts/{receiptId}/link-sale", new { saleId = sale.GetProperty("id").GetInt64() }));
    }

    [Fact]
    public async Task SparePartQuotes_AgentTakesJob_OffersShown_ManualQuote()
    {
        // The repair creates its customer inline and names the device brand and model. The test
        // expects these to feed the quote query.
        var repair = await Admin.PostAsync("api/v1/repairs", new RepairCreateRequest("colli-aminei", null,
            new CustomerUpsertRequest("privato", "Elena Greco", null, null, null, null, null, null, null, "3209876543", null, null, null, null, null, null, "IT", null),
            "smartphone", "Apple", "iPhone 12", null, null, null, "Display rotto", null, null, null, null, 12000, 0, null, null, null, Guid.NewGuid().ToString("N")));
        // Adding a part returns the repair's parts array, and the new part is the only one, at
        // index 0.
        var parts = (await Admin.PostAsync($"api/v1/repairs/{repair.GetProperty("id").GetInt64()}/parts", new RepairPartRequest(null, "Display iPhone 12 OLED", 1, 8000, false))).GetProperty("parts");
        var partId = parts[0].GetProperty("id").GetInt64();
        var job = await Admin.PostAsync<SupplierQuoteJobDto>("api/v1/carriers/supplier-quotes", new SupplierQuoteRequest(partId, ""));
        // With an empty query the server builds one from brand, model and part description:
        // "Apple" + "iPhone 12" + "Display iPhone 12 OLED".
        Assert.Equal(("queued", "Apple iPhone 12 Display iPhone 12 OLED"), (job.Status, job.Query));

        using var ext = Gateway("1.16.2");
        // The extension's order list includes the part as a request with the part's id.
        Assert.Contains((await Get(ext, "api/connector/orders")).GetProperty("requests").EnumerateArray(), r => r.GetProperty("id").GetInt64() == partId);
        // This agent id never sent a heartbeat, yet the key alone lets it take the job. The job's
        // spareOrderId is the part id.
        var taken = (await Get(ext, "api/connector/jobs/next?agentId=quotes-ext-0001")).GetProperty("job");
        Assert.Equal((job.Id, partId), (taken.GetProperty("id").GetInt64(), taken.GetProperty("spareOrderId").GetInt64()));
        // Each supplier posts its own result to the same job. Prices arrive as doubles, so 4599.6
        // is stored as 4600.
        await Post(ext, $"api/connector/jobs/{job.Id}/result", new { supplier = "smartness", offers = new[] { new { description = "Display OLED iPhone 12", productCode = "SM-IP12", quality = "OLED", availability = "disponibile", unitPriceCents = 4599.6, shippingCents = 700.0, productUrl = "https://www.smartness.online/p/ip12" } } });
        await Post(ext, $"api/connector/jobs/{job.Id}/result", new { supplier = "amazon", offers = new[] { new { description = "Schermo iPhone 12", unitPriceCents = 3999.0, shippingCents = 0.0, productUrl = "https://www.amazon.it/dp/B0X" } } });
        // Two suppliers report an error with no offers. These add no quotes.
        foreach (var supplier in new[] { "componenti-digitali", "infoelettronica" })
            await Post(ext, $"api/connector/jobs/{job.Id}/result", new { supplier, offers = Array.Empty<object>(), error = "nessun risultato" });
        await Admin.PostAsync("api/v1/carriers/supplier-quotes/manual", new SupplierQuoteManualRequest(partId, "ebay", "Display usato", null!, "usato", "subito", 2500, 500, "https://www.ebay.it/itm/1"));

        var shown = await Admin.GetAsync<JsonElement>($"api/v1/carriers/supplier-quotes/{partId}");
        // With every supplier's result in, the test expects the job to read "completed".
        Assert.Equal("completed", shown.GetProperty("jobs")[0].GetProperty("status").GetString());
        var quotes = shown.GetProperty("quotes").EnumerateArray().Select(q => (q.GetProperty("supplier").GetString(), q.GetProperty("unitPriceCents").GetInt64(), q.GetProperty("source").GetString())).ToList();
        // Quotes are listed by ascending unit price: the manual 2500, then 3999, then 4600 rounded
        // from 4599.6. Source tells manual entries from connector ones.
        Assert.Equal([("ebay", 2500L, "manual"), ("amazon", 3999L, "connector-auto"), ("smartness", 4600L, "connector-auto")], quotes);
    }

    [Fact]
    public async Task ConnectorKeys_WrongOrMissingKeyRefused()
    {
        using var none = AgentClient(null);
        using var wrong = AgentClient(new string('0', 48));
        using var wrongNative = AgentClient(new string('a', 64));
        // The legacy routes answer 401 both with no key header and with an unknown key.
        await Call(none, HttpMethod.Get, "api/connector/ping", expect: HttpStatusCode.Unauthorized);
        await Call(wrong, HttpMethod.Post, "api/connector/carrier/heartbeat", Heartbeat("intruder-pc-01", "Chrome", "1.16.0"), HttpStatusCode.Unauthorized);
        await Call(wrong, HttpMethod.Get, "api/connector/jobs/next?agentId=intruder-pc-01", expect: HttpStatusCode.Unauthorized);
        // A heartbeat refused for a wrong key must not register the agent.
        Assert.DoesNotContain((await Admin.GetAsync<ConnectorSnapshotDto>("api/v1/carriers/portals")).Agents, a => a.AgentId == "intruder-pc-01");
        // The gateway key is not an enrolled native agent key, and a made-up one is not either.
        using var gw = Gateway();
        // The native routes answer 403 rather than 401, both to the gateway key and to an unknown
        // key.
        await Call(gw, HttpMethod.Get, "api/native-connector/ping", expect: HttpStatusCode.Forbidden);
        await Call(wrongNative, HttpMethod.Get, "api/native-connector/carrier/customer-lookups/next?agentId=x&store=colli-aminei&portal=vodafone-next", expect: HttpStatusCode.Forbidden);
    }

    [Fact]
    public async Task KolmeReceipt_FailingValidationRefused_SessionStaysOpen()
    {
        using var extension = Gateway("1.16.2");
        await Post(extension, "api/connector/carrier/heartbeat", Heartbeat("kolme-ext-0002", "Chrome 120", "1.16.2"));
        var session = (await Admin.PostAsync<SessionEnvelope>("api/v1/recharges/sessions", new RechargeSessionRequest(null!, "kolme-ext-0002"))).Session;
        await Get(extension, "api/connector/recharges/next?agentId=kolme-ext-0002");
        // Builds a receipt for the open session in which only the id inside the URL and the
        // receipt text vary. The externalId stays "4901".
        object Scraped(string urlId, string text) => new
        {
            sessionId = session.Id, agentId = "kolme-ext-0002", externalId = "4901", sourceUrl = $"https://spazio.kolme.it/recharges/{urlId}/show_receipt",
            statusVerified = true, phone = "3331234567", description = "Iliad 10 euro", amountCents = 1000.0, receiptText = text
        };
        // The number on the receipt text is not the one recharged; then the receipt URL names another recharge.
        await Call(extension, HttpMethod.Post, "api/connector/recharges/receipt", Scraped("4901", "KOLME RICARICA\nNumero 3339999999\nImporto 10,00 EUR"), HttpStatusCode.BadRequest);
        // Here the text is right but the URL names recharge 4902 while externalId is 4901, so the
        // receipt gets 400.
        await Call(extension, HttpMethod.Post, "api/connector/recharges/receipt", Scraped("4902", "KOLME RICARICA\nNumero 3331234567\nImporto 10,00 EUR"), HttpStatusCode.BadRequest);
        var state = await Admin.GetAsync<SessionState>($"api/v1/recharges/sessions/{session.Id}");
        // Neither refused receipt changes the session: it stays "open" with no receipt.
        Assert.Equal(("open", null), (state.Session.Status, state.Receipt));

        // A native order only takes the receipt of the recharge it asked for.
        var order = (await Admin.PostAsync<OrderEnvelope>("api/v1/recharges/native/orders", new KolmeOrderRequest(null!, "3489990000", "3", "10", "Iliad 10 euro", 1000, "7000"))).Order;
        await Admin.PostAsync($"api/v1/recharges/native/orders/{order.Id}/dispatch", new { });
        // A receipt with external id 6999 is refused for this order with 409, even though its
        // phone, amount and text match.
        Assert.Equal(HttpStatusCode.Conflict, await Admin.StatusAsync(HttpMethod.Post, $"api/v1/recharges/native/orders/{order.Id}/receipt",
            new RechargeReceiptInput("6999", "https://spazio.kolme.it/recharges/6999/show_receipt", true, "3489990000", "Iliad 10 euro", 1000, "KOLME RICARICA\nNumero 3489990000\nImporto 10,00 EUR")));
        // A receipt with statusVerified false is refused with 400 before it is linked to the
        // order.
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Post, $"api/v1/recharges/native/orders/{order.Id}/receipt",
            new RechargeReceiptInput("7001", "https://spazio.kolme.it/recharges/7001/show_receipt", false, "3489990000", "Iliad 10 euro", 1000, "KOLME RICARICA\nNumero 3489990000\nImporto 10,00 EUR")));
    }
}
