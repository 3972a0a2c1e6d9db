using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;

namespace BelviNex.Server.Tests;

/// <summary>
/// Shop-floor jobs through the running server, with the routes and bodies of the client's view models
/// (AdminViewModel, CustomersViewModel, ProductsViewModel, SalesViewModel, RepairsViewModel, ...), then the rules they
/// rest on. One server for the class; each test makes its own data (cash, dashboard and numbering use sites or
/// document types no other test touches).
/// </summary>
public sealed class ShopFloorJobsTests(ServerHost server) : IClassFixture<ServerHost>
{
    private const string Site = "colli-aminei";
    private Api Admin => server.Admin;

    /// <summary>Creates an operator as AdminViewModel.SaveOperator does and logs him in on a new approved terminal.</summary>
    private async Task<Api> OperatorAsync(string username, string role, string site = Site, string pin = "735190")
    {
        await Admin.PostAsync<OperatorDto>("api/v1/operators",
            new OperatorUpsertRequest(username, username.ToUpperInvariant(), role, site, pin, true, [], [], null));
        var token = await server.PairAsync(username + "-pc");
        var id = (await new Api(server.BaseAddress, token, null).GetAsync<JsonElement>("api/v1/pairing/status")).GetProperty("terminalId").GetInt64();
        await Admin.PostAsync<TerminalDto>($"api/v1/terminals/{id}/approve", new TerminalApproveRequest(site, null!));
        return await server.LoginAsync(token, username, pin);
    }

    /// <summary>A product as ProductsViewModel.New/Save sends it: next code, generated barcode unless given.</summary>
    private async Task<ProductDto> ProductAsync(string description, long priceCents, long? costCents = 1000, bool serial = false, string? barcode = null, long? categoryId = null)
    {
        var code = (await Admin.GetAsync<JsonElement>("api/v1/products/next-code")).GetProperty("code").GetString()!;
        return await Admin.PostAsync<ProductDto>("api/v1/products", new ProductUpsertRequest(code, barcode!, description, "vendita", categoryId, null,
            null, null, null, null!, "22", costCents, priceCents, null, null, serial, true, 1, null, false, true, [], null, barcode is null, "net"));
    }

    private Task<StockMovementDto> AdjustAsync(Api api, long productId, double delta, string type = "carico", string site = Site) =>
        api.PostAsync<StockMovementDto>("api/v1/stock/adjust", new StockAdjustRequest(productId, site, delta, type, "prova", null, null));

    private static double Quantity(ProductDto p, string site = Site) => p.Stock.Where(s => s.SiteCode == site).Sum(s => s.Quantity);

    /// <summary>A status change as RepairsViewModel.ChangeStatus sends it: the draft rebuilt from the repair.</summary>
    private static RepairUpdateRequest StatusUpdate(RepairDto r, string status) =>
        new(r.Version, status, r.DeviceType, r.Brand, r.Model, r.Imei ?? "", r.Serial ?? "", r.Color ?? "", r.Issue, r.CosmeticState ?? "",
            r.Accessories ?? "", r.Diagnosis ?? "", r.WorkPerformed ?? "", r.Notes ?? "", r.InternalNotes ?? "", r.EstimateCents,
            r.DepositCents == 0 ? null : r.DepositCents, r.TotalCents, r.TechnicianId, r.PromisedAt, null, null, null);

