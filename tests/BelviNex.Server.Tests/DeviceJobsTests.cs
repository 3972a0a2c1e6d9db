using System.Net;
using System.Text.Json;
using BelviNex.Core.Contracts;
using BelviNex.Devices.Fiscal;
using DeviceStandIns;

namespace BelviNex.Server.Tests;

/// <summary>
/// Fiscal printer, ELA bridge and card terminal jobs through the real server, against the stand-ins
/// of stubs/DeviceStandIns on loopback. Bodies are those of SalesViewModel, FiscalCloseViewModel,
/// DevicesSettingsViewModel and RechargesViewModel.
/// </summary>
public sealed class DeviceJobsTests(DeviceJobsTests.Devices devices) : IClassFixture<DeviceJobsTests.Devices>
{
    /// <summary>
    /// Every settings call, sale, stock adjustment and probe in this class targets this one site
    /// code, so the fixture's stock and the helpers must agree on it.
    /// </summary>
    private const string Site = "colli-aminei";

    /// <summary>One server and one set of stand-ins for the class, with a product in stock to sell.</summary>
    public sealed class Devices : IAsyncLifetime
    {
        public ServerHost Server { get; } = new();
        public FiscalPrinterStandIn Printer { get; } = new();
        /// <summary>
        /// The probe test expects exactly this terminal id and LRC mode back from the server, so
        /// these values are what the probe must discover.
        /// </summary>
        public PosTerminalStandIn Pos { get; } = new() { LrcMode = "noext", TerminalId = "87654321" };
        /// <summary>
        /// The bridge works in its own temporary folder, named with eight hex characters of a new
        /// GUID, so separate runs do not share files. DisposeAsync deletes it.
        /// </summary>
        public ElaBridgeStandIn Ela { get; } = new(Path.Combine(Path.GetTempPath(), "belvinex-ela-" + Guid.NewGuid().ToString("N")[..8]));
        /// <summary>The administrator's calls; replaced when a test restarts the server.</summary>
        public Api Admin { get; set; } = null!;
        /// <summary>
        /// Set once in InitializeAsync. Every sale line in the class references this product.
        /// </summary>
        public long ProductId { get; private set; }

        public async Task InitializeAsync()
        {
            Printer.Start();
            Pos.Start();
            Ela.Start();
            await Server.InitializeAsync();
            Admin = Server.Admin;
            // Takes the next free product code from the server so the created product does not
            // clash with an existing one.
            var code = (await Admin.GetAsync<JsonElement>("api/v1/products/next-code")).GetProperty("code").GetString();
            // The price 1250 matches the unit price SellAsync posts, so two units give the
            // 2500-cent totals the tests expect.
            var product = await Admin.PostAsync<ProductDto>("api/v1/products", new ProductUpsertRequest(code!, null!, "Cover test", "vendita",
                null, null, null, null, null, null!, "22", 500, 1250, null, null, false, true, null, null, false, true, [], null));
            ProductId = product.Id;
            // Loads 50 units at the site. The sales in this class take nine units in total
            // (2+1+1+2+2+1), all from this one stock, so none runs short.
            await Admin.PostAsync("api/v1/stock/adjust", new StockAdjustRequest(ProductId, Site, 50, "carico", "carico iniziale", 500, null));
        }