    /// <summary>The stored secret row of a repair, read straight from the database file as text.</summary>
    private async Task<string> StoredSecretsAsync(long repairId)
    {
        await using var db = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(server.DataDirectory, "elravia.db")};Mode=ReadOnly");
        await db.OpenAsync();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT cipher_text FROM repair_secrets WHERE repair_id = $id";
        cmd.Parameters.AddWithValue("$id", repairId);
        var cipher = (byte[])(await cmd.ExecuteScalarAsync())!;
        return System.Text.Encoding.UTF8.GetString(cipher);
    }

    private static SaleCreateRequest ServiceSale(string site, long cents) => new(site, null, "vendita_banco",
        [new(null, null, "Assistenza", "servizio", 1, cents, 0, "22")], 0, [new("contanti", cents, null)], null, Guid.NewGuid().ToString("N"), null);

    private static CustomerUpsertRequest Customer(string first, string last, string? phone = null, string? taxCode = null, long? version = null) =>
        new("privato", $"{first} {last}", first, last, null, taxCode, null, null, null, phone, null, null, "Via Roma 1", "80100", "Napoli", "NA", "IT", null, false, true, version);

    [Fact]
    public async Task Operators_CreateEditDeactivate_LoginWithRolePermissions_TerminalApproveRevoke()
    {
        var created = await Admin.PostAsync<OperatorDto>("api/v1/operators",
            new OperatorUpsertRequest("mneri", "Marco Neri", "tecnico", Site, "826413", true, [], [], null));
        Assert.True(created.MustChangePin);

        var token = await server.PairAsync("banco-tecnico");
        var terminals = await Admin.GetAsync<List<TerminalDto>>("api/v1/terminals");
        var pending = terminals.Single(t => t.MachineId == "banco-tecnico");
        Assert.Equal("pending", pending.Status);
        var approved = await Admin.PostAsync<TerminalDto>($"api/v1/terminals/{pending.Id}/approve", new TerminalApproveRequest(Site, null!));
        var renamed = await Admin.PutAsync<TerminalDto>($"api/v1/terminals/{pending.Id}", new TerminalUpdateRequest("Banco tecnico", Site, approved.Version));
        Assert.Equal(("approved", "Banco tecnico"), (renamed.Status, renamed.Name));

        var login = await new Api(server.BaseAddress, token, null).PostAsync<LoginResponse>("api/v1/auth/login", new LoginRequest("mneri", "826413", null));
        Assert.Equal("tecnico", login.Operator.Role);
        Assert.Contains("RepairsSecretsView", login.Permissions);
        Assert.DoesNotContain("OperatorsManage", login.Permissions);
        var tech = new Api(server.BaseAddress, token, login.SessionToken);
        Assert.Equal(HttpStatusCode.Forbidden, await tech.StatusAsync(HttpMethod.Post, "api/v1/operators",
            new OperatorUpsertRequest("x1", "X", "amministratore", Site, "826413", true, [], [], null)));

        // Edit: display name and an extra right; the PIN stays (null), then deactivate.
        var edited = await Admin.PutAsync<OperatorDto>($"api/v1/operators/{created.Id}",
            new OperatorUpsertRequest("mneri", "Marco Neri (lab)", "tecnico", Site, null!, true, ["CostsView"], [], created.Version));
        Assert.Equal("Marco Neri (lab)", edited.DisplayName);
        Assert.Contains("CostsView", (await new Api(server.BaseAddress, token, null).PostAsync<LoginResponse>("api/v1/auth/login", new LoginRequest("mneri", "826413", null))).Permissions);
        await Admin.PutAsync<OperatorDto>($"api/v1/operators/{created.Id}",
            new OperatorUpsertRequest("mneri", "Marco Neri (lab)", "tecnico", Site, null!, false, [], [], edited.Version));
        Assert.Equal(HttpStatusCode.Unauthorized, await new Api(server.BaseAddress, token, null).StatusAsync(HttpMethod.Post, "api/v1/auth/login", new LoginRequest("mneri", "826413", null)));

        // Revoking the terminal closes it: login refused.
        var revoked = await Admin.PostAsync<TerminalDto>($"api/v1/terminals/{pending.Id}/revoke");
        Assert.Equal("revoked", revoked.Status);
        Assert.Equal(HttpStatusCode.Forbidden, await tech.StatusAsync(HttpMethod.Get, "api/v1/customers"));
    }

    [Fact]
    public async Task Customers_CreateEditSearchDuplicatesMerge()
    {
        var anna = await Admin.PostAsync<CustomerDto>("api/v1/customers", Customer("Anna", "Esposito", "3331234567", "SPSNNA80A41F839X"));
        var edited = await Admin.PutAsync<CustomerDto>($"api/v1/customers/{anna.Id}", Customer("Anna", "Esposito", "3331234567", "SPSNNA80A41F839X", anna.Version) with { City = "Pozzuoli" });
        Assert.Equal("Pozzuoli", edited.City);
        Assert.True(edited.Version > anna.Version);
        // A stale version is refused.
        using (var stale = await Admin.SendAsync(HttpMethod.Put, $"api/v1/customers/{anna.Id}", Customer("Anna", "Esposito", version: anna.Version)))
            Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);

        var page = await Admin.GetAsync<Page<CustomerDto>>("api/v1/customers?pageSize=200&includeInactive=false&q=espos&page=1");
        Assert.Contains(page.Items, c => c.Id == anna.Id);

        var twin = Customer("Anna", "Esposito", "3331234567");
        var duplicates = await Admin.PostAsync<List<CustomerDuplicateDto>>("api/v1/customers/duplicates", twin);
        Assert.Contains(duplicates, d => d.Id == anna.Id);
        Assert.Empty(await Admin.PostAsync<List<CustomerDuplicateDto>>($"api/v1/customers/duplicates?excludeId={anna.Id}", Customer("Anna", "Esposito", "3331234567", version: edited.Version)));

        var copy = await Admin.PostAsync<CustomerDto>("api/v1/customers", twin);
        var merged = await Admin.PostAsync<CustomerDto>($"api/v1/customers/{anna.Id}/merge/{copy.Id}");
        Assert.Equal(anna.Id, merged.Id);
        Assert.False((await Admin.GetAsync<CustomerDto>($"api/v1/customers/{copy.Id}")).Active);
    }

    [Fact]
    public async Task Suppliers_CreateEditList()
    {
        var request = new SupplierUpsertRequest("Ricambi Sud srl", "01234567890", null, "0815551234", "ordini@ricambisud.example", null,
            "Via Marina 3", "80133", "Napoli", "NA", "IT", "30 gg DF", null, null, true, null);
        var created = await Admin.PostAsync<SupplierDto>("api/v1/suppliers", request);
        var edited = await Admin.PutAsync<SupplierDto>($"api/v1/suppliers/{created.Id}", request with { PaymentTerms = "60 gg DF", ExpectedVersion = created.Version });
        Assert.Equal("60 gg DF", edited.PaymentTerms);
        var list = await Admin.GetAsync<List<SupplierDto>>("api/v1/suppliers?includeInactive=false&q=ricambi");
        Assert.Equal(edited.Id, Assert.Single(list).Id);
    }

    [Fact]
    public async Task Catalogue_VatCategoriesPriceLists_ProductWithBarcode_Lookup_MarkupRuleSuggestion()
    {
        await Admin.PutAsync<VatCodeDto>("api/v1/vat-codes/N4", new VatCodeDto("N4", 4, "imponibile", "IVA 4%", null, true));
        var vat = await Admin.GetAsync<List<VatCodeDto>>("api/v1/vat-codes?includeInactive=true");
        Assert.Contains(vat, v => v.Code == "N4" && v.Rate == 4);
        Assert.Contains(vat, v => v.Code == "22" && v.Rate == 22);

        var parent = await Admin.PostAsync<CategoryDto>("api/v1/categories", new CategoryUpsertRequest("Telefonia", null, "vendita"));
        var child = await Admin.PostAsync<CategoryDto>("api/v1/categories", new CategoryUpsertRequest("Smartphone", parent.Id, "vendita"));
        var tree = await Admin.GetAsync<List<CategoryDto>>("api/v1/categories");
        Assert.Contains(tree.Single(c => c.Id == parent.Id).Children, c => c.Id == child.Id);
        // One level only: a category under itself, or one with children under another, is refused.
        var root = await Admin.PostAsync<CategoryDto>("api/v1/categories", new CategoryUpsertRequest("Informatica", null, "vendita"));
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Put, $"api/v1/categories/{root.Id}", new CategoryUpsertRequest("Informatica", root.Id, "vendita")));
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Put, $"api/v1/categories/{parent.Id}", new CategoryUpsertRequest("Telefonia", root.Id, "vendita")));
        Assert.NotEmpty(await Admin.GetAsync<List<PriceListDto>>("api/v1/price-lists"));

        var product = await ProductAsync("Cover silicone", 1490, 400, categoryId: parent.Id);
        Assert.Equal(13, product.Barcode.Length);
        Assert.True(Ean13Valid(product.Barcode), product.Barcode);
        Assert.NotEqual(product.Code, (await Admin.GetAsync<JsonElement>("api/v1/products/next-code")).GetProperty("code").GetString());
        var byBarcode = await Admin.GetAsync<JsonElement>($"api/v1/products/lookup/{product.Barcode}");
        Assert.Equal(product.Id, byBarcode.GetProperty("product").GetProperty("id").GetInt64());

        var phone = await ProductAsync("Smartphone A15", 19900, 14000, serial: true);
        await Admin.PostAsync<SerialUnitDto>("api/v1/stock/serials", new SerialUnitCreateRequest(phone.Id, null!, "356938035643809", Site, null, 14000, null, true));
        var byImei = await Admin.GetAsync<JsonElement>("api/v1/products/lookup/356938035643809");
        Assert.Equal(phone.Id, byImei.GetProperty("product").GetProperty("id").GetInt64());
        Assert.Equal("356938035643809", byImei.GetProperty("serial").GetProperty("imei").GetString());

        // A 30% markup on a brand, rounded to 0.50: cost 10.00 net -> 13.00 net -> 15.86 gross -> 16.00.
        var rule = await Admin.PostAsync<MarkupRuleDto>("api/v1/pricing/rules", new MarkupRuleUpsertRequest("Accessori Acme", "marca", "Acme", "percentuale", 30, 50, "nearest", 5, true));
        Assert.Contains(await Admin.GetAsync<List<MarkupRuleDto>>("api/v1/pricing/rules?includeInactive=true"), r => r.Id == rule.Id);
        var suggestion = await Admin.PostAsync<PriceSuggestionDto>("api/v1/pricing/suggest", new PriceSuggestRequest(1000, "22", null, null, "Acme", null));
        Assert.Equal(rule.Id, suggestion.RuleId);
        Assert.Equal(1600, suggestion.GrossCents);
    }

    [Fact]
    public async Task Stock_LoadAdjustSerialsInventoryMovementsValue()
    {
        var product = await ProductAsync("Caricatore USB-C", 1990, 700);
        await AdjustAsync(Admin, product.Id, 10);
        await AdjustAsync(Admin, product.Id, -2, "scarico");
        Assert.Equal(8, Quantity(await Admin.GetAsync<ProductDto>($"api/v1/products/{product.Id}")));

        var phone = await ProductAsync("Smartphone B20", 29900, 20000, serial: true);
        await Admin.PostAsync<SerialUnitDto>("api/v1/stock/serials", new SerialUnitCreateRequest(phone.Id, null!, "490154203237518", Site, null, 20000, null, true));
        await Admin.PostAsync<SerialUnitDto>("api/v1/stock/serials", new SerialUnitCreateRequest(phone.Id, "SN-B20-2", null, Site, null, null, null, true));
        var serials = await Admin.GetAsync<List<SerialUnitDto>>($"api/v1/stock/serials?productId={phone.Id}&limit=200");
        Assert.Equal(2, serials.Count);
        Assert.Equal(2, Quantity(await Admin.GetAsync<ProductDto>($"api/v1/products/{phone.Id}")));

        // Inventory: 8 expected, 6 counted -> a -2 movement.
        await Admin.PostAsync<JsonElement>("api/v1/stock/inventory", new InventoryCountRequest(Site, [new InventoryCountItem(product.Id, 6)], "Inventario"));
        Assert.Equal(6, Quantity(await Admin.GetAsync<ProductDto>($"api/v1/products/{product.Id}")));
        var movements = await Admin.GetAsync<List<StockMovementDto>>($"api/v1/stock/movements?productId={product.Id}&limit=100");
        Assert.Equal([10, -2, -2], movements.OrderBy(m => m.Id).Select(m => m.QuantityDelta));

        await AdjustAsync(Admin, (await ProductAsync("Cavo lightning", 990, 200)).Id, 1);
        var value = await Admin.GetAsync<JsonElement>($"api/v1/stock/value?siteCode={Site}");
        Assert.True(value.GetProperty("lowStock").GetInt32() >= 1);
        var low = await Admin.GetAsync<Page<ProductDto>>($"api/v1/products?pageSize=300&siteCode={Site}&active=true&lowStock=true&page=1");
        Assert.Contains(low.Items, p => p.Description == "Cavo lightning");
        Assert.DoesNotContain(low.Items, p => p.Id == product.Id);
        Assert.True(value.GetProperty("units").GetDouble() >= 8);
        Assert.True(value.GetProperty("retailCents").GetInt64() >= 6 * 1990 + 2 * 29900);
    }

    [Fact]
    public async Task Transport_ToAnotherSite_ReceivedThere()
    {
        var sender = await OperatorAsync("magazzino1", "operatore");
        var receiver = await OperatorAsync("rionealto1", "operatore", "rione-alto");
        var phone = await ProductAsync("Smartphone D40", 34900, 25000, serial: true);
        await Admin.PostAsync<SerialUnitDto>("api/v1/stock/serials", new SerialUnitCreateRequest(phone.Id, null!, "358240051111110", Site, null, null, null, true));
        var earbuds = await ProductAsync("Auricolari BT", 3990, 1500);
        await AdjustAsync(Admin, earbuds.Id, 5);

        // TransportsViewModel: find the IMEI, start the transport; ProductsViewModel: send 2 pieces.
        var candidate = Assert.Single(await sender.GetAsync<List<JsonElement>>("api/v1/transports/lookup?kind=articolo&code=358240051111110"));
        var unit = candidate.GetProperty("serialUnitId").GetInt64();
        var sent = await sender.PostAsync<TransportDto>("api/v1/transports", new TransportCreateRequest("articolo", candidate.GetProperty("id").GetInt64(), Site, "rione-alto", 1, Guid.NewGuid().ToString("N"), unit, null));
        await sender.PostAsync<TransportDto>("api/v1/stock/transfer", new StockTransferRequest(earbuds.Id, Site, "rione-alto", 2, null, RequestId: Guid.NewGuid().ToString("N")));
        Assert.Equal(3, Quantity(await Admin.GetAsync<ProductDto>($"api/v1/products/{earbuds.Id}")));
        Assert.Equal(0, Quantity(await Admin.GetAsync<ProductDto>($"api/v1/products/{phone.Id}")));

        var incoming = (await receiver.GetAsync<List<TransportDto>>("api/v1/transports")).Where(t => t.Status == "in_transito" && t.ToSite == "rione-alto").ToList();
        Assert.Contains(incoming, t => t.Id == sent.Id);
        foreach (var t in incoming)
            Assert.NotNull((await receiver.PostAsync<TransportDto>($"api/v1/transports/{t.Id}/receive", new TransportReceiveRequest("receipt:" + t.Id, t.Version))).ReceivedAt);
        Assert.Equal(2, Quantity(await Admin.GetAsync<ProductDto>($"api/v1/products/{earbuds.Id}"), "rione-alto"));
        var moved = (await receiver.GetAsync<List<SerialUnitDto>>($"api/v1/stock/serials?productId={phone.Id}")).Single();
        Assert.Equal(("rione-alto", "disponibile"), (moved.SiteCode, moved.Status));
    }

    [Fact]
    public async Task Till_MultiLineSaleWithSerialDiscountMixedPayments_CancelReturnHistory()
    {
        var clerk = await OperatorAsync("cassa1", "operatore");
        var cover = await ProductAsync("Cover trasparente", 1990, 500);
        await AdjustAsync(Admin, cover.Id, 5);
        var phone = await ProductAsync("Smartphone C30", 24900, 18000, serial: true);
        await Admin.PostAsync<SerialUnitDto>("api/v1/stock/serials", new SerialUnitCreateRequest(phone.Id, null!, "352099001761481", Site, null, null, null, true));

        // The till screen loads the device state and searches the catalogue; the scanner: barcode -> product, IMEI -> product and unit.
        Assert.False((await clerk.GetAsync<JsonElement>("api/v1/fiscal/enabled")).GetProperty("enabled").GetBoolean());
        Assert.False((await clerk.GetAsync<JsonElement>("api/v1/pos/status")).GetProperty("enabled").GetBoolean());
        Assert.Contains((await clerk.GetAsync<Page<ProductDto>>($"api/v1/products?q=cover%20trasp&pageSize=30&siteCode={Site}")).Items, p => p.Id == cover.Id);
        var scannedCover = await clerk.GetAsync<LookupDto>($"api/v1/products/lookup/{cover.Barcode}");
        var scannedPhone = await clerk.GetAsync<LookupDto>("api/v1/products/lookup/352099001761481");
        Assert.Equal("disponibile", scannedPhone.Serial!.Status);
        var lines = new List<SaleLineRequest>
        {
            new(scannedCover.Product.Id, null, scannedCover.Product.Description, "prodotto", 2, scannedCover.Product.PriceCents, 190, scannedCover.Product.VatCode),
            new(scannedPhone.Product.Id, scannedPhone.Serial.Id, scannedPhone.Product.Description, "prodotto", 1, scannedPhone.Product.PriceCents, 0, scannedPhone.Product.VatCode),
            new(null, null, "Trasferimento dati", "servizio", 1, 1500, 0, "22"),
        };
        var payments = new List<PaymentRequest> { new("carta", 20000, null), new("contanti", 10000, null) };
        var expected = SaleCalculator.Compute(
            lines.Select(l => new SaleLineInput(l.ProductId, l.Description, l.Kind, l.Quantity, l.UnitPriceCents!.Value, l.DiscountCents, l.VatCode, 22, null, l.SerialUnitId)).ToList(),
            500, payments.Select(p => new PaymentInput(p.Method, p.AmountCents, p.Reference)).ToList());

        var sale = await clerk.PostAsync<SaleDto>("api/v1/sales", new SaleCreateRequest(Site, null, "vendita_banco", lines, 500, payments, null, Guid.NewGuid().ToString("N"), null));
        Assert.Equal(expected.TotalCents, sale.TotalCents);
        Assert.Equal(expected.ChangeDueCents, sale.ChangeDueCents);
        Assert.Equal(expected.VatBreakdown.Sum(v => v.VatCents), sale.VatBreakdown.Sum(v => v.VatCents));
        Assert.True(sale.Number > 0);
        Assert.Contains(sale.Number.ToString(), sale.DisplayNumber);
        Assert.Equal(3, (await Admin.GetAsync<ProductDto>($"api/v1/products/{cover.Id}")).Stock.Single(s => s.SiteCode == Site).Quantity);
        Assert.Equal("venduto", (await Admin.GetAsync<List<SerialUnitDto>>($"api/v1/stock/serials?productId={phone.Id}")).Single().Status);

        // History as the till reads it (no site in the query), then a partial return of one cover.
        var today = Iso.BusinessToday.ToString("yyyy-MM-dd");
        var history = await clerk.GetAsync<Page<SaleDto>>($"api/v1/sales?pageSize=200&from={today}&to={today}&page=1");
        Assert.Contains(history.Items, h => h.Id == sale.Id);
        var coverLine = sale.Lines.Single(l => l.ProductId == cover.Id);
        var returned = await clerk.PostAsync<SaleDto>($"api/v1/sales/{sale.Id}/return",
            new SaleReturnRequest([new SaleReturnLine(coverLine.Id, 1)], "contanti", true, "Difettosa", sale.Version));
        Assert.Equal("resa_parziale", returned.Status);
        Assert.Equal(1, returned.Lines.Single(l => l.Id == coverLine.Id).ReturnedQuantity);
        Assert.Equal(4, (await Admin.GetAsync<ProductDto>($"api/v1/products/{cover.Id}")).Stock.Single(s => s.SiteCode == Site).Quantity);

        // A second sale takes the next number; cancelling it puts the stock back.
        var second = await clerk.PostAsync<SaleDto>("api/v1/sales", new SaleCreateRequest(Site, null, "vendita_banco",
            [new(cover.Id, null, cover.Description, "prodotto", 1, cover.PriceCents, 0, "22")], 0, [new("contanti", 1990, null)], null, Guid.NewGuid().ToString("N"), null));
        Assert.Equal(sale.Number + 1, second.Number);
        var cancelled = await Admin.PostAsync<SaleDto>($"api/v1/sales/{second.Id}/cancel", new SaleCancelRequest("Errore di battitura", second.Version));
        Assert.Equal("annullata", cancelled.Status);
        Assert.Equal(4, (await Admin.GetAsync<ProductDto>($"api/v1/products/{cover.Id}")).Stock.Single(s => s.SiteCode == Site).Quantity);
    }

    [Fact]
    public async Task Till_RefusesSaleWithoutLinesOrShortPayment_WithTheCodesMessage()
    {
        using var empty = await Admin.SendAsync(HttpMethod.Post, "api/v1/sales", new SaleCreateRequest(Site, null, "vendita_banco", [], 0, [new("contanti", 100, null)], null, Guid.NewGuid().ToString("N"), null));
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Contains("La vendita non contiene righe.", await empty.Content.ReadAsStringAsync());

        using var shortPaid = await Admin.SendAsync(HttpMethod.Post, "api/v1/sales", new SaleCreateRequest(Site, null, "vendita_banco",
            [new(null, null, "Diagnosi", "servizio", 1, 3000, 0, "22")], 0, [new("contanti", 2000, null)], null, Guid.NewGuid().ToString("N"), null));
        Assert.Equal(HttpStatusCode.BadRequest, shortPaid.StatusCode);
        Assert.Equal("Pagamenti insufficienti: mancano " + Money.Format(1000) + ".", (await shortPaid.Content.ReadFromJsonAsync<ApiError>(ServerHost.Json))!.Error);
    }

    [Fact]
    public async Task Cash_DaySummaryByMethod_Close_ListClosures()
    {
        // The cash job runs at its own site so that other tests' sales don't move its figures.
        var clerk = await OperatorAsync("cassapf", "operatore", "piazza-fanzago");
        const string site = "piazza-fanzago";
        await clerk.PostAsync<SaleDto>("api/v1/sales", new SaleCreateRequest(site, null, "vendita_banco",
            [new(null, null, "Sostituzione vetro", "servizio", 1, 5000, 0, "22")], 0, [new("bancomat", 3000, null), new("contanti", 2500, null)], null, Guid.NewGuid().ToString("N"), null));
        var today = Iso.BusinessToday.ToString("yyyy-MM-dd");
        var summary = await clerk.GetAsync<CashSummaryDto>($"api/v1/cash/summary?siteCode={site}&date={today}");
        Assert.Equal(1, summary.SalesCount);
        Assert.Equal(5000, summary.TotalCents);
        Assert.Equal(2000, summary.CashCents);
        Assert.Equal(3000, summary.CardCents);
        Assert.Contains(summary.ByMethod, m => m.Method == "bancomat" && m.AmountCents == 3000);

        var closure = await clerk.PostAsync<CashClosureDto>("api/v1/cash/close", new CashClosureRequest(
            summary.SiteCode, summary.BusinessDate, null, 1950, null!, summary.Closure?.Version ?? 0, summary.CashCents, summary.TotalCents, summary.SalesCount));
        Assert.Equal(-50, closure.DifferenceCents);
        var closures = await clerk.GetAsync<List<CashClosureDto>>($"api/v1/cash/closures?siteCode={site}&from={today}&to={today}");
        Assert.Equal(closure.Id, Assert.Single(closures).Id);
        Assert.Equal(closure.Id, (await clerk.GetAsync<CashSummaryDto>($"api/v1/cash/summary?siteCode={site}&date={today}")).Closure!.Id);
    }

    [Fact]
    public async Task Repairs_AcceptWithSecrets_Workflow_Parts_DeliverWithSale_Attachments()
    {
        var tech = await OperatorAsync("tecnico1", "tecnico");
        var clerk = await OperatorAsync("banco1", "operatore");
        var customer = await clerk.PostAsync<CustomerDto>("api/v1/customers", Customer("Gennaro", "Russo", "3397654321"));
        var display = await ProductAsync("Display iPhone 12", 9000, 4500);
        await AdjustAsync(Admin, display.Id, 2);

        var repair = await clerk.PostAsync<RepairDto>("api/v1/repairs", new RepairCreateRequest(Site, customer.Id, null, "Smartphone", "Apple", "iPhone 12",
            "356938035643817", null, "Nero", "Vetro rotto, touch non risponde", "Graffi sul retro", "Cover", null, null, 12000, 2000, null, null,
            new RepairSecretsRequest("4821", "L", "icloud: gennaro@example.it", null), Guid.NewGuid().ToString("N")));
        Assert.Equal("accettato", repair.Status);
        Assert.True(repair.HasSecrets);
        Assert.True(repair.Number > 0);

        // Secrets: encrypted in the database, readable by the technician only.
        Assert.Equal(HttpStatusCode.Forbidden, await clerk.StatusAsync(HttpMethod.Get, $"api/v1/repairs/{repair.Id}/secrets"));
        var secrets = await tech.GetAsync<RepairSecretsDto>($"api/v1/repairs/{repair.Id}/secrets");
        Assert.Equal("4821", secrets.UnlockPin);
        Assert.Equal("icloud: gennaro@example.it", secrets.AccountInfo);
        Assert.DoesNotContain("gennaro@example.it", await StoredSecretsAsync(repair.Id));

        // Workflow: a forbidden jump is refused with the workflow's message, allowed steps pass.
        using (var jump = await tech.SendAsync(HttpMethod.Put, $"api/v1/repairs/{repair.Id}", StatusUpdate(repair, "consegnato") with { TotalCents = 8000 }))
        {
            Assert.Equal(HttpStatusCode.BadRequest, jump.StatusCode);
            Assert.Contains("Passaggio non consentito", await jump.Content.ReadAsStringAsync());
        }
        repair = await tech.PutAsync<RepairDto>($"api/v1/repairs/{repair.Id}", StatusUpdate(repair, "in_diagnosi"));
        repair = await tech.PutAsync<RepairDto>($"api/v1/repairs/{repair.Id}", StatusUpdate(repair, "in_lavorazione"));

        // Parts: reserved, then consumed from stock.
        repair = await tech.PostAsync<RepairDto>($"api/v1/repairs/{repair.Id}/parts", new RepairPartRequest(display.Id, null!, 1, display.PriceCents, false));
        var part = Assert.Single(repair.Parts);
        Assert.Equal("prenotato", part.Status);
        repair = await tech.PostAsync<RepairDto>($"api/v1/repairs/{repair.Id}/parts/{part.Id}/consumato");
        Assert.Equal("consumato", repair.Parts.Single().Status);
        Assert.Equal(1, Quantity(await Admin.GetAsync<ProductDto>($"api/v1/products/{display.Id}")));

        repair = await tech.PutAsync<RepairDto>($"api/v1/repairs/{repair.Id}", StatusUpdate(repair, "pronto") with { TotalCents = 10000 });
        Assert.Equal(8000, repair.BalanceDueCents);

        // Attachments: a photo uploaded raw and downloaded the same.
        var photo = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
        using var body = new ByteArrayContent(photo);
        body.Headers.ContentType = new("image/jpeg");
        using var upload = await clerk.Http.PutAsync($"api/v1/attachments?refType=repair&refId={repair.Id}&fileName=vetro.jpg", body);
        Assert.Equal(HttpStatusCode.Created, upload.StatusCode);
        var listed = Assert.Single(await clerk.GetAsync<List<AttachmentDto>>($"api/v1/attachments?refType=repair&refId={repair.Id}"));
        Assert.Equal("vetro.jpg", listed.FileName);
        Assert.Equal(photo, await clerk.Http.GetByteArrayAsync($"api/v1/attachments/{listed.Id}"));

        // Delivery through the till: the repair's barcode scanned (SalesViewModel.Scan), then a service line for the balance.
        Assert.Equal(HttpStatusCode.NotFound, await clerk.StatusAsync(HttpMethod.Get, $"api/v1/products/lookup/{repair.Barcode}"));
        var scanned = await clerk.GetAsync<Page<RepairDto>>($"api/v1/repairs?kind=repair&activeOnly=true&q={repair.Barcode}&pageSize=5");
        Assert.Equal(repair.Id, Assert.Single(scanned.Items).Id);
        var sale = await clerk.PostAsync<SaleDto>("api/v1/sales", new SaleCreateRequest(Site, repair.CustomerId, "vendita_banco",
            [new(null, null, $"Riparazione {repair.DisplayNumber} · Apple iPhone 12", "servizio", 1, repair.BalanceDueCents, 0, "22")],
            0, [new("contanti", 8000, null)], null, Guid.NewGuid().ToString("N"), repair.Id));
        var delivered = await clerk.GetAsync<RepairDto>($"api/v1/repairs/{repair.Id}");
        Assert.Equal("consegnato", delivered.Status);
        Assert.Equal(sale.Id, delivered.SaleId);
        // The customer's card (CustomersViewModel) lists the sale and the repair.
        Assert.Contains((await clerk.GetAsync<Page<SaleDto>>($"api/v1/sales?customerId={customer.Id}&pageSize=50&page=1")).Items, s => s.Id == sale.Id);
        Assert.Contains((await clerk.GetAsync<Page<RepairDto>>($"api/v1/repairs?customerId={customer.Id}&activeOnly=false&pageSize=50&page=1")).Items, r => r.Id == repair.Id);
        // The repairs screen's search with a status filter and a text (RepairsViewModel).
        Assert.Contains((await clerk.GetAsync<Page<RepairDto>>($"api/v1/repairs?pageSize=300&status=consegnato&q={repair.Barcode}&activeOnly=false&page=1")).Items, r => r.Id == repair.Id);

        // A cancelled repair keeps its reason and time when a note is added later.
        var dropped = await clerk.PostAsync<RepairDto>("api/v1/repairs", new RepairCreateRequest(Site, customer.Id, null, "Tablet", "Samsung", "Tab A8",
            null, null, null, "Batteria", null, null, null, null, null, 0, null, null, null, Guid.NewGuid().ToString("N")));
        dropped = await Admin.PutAsync<RepairDto>($"api/v1/repairs/{dropped.Id}", StatusUpdate(dropped, "annullato") with { CancelReason = "Il cliente rinuncia" });
        var noted = await Admin.PutAsync<RepairDto>($"api/v1/repairs/{dropped.Id}", StatusUpdate(dropped, "annullato") with { EventNote = "Ritirato dal cliente" });
        Assert.Equal(("Il cliente rinuncia", dropped.CancelledAt), (noted.CancelReason, noted.CancelledAt));
    }

    [Fact]
    public async Task Dashboard_ReflectsTheDaysSalesAndRepairs()
    {
        const string site = "rione-alto";
        var clerk = await OperatorAsync("dashra", "operatore", site);
        var customer = await clerk.PostAsync<CustomerDto>("api/v1/customers", Customer("Rosa", "Ferrara"));
        var sale = await clerk.PostAsync<SaleDto>("api/v1/sales", new SaleCreateRequest(site, customer.Id, "vendita_banco",
            [new(null, null, "Configurazione smartphone", "servizio", 1, 5000, 0, "22")], 0, [new("contanti", 3000, null), new("carta", 2000, null)],
            null, Guid.NewGuid().ToString("N"), null));
        var open = await clerk.PostAsync<RepairDto>("api/v1/repairs", new RepairCreateRequest(site, customer.Id, null, "Tablet", "Samsung", "Tab A8",
            null, null, null, "Non si accende", null, null, null, null, null, 0, null, null, null, Guid.NewGuid().ToString("N")));
        var ready = await clerk.PostAsync<RepairDto>("api/v1/repairs", new RepairCreateRequest(site, customer.Id, null, "Smartphone", "Xiaomi", "Redmi 12",
            null, null, null, "Batteria", null, null, null, null, null, 0, null, null, null, Guid.NewGuid().ToString("N")));
        await clerk.PutAsync<RepairDto>($"api/v1/repairs/{ready.Id}", StatusUpdate(ready, "pronto"));

        var dashboard = await clerk.GetAsync<DashboardDto>("api/v1/dashboard");
        Assert.Equal(site, dashboard.SiteCode);
        Assert.Equal(1, dashboard.SalesCount);
        Assert.Equal(5000, dashboard.SalesTotalCents);
        Assert.Equal(3000, dashboard.CashCents);
        Assert.Equal(2000, dashboard.CardCents);
        Assert.Equal(2, dashboard.OpenRepairs);
        Assert.Equal(1, dashboard.ReadyRepairs);
        Assert.Equal(sale.Id, Assert.Single(dashboard.RecentSales).Id);
        Assert.Equal([ready.Id, open.Id], dashboard.RecentRepairs.Select(r => r.Id));
    }

    // ---------- Rules and error paths the jobs rest on ----------

    [Fact]
    public async Task Rules_PermissionsPerRole()
    {
        var clerk = await OperatorAsync("ruoloop", "operatore");
        var tech = await OperatorAsync("ruolotec", "tecnico");
        var product = await ProductAsync("Pellicola vetro", 990, 200);
        var sale = await clerk.PostAsync<SaleDto>("api/v1/sales", ServiceSale(Site, 2500));

        // The clerk sells and returns, but doesn't cancel, edit the catalogue, pricing or count inventory.
        Assert.Equal(HttpStatusCode.Forbidden, await clerk.StatusAsync(HttpMethod.Post, $"api/v1/sales/{sale.Id}/cancel", new SaleCancelRequest("x", sale.Version)));
        Assert.Equal(HttpStatusCode.Forbidden, await clerk.StatusAsync(HttpMethod.Put, $"api/v1/products/{product.Id}", new { }));
        Assert.Equal(HttpStatusCode.Forbidden, await clerk.StatusAsync(HttpMethod.Post, "api/v1/pricing/rules", new MarkupRuleUpsertRequest("r", "globale", null, "percentuale", 10, 50, "nearest", 1, true)));
        Assert.Equal(HttpStatusCode.Forbidden, await clerk.StatusAsync(HttpMethod.Post, "api/v1/stock/inventory", new InventoryCountRequest(Site, [new InventoryCountItem(product.Id, 3)], null)));
        Assert.Equal(HttpStatusCode.Forbidden, await clerk.StatusAsync(HttpMethod.Post, "api/v1/suppliers", new { name = "X" }));
        // The technician sells without discounts and has no cash.
        Assert.Equal(HttpStatusCode.Forbidden, await tech.StatusAsync(HttpMethod.Post, "api/v1/sales", ServiceSale(Site, 2500) with { DiscountCents = 100 }));
        Assert.Equal(HttpStatusCode.Forbidden, await tech.StatusAsync(HttpMethod.Get, $"api/v1/cash/summary?siteCode={Site}"));
        await tech.PostAsync<SaleDto>("api/v1/sales", ServiceSale(Site, 1000));

        // An extra deny takes a role right away at the next login.
        var op = (await Admin.GetAsync<List<OperatorDto>>("api/v1/operators")).Single(o => o.Username == "ruoloop");
        await Admin.PutAsync<OperatorDto>($"api/v1/operators/{op.Id}", new OperatorUpsertRequest(op.Username, op.DisplayName, op.Role, op.SiteCode, null!, true, [], ["SalesCreate"], op.Version));
        var denied = await server.LoginAsync(clerk.TerminalToken!, "ruoloop", "735190");
        Assert.Equal(HttpStatusCode.Forbidden, await denied.StatusAsync(HttpMethod.Post, "api/v1/sales", ServiceSale(Site, 1000)));
    }

    [Fact]
    public async Task Rules_SiteScoping()
    {
        var here = await OperatorAsync("sedeca", "operatore");
        var there = await OperatorAsync("sedepf", "operatore", "piazza-fanzago");
        var sale = await here.PostAsync<SaleDto>("api/v1/sales", ServiceSale(Site, 4000));
        var customer = await here.PostAsync<CustomerDto>("api/v1/customers", Customer("Ciro", "Amato"));
        var repair = await here.PostAsync<RepairDto>("api/v1/repairs", new RepairCreateRequest(Site, customer.Id, null, "Smartphone", "Oppo", "A78",
            null, null, null, "Connettore di ricarica", null, null, null, null, null, 0, null, null, null, Guid.NewGuid().ToString("N")));
        var product = await ProductAsync("Cavo USB-C 2m", 1290, 300);
        await AdjustAsync(Admin, product.Id, 4);

        Assert.Equal(HttpStatusCode.Forbidden, await there.StatusAsync(HttpMethod.Post, "api/v1/sales", ServiceSale(Site, 1000)));
        Assert.Equal(HttpStatusCode.Forbidden, await there.StatusAsync(HttpMethod.Get, $"api/v1/sales/{sale.Id}"));
        Assert.Equal(HttpStatusCode.Forbidden, await there.StatusAsync(HttpMethod.Get, $"api/v1/cash/summary?siteCode={Site}"));
        Assert.Equal(HttpStatusCode.Forbidden, await there.StatusAsync(HttpMethod.Get, $"api/v1/repairs/{repair.Id}"));
        Assert.Equal(HttpStatusCode.Forbidden, await there.StatusAsync(HttpMethod.Post, "api/v1/stock/adjust", new StockAdjustRequest(product.Id, Site, -1, "scarico", "x", null, null)));
        // Lists are silently scoped to the caller's own site whatever site is asked.
        Assert.DoesNotContain((await there.GetAsync<Page<SaleDto>>($"api/v1/sales?siteCode={Site}&pageSize=200")).Items, s => s.SiteCode != "piazza-fanzago");
        Assert.DoesNotContain((await there.GetAsync<Page<RepairDto>>($"api/v1/repairs?siteCode={Site}&activeOnly=false&pageSize=300")).Items, r => r.Id == repair.Id);
        Assert.Equal(4, Quantity(await Admin.GetAsync<ProductDto>($"api/v1/products/{product.Id}")));
    }

    [Fact]
    public async Task Rules_StaleVersionsAreRefusedWith409()
    {
        var sale = await Admin.PostAsync<SaleDto>("api/v1/sales", new SaleCreateRequest(Site, null, "vendita_banco",
            [new(null, null, "Backup dati", "servizio", 2, 1500, 0, "22")], 0, [new("contanti", 3000, null)], null, Guid.NewGuid().ToString("N"), null));
        var line = sale.Lines.Single().Id;
        await Admin.PostAsync<SaleDto>($"api/v1/sales/{sale.Id}/return", new SaleReturnRequest([new SaleReturnLine(line, 1)], "contanti", false, "Non eseguito", sale.Version));
        Assert.Equal(HttpStatusCode.Conflict, await Admin.StatusAsync(HttpMethod.Post, $"api/v1/sales/{sale.Id}/return", new SaleReturnRequest([new SaleReturnLine(line, 1)], "contanti", false, "Doppio", sale.Version)));
        Assert.Equal(HttpStatusCode.Conflict, await Admin.StatusAsync(HttpMethod.Post, $"api/v1/sales/{sale.Id}/cancel", new SaleCancelRequest("Doppio", sale.Version)));

        var customer = await Admin.PostAsync<CustomerDto>("api/v1/customers", Customer("Lucia", "Greco"));
        var repair = await Admin.PostAsync<RepairDto>("api/v1/repairs", new RepairCreateRequest(Site, customer.Id, null, "Notebook", "Lenovo", "IdeaPad",
            null, null, null, "Tastiera", null, null, null, null, null, 0, null, null, null, Guid.NewGuid().ToString("N")));
        await Admin.PutAsync<RepairDto>($"api/v1/repairs/{repair.Id}", StatusUpdate(repair, "in_diagnosi"));
        Assert.Equal(HttpStatusCode.Conflict, await Admin.StatusAsync(HttpMethod.Put, $"api/v1/repairs/{repair.Id}", StatusUpdate(repair, "in_lavorazione")));

        var op = await Admin.PostAsync<OperatorDto>("api/v1/operators", new OperatorUpsertRequest("versione1", "V", "operatore", Site, "735190", true, [], [], null));
        await Admin.PutAsync<OperatorDto>($"api/v1/operators/{op.Id}", new OperatorUpsertRequest("versione1", "V1", "operatore", Site, null!, true, [], [], op.Version));
        Assert.Equal(HttpStatusCode.Conflict, await Admin.StatusAsync(HttpMethod.Put, $"api/v1/operators/{op.Id}", new OperatorUpsertRequest("versione1", "V2", "operatore", Site, null!, true, [], [], op.Version)));
    }

    [Fact]
    public async Task Rules_StockNeverNegative_SoldUnitNotSoldAgain()
    {
        var clerk = await OperatorAsync("scortaop", "operatore");
        var product = await ProductAsync("Caricatore wireless", 2990, 1200);
        await AdjustAsync(Admin, product.Id, 1);
        using (var oversold = await clerk.SendAsync(HttpMethod.Post, "api/v1/sales", new SaleCreateRequest(Site, null, "vendita_banco",
            [new(product.Id, null, product.Description, "prodotto", 2, product.PriceCents, 0, "22")], 0, [new("contanti", 5980, null)], null, Guid.NewGuid().ToString("N"), null)))
        {
            Assert.Equal(HttpStatusCode.BadRequest, oversold.StatusCode);
            Assert.Contains("Disponibilità insufficiente", await oversold.Content.ReadAsStringAsync());
        }
        Assert.Equal(HttpStatusCode.BadRequest, await clerk.StatusAsync(HttpMethod.Post, "api/v1/stock/adjust", new StockAdjustRequest(product.Id, Site, -3, "scarico", "rotture", null, null)));
        Assert.Equal(HttpStatusCode.BadRequest, await clerk.StatusAsync(HttpMethod.Post, "api/v1/stock/transfer", new StockTransferRequest(product.Id, Site, "rione-alto", 2, null, RequestId: Guid.NewGuid().ToString("N"))));
        Assert.Equal(1, Quantity(await Admin.GetAsync<ProductDto>($"api/v1/products/{product.Id}")));

        var phone = await ProductAsync("Smartphone E50", 15900, 11000, serial: true);
        var unit = await Admin.PostAsync<SerialUnitDto>("api/v1/stock/serials", new SerialUnitCreateRequest(phone.Id, null!, "353456789012348", Site, null, null, null, true));
        SaleCreateRequest SellUnit() => new(Site, null, "vendita_banco", [new(phone.Id, unit.Id, phone.Description, "prodotto", 1, phone.PriceCents, 0, "22")],
            0, [new("contanti", phone.PriceCents, null)], null, Guid.NewGuid().ToString("N"), null);
        await clerk.PostAsync<SaleDto>("api/v1/sales", SellUnit());
        await AdjustAsync(Admin, phone.Id, 1);
        using var again = await clerk.SendAsync(HttpMethod.Post, "api/v1/sales", SellUnit());
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Contains("non è disponibile", await again.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Rules_Numbering_PerTypeAndSite_RefusalTakesNoNumber_ReplayKeepsIt()
    {
        SaleCreateRequest Receipt(long paid, string key) => new(Site, null, "ricevuta", [new(null, null, "Sblocco operatore", "servizio", 1, 2000, 0, "22")],
            0, [new("contanti", paid, null)], null, key, null);
        var key = Guid.NewGuid().ToString("N");
        var first = await Admin.PostAsync<SaleDto>("api/v1/sales", Receipt(2000, key));
        Assert.Equal(1, first.Number);
        Assert.Equal($"RC 1/{Iso.BusinessToday.Year}", first.DisplayNumber);
        Assert.Equal(HttpStatusCode.BadRequest, await Admin.StatusAsync(HttpMethod.Post, "api/v1/sales", Receipt(1000, Guid.NewGuid().ToString("N"))));
        var replay = await Admin.PostAsync<SaleDto>("api/v1/sales", Receipt(2000, key));
        Assert.Equal((first.Id, first.Number), (replay.Id, replay.Number));
        Assert.Equal(2, (await Admin.PostAsync<SaleDto>("api/v1/sales", Receipt(2000, Guid.NewGuid().ToString("N")))).Number);
    }

    private static bool Ean13Valid(string code) =>
        code.Length == 13 && code.All(char.IsAsciiDigit)
        && (10 - code[..12].Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum() % 10) % 10 == code[12] - '0';

    private sealed record LookupDto(ProductDto Product, SerialUnitDto? Serial);
}