        public async Task DisposeAsync()
        {
            await Server.DisposeAsync();
            Printer.Stop();
            Pos.Stop();
            Ela.Stop();
            try { Directory.Delete(Ela.BaseDir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Saves fiscal settings enabled, with both the loopback printer port and the bridge folder
    /// each time. Switching between "tcp" and "ela_file" therefore only changes the mode string.
    /// </summary>
    private Task<FiscalSettingsDto> ConfigureFiscalAsync(string mode) =>
        devices.Admin.PutAsync<FiscalSettingsDto>($"api/v1/fiscal/settings?siteCode={Site}",
            new FiscalSettingsRequest(true, mode, "127.0.0.1", devices.Printer.Port, devices.Ela.BaseDir, 1, 1, 4, 1, 4, 15000));

    /// <summary>A sale as SalesViewModel.Complete posts it; without a POS payment it asks for the fiscal print.</summary>
    private Task<SaleDto> SellAsync(int quantity, string method = "contanti", string? posRequestId = null) =>
        devices.Admin.PostAsync<SaleDto>("api/v1/sales", new SaleCreateRequest(Site, null, "vendita_banco",
            [new SaleLineRequest(devices.ProductId, null, "Cover test", "prodotto", quantity, 1250, 0, "22")], 0,
            [new PaymentRequest(method, 1250 * quantity, null)], null, Guid.NewGuid().ToString("N"), null, posRequestId is null, null, posRequestId));

    /// <summary>
    /// Asks the server to print the sale fiscally. Tests assert on the returned job's Status
    /// ("printed", "uncertain" or "error") and on its receipt fields.
    /// </summary>
    private Task<FiscalJobDto> EmitAsync(long saleId) =>
        devices.Admin.PostAsync<FiscalJobDto>($"api/v1/fiscal/sales/{saleId}/emit", new FiscalEmitRequest(null!));

    /// <summary>
    /// The server refuses enabled=true unless a probe has verified the terminal (see Job6), so
    /// callers enable only with values a probe returned.
    /// </summary>
    private Task<PosSettingsDto> SavePosAsync(bool enabled, string terminalId, string lrcMode) =>
        devices.Admin.PutAsync<PosSettingsDto>($"api/v1/pos/settings?siteCode={Site}",
            new PosSettingsRequest(enabled, "127.0.0.1", devices.Pos.Port, terminalId, "00000000", lrcMode));

    /// <summary>
    /// Looks up a payment by the request id the client chose. StatusOrNull relies on this call
    /// raising HttpRequestException when the lookup fails.
    /// </summary>
    private Task<PosPaymentDto> PaymentAsync(string id) => devices.Admin.GetAsync<PosPaymentDto>($"api/v1/pos/payments/{id}");

    /// <summary>Probes the terminal and enables it with what the probe found, as DevicesSettingsViewModel does.</summary>
    private async Task EnablePosAsync()
    {
        // Disables first, so the placeholder terminal id and "stx" mode can be saved without
        // verification before the probe runs.
        await SavePosAsync(false, "00000000", "stx");
        var probe = await devices.Admin.PostAsync<PosProbeResultDto>($"api/v1/pos/probe?siteCode={Site}", new { });
        // Enables with the probed values, which lets the server accept enabled=true.
        await SavePosAsync(true, probe.TerminalId, probe.LrcMode);
    }

    // ----- Jobs -----

    [Fact]
    public async Task Job1_ConfigureFiscalPrinter_AndReadItsStatus()
    {
        var saved = await ConfigureFiscalAsync("tcp");
        Assert.Equal(("tcp", devices.Printer.Port), (saved.Mode, saved.EcrPort));

        var status = await devices.Admin.GetAsync<FiscalPrinterStatusDto>($"api/v1/fiscal/status?siteCode={Site}");
        Assert.True(status.Reachable && status.ProtocolOk);
        Assert.Equal(41, status.FiscalState);
    }

    [Fact]
    public async Task Job2_SellAndEmit_RecordsTheReceiptNumberThePrinterReturned()
    {
        // Each test sets the mode itself, because test order is not fixed and Job5 and Job7 switch
        // the shared server to the bridge.
        await ConfigureFiscalAsync("tcp");
        var sale = await SellAsync(2);
        var job = await EmitAsync(sale.Id);

        var receipt = devices.Printer.Receipts[^1];
        Assert.Equal(("printed", receipt.Number), (job.Status, job.ReceiptNumber));
        // Two units at 1250 cents give 2500, and the cash payment reaches the printer as payment
        // code 1.
        Assert.Equal((2500L, 1, 2), (receipt.TotalCents, receipt.PaymentCode, receipt.Lines.Count));
        // The printer's receipt number is also stored as the sale's FiscalReference.
        Assert.Equal(receipt.Number, (await devices.Admin.GetAsync<SaleDto>($"api/v1/sales/{sale.Id}")).FiscalReference);
        // Exactly one job is recorded for the sale, the one just returned.
        Assert.Equal(job.Id, Assert.Single(await devices.Admin.GetAsync<List<FiscalJobDto>>($"api/v1/fiscal/sales/{sale.Id}/jobs")).Id);
    }

    [Fact]
    public async Task Job2_UnconfirmedClose_LeavesSaleUnresolved_UntilReconciled()
    {
        await ConfigureFiscalAsync("tcp");
        var sale = await SellAsync(1);
        devices.Printer.FailOn = "$1030";
        try { Assert.Equal("uncertain", (await EmitAsync(sale.Id)).Status); }
        finally { devices.Printer.FailOn = null; }
        // Clears whatever the failed emission left open on the printer. The sale stays unresolved
        // anyway, because only reconciliation settles it.
        await devices.Admin.PostAsync<FiscalCommandResultDto>("api/v1/fiscal/cancel-open", new FiscalDailyCloseRequest(Site, null!));

        // The daily-close overview lists the sale among the unresolved ones.
        var day = await devices.Admin.GetAsync<FiscalDailyCloseOverviewDto>($"api/v1/fiscal/daily-close?siteCode={Site}");
        Assert.Contains(day.UnresolvedSales, u => u.Id == sale.Id);
        // The printer may have printed: no second emission until someone checks.
        Assert.Equal(HttpStatusCode.Conflict, await devices.Admin.StatusAsync(HttpMethod.Post, $"api/v1/fiscal/sales/{sale.Id}/emit", new FiscalEmitRequest(null!)));

        // Body as FiscalCloseViewModel.Reconcile sends it.
        var settled = await devices.Admin.PostAsync<FiscalJobDto>($"api/v1/fiscal/sales/{sale.Id}/reconcile",
            new { receiptNumber = "0001-00000099", note = "verificato sul giornale di fondo" });
        // A manual reconciliation produces a job in "manual" mode that counts as printed.
        Assert.Equal(("manual", "printed"), (settled.Mode, settled.Status));
        // The sale moves to "stampato" and carries the receipt number typed in the reconciliation.
        Assert.Equal(("stampato", "0001-00000099"), await FiscalStateOf(sale.Id));
    }

    [Fact]
    public async Task Job3_CancelOpenDocument()
    {
        await ConfigureFiscalAsync("tcp");
        // Another station left a fiscal document open.
        using (var session = await OlivettiTcpSession.OpenAsync("127.0.0.1", devices.Printer.Port))
            Assert.True((await session.SendAsync(OlivettiProtocol.OpenFiscal)).Ok);

        // Cancel-open returns the printer's status before and after the cancellation.
        var result = await devices.Admin.PostAsync<FiscalCommandResultDto>("api/v1/fiscal/cancel-open", new FiscalDailyCloseRequest(Site, null!));
        // The test expects the open-document state 42 before and state 41 after.
        Assert.Equal(("$1033 \"42", "$1033 \"41"), (result.Before, result.After));
        Assert.Equal(41, devices.Printer.State);
    }

    [Fact]
    public async Task Job4_DailyCloseZ10_PrintThenReset_IsRecordedWithItsNumber()
    {
        await ConfigureFiscalAsync("tcp");
        // One printed sale gives the day something to close.
        await EmitAsync((await SellAsync(1)).Id);
        var overview = await devices.Admin.GetAsync<FiscalDailyCloseOverviewDto>($"api/v1/fiscal/daily-close?siteCode={Site}");
        // The overview must report that direct Z10 is supported before the two-step close is
        // tried.
        Assert.True(overview.DirectZ10Supported);
        // Keeps the Z counter from before the close, to check the print response and the increment
        // after the reset.
        var z = devices.Printer.ZNumber;

        // The print step alone does not confirm the close: the closure waits for the separate
        // reset call.
        var printed = await devices.Admin.PostAsync<FiscalDailyClosureDto>("api/v1/fiscal/daily-close/direct/print", new FiscalDailyCloseRequest(Site, overview.Day));
        Assert.Equal("awaiting_confirmation", printed.Status);
        // The Z number is formatted with four digits, so z = 7 must appear as "Z0007".
        Assert.StartsWith($"$1080 Z{z:D4}", printed.Z10PrintResponse);
        var reset = await devices.Admin.PostAsync<FiscalDailyClosureDto>($"api/v1/fiscal/daily-close/{printed.Id}/direct-reset", new { });

        // The reset confirms the closure and stores the printer's reply to the reset command.
        Assert.Equal(("confirmed", "$1081"), (reset.Status, reset.Z10ResetResponse));
        Assert.Equal(z + 1, devices.Printer.ZNumber);
        // The closure just confirmed becomes the overview's last closure.
        Assert.Equal(printed.Id, (await devices.Admin.GetAsync<FiscalDailyCloseOverviewDto>($"api/v1/fiscal/daily-close?siteCode={Site}")).Last!.Id);
    }

    [Fact]
    public async Task Job5_ElaBridge_EmitWritesTheFileAndReadsTheOutcome()
    {
        // Switches the site to the file bridge. The finally puts "tcp" back so the shared server
        // does not stay on the bridge.
        await ConfigureFiscalAsync("ela_file");
        try
        {
            // A card payment is used here, unlike the cash sales of the printer tests.
            var sale = await SellAsync(2, "carta");
            var job = await EmitAsync(sale.Id);

            var receipt = devices.Ela.Receipts[^1];
            // The job records the bridge mode, the receipt number the bridge returned and the name
            // of the file it was read from.
            Assert.Equal(("ela_file", "printed", receipt.Number, receipt.FileName), (job.Mode, job.Status, job.ReceiptNumber, job.FileName));
            // Two units at 1250 cents give the 2500-cent total the bridge read from the file.
            Assert.Equal(2500, receipt.TotalCents);
            // The bridge outcome marks the sale as printed with that receipt number.
            Assert.Equal(("stampato", receipt.Number), await FiscalStateOf(sale.Id));
        }
        finally { await ConfigureFiscalAsync("tcp"); }
    }

    [Fact]
    public async Task Job6_CardTerminal_ProbePayLinkDeclineUncertainResolve()
    {
        // Enabling before a probe has verified the terminal is refused.
        Assert.Equal(HttpStatusCode.BadRequest, await devices.Admin.StatusAsync(HttpMethod.Put, $"api/v1/pos/settings?siteCode={Site}",
            new PosSettingsRequest(true, "127.0.0.1", devices.Pos.Port, "00000000", "00000000", "stx")));
        // Saves the settings disabled with placeholder values, which is accepted without
        // verification.
        await SavePosAsync(false, "00000000", "stx");
        var probe = await devices.Admin.PostAsync<PosProbeResultDto>($"api/v1/pos/probe?siteCode={Site}", new { });
        Assert.Equal(("87654321", "noext"), (probe.TerminalId, probe.LrcMode));
        // Saving with the probed values is accepted and marked as verified.
        Assert.True((await SavePosAsync(true, probe.TerminalId, probe.LrcMode)).Verified);

        // Approved, then linked by the sale that carries it (SalesViewModel.Complete).
        var approved = await devices.Admin.PostAsync<PosPaymentDto>("api/v1/pos/pay", new PosPayRequest("pay-approved-1", Site, 2500, "Cover test"));
        Assert.Equal(("approved", devices.Pos.Payments[^1].Stan), (approved.Status, approved.Result!.Stan));
        // Passing the payment id links it to the sale. SellAsync also sends false for the
        // fiscal-print flag whenever a payment id is given.
        var sale = await SellAsync(2, "carta", approved.Id);
        // After the sale, the payment carries that sale's id.
        Assert.Equal(sale.Id, (await PaymentAsync(approved.Id)).SaleId);
        // A payment already linked to a sale cannot be linked again.
        Assert.Equal(HttpStatusCode.Conflict, await devices.Admin.StatusAsync(HttpMethod.Post, $"api/v1/pos/payments/{approved.Id}/link-sale", new { saleId = sale.Id }));

        devices.Pos.Behaviour = PosTerminalStandIn.Reply.Decline;
        var declined = await devices.Admin.PostAsync<PosPaymentDto>("api/v1/pos/pay", new PosPayRequest("pay-declined-1", Site, 900, "Cover test"));
        // A declined payment is final and closed.
        Assert.Equal(("declined", true), (declined.Status, declined.Closed));

        // No answer after the request went out: uncertain, and the terminal stays blocked until resolved.
        devices.Pos.Behaviour = PosTerminalStandIn.Reply.Silent;
        // With no reply after the request went out, the pay call fails with Conflict and the
        // payment is kept as uncertain.
        Assert.Equal(HttpStatusCode.Conflict, await devices.Admin.StatusAsync(HttpMethod.Post, "api/v1/pos/pay", new PosPayRequest("pay-silent-1", Site, 700, "Cover test")));
        Assert.Equal("uncertain", (await PaymentAsync("pay-silent-1")).Status);
        devices.Pos.Behaviour = PosTerminalStandIn.Reply.Approve;
        // Even with the terminal approving again, a new payment is refused while the uncertain one
        // is open.
        Assert.Equal(HttpStatusCode.Conflict, await devices.Admin.StatusAsync(HttpMethod.Post, "api/v1/pos/pay", new PosPayRequest("pay-after-1", Site, 700, "Cover test")));
        // Resolving the uncertain payment as declined releases the terminal.
        await devices.Admin.PostAsync("api/v1/pos/payments/pay-silent-1/resolve", new PosResolveRequest("declined", "Giornale del terminale: nessuna transazione", true, null));
        Assert.Equal("declined", (await PaymentAsync("pay-silent-1")).Status);
        // The refused attempt did not use up its request id: the same "pay-after-1" now goes
        // through and is approved.
        Assert.Equal("approved", (await devices.Admin.PostAsync<PosPaymentDto>("api/v1/pos/pay", new PosPayRequest("pay-after-1", Site, 700, "Cover test"))).Status);

        // The list as DevicesSettingsViewModel reads it.
        var list = (await devices.Admin.GetAsync<PosPaymentsPage>($"api/v1/pos/payments?siteCode={Site}")).Payments.ToDictionary(p => p.Id, p => p.Status);
        // The silent payment appears as declined because that is how it was resolved, not how it
        // ended on the terminal.
        Assert.Equal(("approved", "declined", "declined", "approved"), (list["pay-approved-1"], list["pay-declined-1"], list["pay-silent-1"], list["pay-after-1"]));
    }

    [Fact]
    public async Task Job6_LrcMismatch_IsRefusedAsNotSent_AndCanBeAbandoned()
    {
        await EnablePosAsync();
        devices.Pos.LrcMode = "std";
        try
        {
            Assert.Equal(HttpStatusCode.Conflict, await devices.Admin.StatusAsync(HttpMethod.Post, "api/v1/pos/pay", new PosPayRequest("pay-lrc-1", Site, 500, "Cover test")));
            // The payment is recorded as never sent, not as uncertain.
            Assert.Equal("not_sent", (await PaymentAsync("pay-lrc-1")).Status);
            Assert.DoesNotContain(devices.Pos.Payments, p => p.Cents == 500);
            // Abandoning closes the not-sent payment. Unlike an uncertain one, it needs no outcome
            // to be chosen.
            await devices.Admin.PostAsync($"api/v1/pos/abandon?siteCode={Site}", new PosAbandonRequest("pay-lrc-1"));
            Assert.Equal("abandoned", (await PaymentAsync("pay-lrc-1")).Status);
        }
        finally { devices.Pos.LrcMode = "noext"; }
    }

    [Fact]
    public async Task Job6_PaymentInterruptedByRestart_IsUncertainAtStart()
    {
        await EnablePosAsync();
        // A silent terminal keeps the pay request waiting, so the server can be stopped while the
        // payment is pending.
        devices.Pos.Behaviour = PosTerminalStandIn.Reply.Silent;
        try
        {
            // The call is started but not awaited, so the test can poll while it is in flight.
            var pay = devices.Admin.StatusAsync(HttpMethod.Post, "api/v1/pos/pay", new PosPayRequest("pay-restart-1", Site, 300, "Cover test"));
            // Polls up to 50 times 50 ms (about 2.5 s) until the payment shows "pending".
            // StatusOrNull gives null while the lookup fails, so the loop keeps going.
            for (var i = 0; i < 50 && await StatusOrNull("pay-restart-1") != "pending"; i++) await Task.Delay(50);
            // Stopping the server cuts the request that is still in flight.
            await devices.Server.StopAsync();
            // The client sees the interrupted pay call as an HttpRequestException.
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => pay);
            await devices.Server.StartAsync();
            // Logs in again after the restart and replaces the fixture's Admin, so the tests that
            // follow use this session.
            devices.Admin = await devices.Server.LoginAsync(devices.Admin.TerminalToken!, "gverdi", ServerHost.AdminPin);
            // On start, the server marks the payment it left pending as uncertain.
            Assert.Equal("uncertain", (await PaymentAsync("pay-restart-1")).Status);
            // Resolving it as aborted unblocks the terminal for later tests, since an uncertain
            // payment refuses new ones.
            await devices.Admin.PostAsync("api/v1/pos/payments/pay-restart-1/resolve", new PosResolveRequest("aborted", "Terminale spento durante il riavvio", false, null));
        }
        finally { devices.Pos.Behaviour = PosTerminalStandIn.Reply.Approve; }
    }

    [Fact]
    public async Task Job7_KolmeRechargeReceipt_PrintsOnceOnTheFiscalPrinter()
    {
        // Reads the connector key that the server keeps in its data folder, trimming the trailing
        // whitespace.
        var key = (await File.ReadAllTextAsync(Path.Combine(devices.Server.DataDirectory, "connector-key.txt"))).Trim();
        // This is a separate client with no operator session; it authenticates only with the
        // connector headers.
        var connector = new HttpClient { BaseAddress = devices.Server.BaseAddress };
        connector.DefaultRequestHeaders.Add("X-Elravia-Connector-Key", key);
        connector.DefaultRequestHeaders.Add("X-Elravia-Connector-Version", "1.15.0");
        // Sends a connector call and fails the test on a non-success status, using the body as the
        // message. Otherwise it returns the parsed JSON.
        async Task<JsonElement> Connector(HttpMethod method, string path, object? body = null)
        {
            using var r = await connector.SendAsync(new HttpRequestMessage(method, path)
                { Content = body is null ? null : System.Net.Http.Json.JsonContent.Create(body, options: ServerHost.Json) });
            Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
            return JsonSerializer.Deserialize<JsonElement>(await r.Content.ReadAsStringAsync());
        }

        // The shop PC's extension checks in, the operator opens a session for it, the extension picks
        // it up and posts the receipt it read from Kolme.
        const string agent = "pc-cassa-kolme-01";
        // The heartbeat registers the agent for the site, so an operator session can be opened for
        // it.
        await Connector(HttpMethod.Post, "api/connector/carrier/heartbeat", new { agentId = agent, deviceName = "PC cassa", store = Site, version = "1.15.0", browser = "chrome" });
        // The operator opens a recharge session addressed to that agent.
        var session = (await devices.Admin.PostAsync<JsonElement>("api/v1/recharges/sessions", new RechargeSessionRequest(null!, agent))).GetProperty("session").GetProperty("id").GetString();
        // The agent's poll for its next session returns the one just opened.
        Assert.Equal(session, (await Connector(HttpMethod.Get, $"api/connector/recharges/next?agentId={agent}")).GetProperty("session").GetProperty("id").GetString());
        var text = "KOLME - RICARICA\nVodafone 10,00 EUR\nNumero 333 1234567\nTransazione 4711\nEsito OK";
        // Posts the receipt text and its details for the session. The returned receipt id is what
        // the print calls use.
        var receiptId = (await Connector(HttpMethod.Post, "api/connector/recharges/receipt", new { sessionId = session, agentId = agent, externalId = "4711",
            sourceUrl = "https://spazio.kolme.it/recharges/4711/show_receipt", statusVerified = true, phone = "3331234567",
            description = "Ricarica Vodafone 10 euro", amountCents = 1000, receiptText = text })).GetProperty("receiptId").GetInt64();
        // The session now shows the receipt the connector posted.
        Assert.Equal(receiptId, (await devices.Admin.GetAsync<JsonElement>($"api/v1/recharges/sessions/{session}")).GetProperty("receipt").GetProperty("id").GetInt64());

        // With the site's printer on the ELA bridge the print is refused and the receipt stays printable.
        await ConfigureFiscalAsync("ela_file");
        // With the site on the bridge the print is refused, and the receipt stays printable for
        // the next attempt.
        Assert.Equal(HttpStatusCode.Conflict, await devices.Admin.StatusAsync(HttpMethod.Post, $"api/v1/recharges/receipts/{receiptId}/print", new { }));
        await ConfigureFiscalAsync("tcp");
        // With "tcp" set again the print goes through.
        var printed = (await devices.Admin.PostAsync<JsonElement>($"api/v1/recharges/receipts/{receiptId}/print", new { })).GetProperty("receipt");

        Assert.Equal("printed", printed.GetProperty("printStatus").GetString());
        Assert.Equal(OlivettiProtocol.ReceiptPrintLines(text), devices.Printer.NonFiscalDocuments[^1]);
        // A second print is refused once the receipt is marked printed.
        Assert.Equal(HttpStatusCode.Conflict, await devices.Admin.StatusAsync(HttpMethod.Post, $"api/v1/recharges/receipts/{receiptId}/print", new { }));
        // The refused attempts printed nothing, so only one non-fiscal document exists. No other
        // test in this class prints one.
        Assert.Single(devices.Printer.NonFiscalDocuments);
    }

    // ----- Rules the jobs rest on -----

    [Fact]
    public async Task PrinterErrorBeforeClose_CancelsTheDocument_AndLeavesTheSaleFreeToRetry()
    {
        await ConfigureFiscalAsync("tcp");
        var sale = await SellAsync(1);
        // Counts the receipts before the emission, to show that the failure adds none.
        var receipts = devices.Printer.Receipts.Count;
        devices.Printer.FailOn = "$1021";
        FiscalJobDto failed;
        try { failed = await EmitAsync(sale.Id); }
        finally { devices.Printer.FailOn = null; }

        // The job is a plain error, and CloseSent is false because the close was never sent.
        Assert.Equal(("error", false), (failed.Status, failed.CloseSent));
        // After the failure, the server sent this command to the printer.
        Assert.Contains("$1324", devices.Printer.Commands);
        // The printer is back in state 41 and no receipt was added.
        Assert.Equal((41, receipts), (devices.Printer.State, devices.Printer.Receipts.Count));
        // The sale is marked "errore", not unresolved, because the close was never sent.
        Assert.Equal("errore", (await FiscalStateOf(sale.Id)).Status);
        // Unlike the uncertain case, a sale with a plain error can be emitted again right away and
        // prints.
        Assert.Equal("printed", (await EmitAsync(sale.Id)).Status);
    }

    /// <summary>
    /// Reads back the sale's fiscal status and reference, as the tests compare them to the jobs.
    /// </summary>
    private async Task<(string Status, string? Reference)> FiscalStateOf(long saleId)
    {
        var sale = await devices.Admin.GetAsync<SaleDto>($"api/v1/sales/{saleId}");
        return (sale.FiscalStatus, sale.FiscalReference);
    }

    /// <summary>
    /// Gives null when the payment lookup fails, so the polling loop can keep trying instead of
    /// failing.
    /// </summary>
    private async Task<string?> StatusOrNull(string paymentId)
    {
        try { return (await PaymentAsync(paymentId)).Status; }
        catch (HttpRequestException) { return null; }
    }

    /// <summary>
    /// Mirrors only the Payments array of the list response, which is all the test reads.
    /// </summary>
    private sealed record PosPaymentsPage(List<PosPaymentDto> Payments);
}
