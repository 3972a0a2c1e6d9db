/*
 * Exposes the HTTP routes for carrier connectors, phone recharges, POS card payments and fiscal
 * devices as minimal-API handlers under four sub-groups of the route group passed to Map. Most
 * handlers take the caller from RequestContext.RequirePrincipal, narrow the work to a site through
 * Site, and hand the rest to an injected store or service. Results are wrapped in Results.Ok,
 * Results.Created or Results.Json. Linking a receipt or POS payment to a sale first goes through
 * RequireSale, so the sale's own site is checked as well as the caller's permission. Recharge
 * receipts sent by the native flow pass through Verified before any store sees them.
 */
using BelviNex.Core.Domain;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Stores;
using BelviNex.Devices.Kolme;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace BelviNex.Server.Endpoints;

/// <summary>
/// Static route table. It holds no state, and each handler gets its stores and services from
/// dependency injection on every request.
/// </summary>
public static class DeviceEndpoints
{
    /// <summary>
    /// Each sub-group prefix is added to the prefix of api, so /carriers here becomes a path under
    /// whatever base path the caller chose for api.
    /// </summary>
    public static void Map(RouteGroupBuilder api)
    {
        MapCarriers(api.MapGroup("/carriers"));
        MapRecharges(api.MapGroup("/recharges"));
        MapPos(api.MapGroup("/pos"));
        MapFiscal(api.MapGroup("/fiscal"));
    }

    /// <summary>
    /// Resolves the site a request acts on. A null, empty or whitespace-only value falls back to
    /// the principal's own SiteCode, so " " acts like no value. Even that default must appear in
    /// SiteCodes.All. The existence check runs before RequireSite, so an unknown code gives a
    /// validation error rather than a forbidden one.
    /// </summary>
    private static string Site(RequestContext ctx, string? requested)
    {
        var principal = ctx.RequirePrincipal();
        var site = string.IsNullOrWhiteSpace(requested) ? principal.SiteCode : requested!;
        if (!SiteCodes.All.Contains(site)) throw new ValidationException("Sede non valida.");
        principal.RequireSite(site);
        return site;
    }

    private static void MapCarriers(RouteGroupBuilder g)
    {
        g.MapGet("/portals", (LegacyConnectorStore store, RequestContext ctx) =>
        {
            var principal = ctx.RequirePrincipal();
            // Admins pass a null filter and get the snapshot for every site. Other operators see
            // only their own SiteCode, and any siteCode in the query is ignored here.
            return Results.Ok(store.Snapshot(principal.IsAdmin ? null : principal.SiteCode));
        }).RequireOperator();

        g.MapGet("/connector-key", (ConnectorKey key, ServerOptions options, RequestContext ctx) =>
        {
            // This check is made in addition to the SettingsEdit filter, so an operator with
            // SettingsEdit who is not an admin still gets a forbidden error. The three string
            // literals after the URLs are returned exactly as written.
            if (!ctx.RequirePrincipal().IsAdmin)
                throw new ForbiddenException("Solo l'amministratore può leggere la chiave dei connettori.");
            return Results.Ok(new ConnectorKeyDto(
                key.Value,
                ConnectorKey.ServerUrls(options),
                "elravia-connector/1",
                "1.15.0",
                "0.6.3"));
        }).RequireOperator(Permission.SettingsEdit);

        // lastSeenAt is null when LastSeenAt has no value, and otherwise an Iso.Format string.
        // This route needs only the basic operator filter.
        g.MapGet("/connector-status", (ConnectorKey key) => Results.Ok(new
        {
            version    = key.LastSeenVersion,
            lastSeenAt = key.LastSeenAt is { } at ? Iso.Format(at) : null
        })).RequireOperator();

        // Site runs while the arguments are evaluated, so a bad or foreign site fails before
        // PortalCustomers is called. q and the literal 300 are passed to the store unchanged.
        g.MapGet("/portal-customers", (string? siteCode, string? q, LegacyConnectorStore store, RequestContext ctx) =>
            Results.Ok(store.PortalCustomers(Site(ctx, siteCode), q, 300)))
            .RequireOperator();

        // Created is returned with an empty location string, so clients must read the new lookup
        // from the response body.
        g.MapPost("/portal-customer-lookups", (PortalLookupRequest request, LegacyConnectorStore store, RequestContext ctx) =>
            Results.Created("", store.CreateLookup(request, ctx.RequirePrincipal(), ctx.Actor)))
        .RequireOperator(Permission.TelecomEdit);

        // A null from Lookup becomes a not-found error inside the argument of Results.Ok, so no
        // 200 response is ever built for a missing lookup.
        g.MapGet("/portal-customer-lookups/{id:long}", (long id, LegacyConnectorStore store, RequestContext ctx) =>
            Results.Ok(store.Lookup(id, ctx.RequirePrincipal()) ?? throw new NotFoundException("Ricerca cliente non trovata.")))
            .RequireOperator();

        // accepted is a fixed true. It only means OtpSubmit returned without throwing; the store's
        // validation of the code is not shown here.
        g.MapPost("/portal-customer-lookups/{id:long}/otp", (long id, OtpSubmitRequest request, LegacyConnectorStore store, RequestContext ctx) =>
        {
            store.OtpSubmit(id, request.Otp, ctx.RequirePrincipal());
            return Results.Ok(new { accepted = true });
        }).RequireOperator();

        // Importing needs TelecomEdit, while reading the same lookup needs only the operator
        // filter.
        g.MapPost("/portal-customer-lookups/{id:long}/import", (long id, LegacyConnectorStore store, RequestContext ctx) =>
            Results.Ok(store.ImportLookup(id, ctx.RequirePrincipal(), ctx.Actor)))
        .RequireOperator(Permission.TelecomEdit);

        // lookupId is not part of the route, so minimal APIs bind it from the query string.
        g.MapGet("/live-offers", (long lookupId, LegacyConnectorStore store, RequestContext ctx) =>
            Results.Ok(store.LiveOffers(lookupId, ctx.RequirePrincipal())))
            .RequireOperator();

        g.MapGet("/activations", (string? siteCode, LegacyConnectorStore store, RequestContext ctx) =>
            Results.Ok(store.Activations(Site(ctx, siteCode), ctx.RequirePrincipal(), 100)))
            .RequireOperator();

        g.MapPost("/activations", (ActivationCreateRequest request, LegacyConnectorStore store, RequestContext ctx) =>
            Results.Created("", store.CreateActivation(request, ctx.RequirePrincipal(), ctx.Actor)))
        .RequireOperator(Permission.TelecomEdit);

        g.MapGet("/activations/{id:long}", (long id, LegacyConnectorStore store, RequestContext ctx) =>
            Results.Ok(store.Activation(id, ctx.RequirePrincipal())))
            .RequireOperator();

        // The message text is fixed. If OpenNext throws while the anonymous object is being built,
        // no response carries that message.
        g.MapPost("/activations/{id:long}/open-next", (long id, LegacyConnectorStore store, RequestContext ctx) =>
            Results.Ok(new { ok = true, message = "Comando inviato al Gateway del PC Vodafone.", activation = store.OpenNext(id, ctx.RequirePrincipal(), ctx.Actor) }))
        .RequireOperator(Permission.TelecomEdit);

        g.MapPost("/supplier-quotes", (SupplierQuoteRequest request, SupplierQuoteStore store, RequestContext ctx) =>
            Results.Created("", store.Request(request, ctx.RequirePrincipal(), ctx.Actor)))
        .RequireOperator(Permission.SiteQuotesEdit);

        // The access check runs before either query, so jobs and quotes for a part the caller may
        // not reach are never read.
        g.MapGet("/supplier-quotes/{repairPartId:long}", (long repairPartId, SupplierQuoteStore store, RequestContext ctx) =>
        {
            var principal = ctx.RequirePrincipal();
            store.RequirePartAccess(repairPartId, principal);
            return Results.Ok(new { jobs = store.JobsForPart(repairPartId), quotes = store.Quotes(repairPartId) });
        }).RequireOperator();

        // The part in the body is checked before the insert. AddManual is given the literal source
        // "manual" and the caller's OperatorId.
        g.MapPost("/supplier-quotes/manual", (SupplierQuoteManualRequest request, SupplierQuoteStore store, RequestContext ctx) =>
        {
            var principal = ctx.RequirePrincipal();
            store.RequirePartAccess(request.RepairPartId, principal);
            return Results.Created("", new { id = store.AddManual(request, "manual", principal.OperatorId) });
        }).RequireOperator(Permission.SiteQuotesEdit);
    }

    private static void MapRecharges(RouteGroupBuilder g)
    {
        // The overview also receives the connector store, so it can combine recharge data with
        // connector state for the resolved site.
        g.MapGet("", (string? siteCode, RechargeStore store, LegacyConnectorStore connectors, RequestContext ctx) =>
            Results.Ok(store.Overview(Site(ctx, siteCode), ctx.RequirePrincipal(), connectors))).RequireOperator();

        g.MapPost("/sessions", (RechargeSessionRequest request, RechargeStore store, RequestContext ctx) =>
            Results.Created("", new { session = store.OpenConnectorSession(request, ctx.RequirePrincipal(), ctx.Actor) })).RequireOperator(Permission.SalesCreate);

        // Session returns a pair: the first item is the session and the second is its receipt, and
        // the two are renamed here for the response.
        g.MapGet("/sessions/{id}", (string id, RechargeStore store, RequestContext ctx) =>
        {
            var session = store.Session(id, ctx.RequirePrincipal()) ?? throw new NotFoundException("Sessione non trovata.");
            return Results.Ok(new { session = session.Item1, receipt = session.Item2 });
        }).RequireOperator();

        // action is any string taken from the path and passed as it is. SessionAction decides
        // which values are valid and what they do.
        g.MapPost("/sessions/{id}/{action}", (string id, string action, RechargeStore store, RequestContext ctx) =>
        {
            store.SessionAction(id, action, ctx.RequirePrincipal());
            return Results.Ok(new { ok = true });
        }).RequireOperator();

        // Unlike the connector session route, only SiteCode is taken from the body, and it passes
        // through Site, so an empty value means the caller's own site.
        g.MapPost("/native/sessions", (RechargeSessionRequest request, RechargeStore store, RequestContext ctx) =>
        {
            var session = store.OpenNativeSession(Site(ctx, request.SiteCode), ctx.RequirePrincipal(), ctx.Actor);
            return Results.Created("", new { session });
        }).RequireOperator(Permission.SalesCreate);

        // Verified runs first, so a missing or invalid receipt fails with a validation error
        // before ImportFromNative touches any data. A result of 300 or more becomes an ApiError:
        // 403 gets the code "forbidden" and every other status gets "conflict", so a 404 also
        // reads "conflict". A success response keeps the store's status code and reports whether
        // the receipt was a duplicate.
        g.MapPost("/native/receipt", (NativeReceiptBody d, RechargeStore store, RequestContext ctx) =>
        {
            var verified = Verified(d.Receipt);
            var result = store.ImportFromNative(d.SessionId, verified, ctx.RequirePrincipal());
            if (result.StatusCode >= 300)
                return Results.Json(
                    new ApiError(
                        result.Error ?? "Ricevuta non acquisita.",
                        null,
                        result.StatusCode == 403 ? "forbidden" : "conflict"),
                    statusCode: result.StatusCode);
            return Results.Json(new { ok = true, receiptId = result.ReceiptId, duplicate = result.Duplicate }, statusCode: result.StatusCode);
        }).RequireOperator(Permission.SalesCreate);

        g.MapGet("/native/orders", (string? siteCode, RechargeStore store, RequestContext ctx) =>
            Results.Ok(new { orders = store.Orders(Site(ctx, siteCode), ctx.RequirePrincipal()) })).RequireOperator();

        g.MapPost("/native/orders", (KolmeOrderRequest request, RechargeStore store, RequestContext ctx) =>
            Results.Created("", new { order = store.CreateOrder(request, ctx.RequirePrincipal(), ctx.Actor) })).RequireOperator(Permission.SalesCreate);

        // Unlike the session receipt route, every failing status here is labelled "conflict",
        // whatever its code.
        g.MapPost("/native/orders/{id}/receipt", (string id, RechargeReceiptInput receipt, RechargeStore store, RequestContext ctx) =>
        {
            var result = store.OrderReceipt(id, Verified(receipt), ctx.RequirePrincipal());
            if (result.StatusCode >= 300)
                return Results.Json(
                    new ApiError(result.Error ?? "Ricevuta non acquisita.", null, "conflict"),
                    statusCode: result.StatusCode);
            return Results.Json(new { ok = true, receiptId = result.ReceiptId, duplicate = result.Duplicate }, statusCode: result.StatusCode);
        }).RequireOperator(Permission.SalesCreate);

        // The body is optional. With no body, a null confirmation reaches OrderAction, which
        // decides whether the action needs one.
        g.MapPost("/native/orders/{id}/{action}", (string id, string action, OrderActionBody? body, RechargeStore store, RequestContext ctx) =>
            Results.Ok(new { ok = true, order = store.OrderAction(id, action, body?.Confirmation, ctx.RequirePrincipal(), ctx.Actor) })).RequireOperator(Permission.SalesCreate);

        g.MapGet("/receipts/{id:long}", (long id, RechargeStore store, RequestContext ctx) =>
            Results.Ok(new { receipt = store.Receipt(id, ctx.RequirePrincipal()) ?? throw new NotFoundException("Ricevuta non trovata.") })).RequireOperator();

        // Printing goes through FiscalDeviceService instead of RechargeStore. The request's
        // cancellation token is passed on, so an aborted request can stop the print call.
        g.MapPost("/receipts/{id:long}/print", async (long id, FiscalDeviceService fiscal, RequestContext ctx, CancellationToken ct) =>
        {
            var receipt = await fiscal.PrintRechargeReceiptAsync(id, ctx.RequirePrincipal(), ctx.Actor, ct);
            return Results.Ok(new { receipt });
        }).RequireOperator(Permission.SalesCreate);

        // A missing Confirmation is sent as an empty string, never null.
        g.MapPost("/receipts/{id:long}/reset-print", (long id, OrderActionBody body, RechargeStore store, RequestContext ctx) =>
            Results.Ok(new { receipt = store.ResetPrint(id, body.Confirmation ?? "", ctx.RequirePrincipal(), ctx.Actor) }))
        .RequireOperator(Permission.SalesCreate);

        // The steps run in order: permission, then the sale's existence and site, then the
        // receipt's visibility (the value is discarded and only the null check matters), and
        // LinkSale runs last. So nothing is linked unless both sides passed their checks.
        g.MapPost("/receipts/{id:long}/link-sale", (long id, LinkSaleBody body, RechargeStore store, SalesStore sales, RequestContext ctx) =>
        {
            ctx.RequirePrincipal().Require(Permission.SalesCreate);
            RequireSale(body.SaleId, sales, ctx);
            _ = store.Receipt(id, ctx.RequirePrincipal()) ?? throw new NotFoundException("Ricevuta non trovata.");
            store.LinkSale(id, body.SaleId);
            return Results.Ok(new { ok = true });
        }).RequireOperator(Permission.SalesCreate);
    }

    /// <summary>
    /// Adapts validated receipt data for RechargeStore. A null input is rejected.
    /// KolmeValidationException is rethrown as ValidationException with the same message, so
    /// callers map it like any other input error. StatusVerified is passed to the validator, but it
    /// is not copied into VerifiedReceipt.
    /// </summary>
    private static RechargeStore.VerifiedReceipt Verified(RechargeReceiptInput? d)
    {
        if (d is null) throw new ValidationException("Ricevuta mancante.");
        try
        {
            var r = KolmeReceiptValidator.Validate(
                d.ExternalId,
                d.SourceUrl,
                d.StatusVerified,
                d.Phone,
                d.Description,
                d.AmountCents,
                d.ReceiptText);
            return new RechargeStore.VerifiedReceipt(
                r.ExternalId,
                r.SourceUrl,
                r.Phone,
                r.AmountCents,
                r.Description,
                r.ReceiptText);
        }
        catch (KolmeValidationException ex)
        {
            throw new ValidationException(ex.Message);
        }
    }

    private static void MapPos(RouteGroupBuilder g)
    {
        // This route needs only the operator filter, so it exposes just the enabled and verified
        // flags, not the full settings.
        g.MapGet("/status", (string? siteCode, PosStore store, RequestContext ctx) =>
        {
            var site = Site(ctx, siteCode);
            var settings = store.Settings(site);
            return Results.Ok(new { siteCode = site, enabled = settings.Enabled, verified = settings.Verified });
        }).RequireOperator();

        // SettingsEdit is checked both by the endpoint filter and by this explicit Require, before
        // the site is resolved.
        g.MapGet("/settings", (string? siteCode, PosStore store, RequestContext ctx) =>
        {
            ctx.RequirePrincipal().Require(Permission.SettingsEdit);
            return Results.Ok(store.SettingsDto(Site(ctx, siteCode)));
        }).RequireOperator(Permission.SettingsEdit);

        g.MapPut("/settings", (string? siteCode, PosSettingsRequest request, PosStore store, RequestContext ctx) =>
            Results.Ok(store.SaveSettings(Site(ctx, siteCode), request, ctx.RequirePrincipal(), ctx.Actor)))
        .RequireOperator(Permission.SettingsEdit);

        // The probe runs against the resolved site and passes the caller's cancellation token
        // through.
        g.MapPost("/probe", async (string? siteCode, PosService pos, RequestContext ctx, CancellationToken ct) =>
        {
            var result = await pos.ProbeAsync(Site(ctx, siteCode), ctx.RequirePrincipal(), ctx.Actor, ct);
            return Results.Ok(result);
        }).RequireOperator(Permission.SettingsEdit);

        // The whole request goes to PayAsync. Any site resolution for a payment happens inside the
        // service, not through Site.
        g.MapPost("/pay", async (PosPayRequest request, PosService pos, RequestContext ctx, CancellationToken ct) =>
        {
            var result = await pos.PayAsync(request, ctx.RequirePrincipal(), ctx.Actor, ct);
            return Results.Ok(result);
        }).RequireOperator(Permission.SalesCreate);

        // Site is resolved from the query, and 100 is passed with the principal to Payments.
        g.MapGet("/payments", (string? siteCode, PosStore store, RequestContext ctx) =>
            Results.Ok(new { payments = store.Payments(Site(ctx, siteCode), ctx.RequirePrincipal(), 100) })).RequireOperator();

        g.MapGet("/payments/{id}", (string id, PosStore store, RequestContext ctx) =>
            Results.Ok(store.Payment(id, ctx.RequirePrincipal()))).RequireOperator();

        g.MapPost("/payments/{id}/resolve", (string id, PosResolveRequest request, PosStore store, RequestContext ctx) =>
        {
            store.Resolve(id, request, ctx.RequirePrincipal(), ctx.Actor);
            return Results.Ok(new { ok = true });
        }).RequireOperator();

        // This follows the same order as receipt linking. The Payment call is made only for its
        // checks, and its return value is discarded before Link.
        g.MapPost("/payments/{id}/link-sale", (string id, LinkSaleBody body, PosStore store, SalesStore sales, RequestContext ctx) =>
        {
            ctx.RequirePrincipal().Require(Permission.SalesCreate);
            RequireSale(body.SaleId, sales, ctx);
            store.Payment(id, ctx.RequirePrincipal());
            store.Link(id, body.SaleId);
            return Results.Ok(new { ok = true });
        }).RequireOperator(Permission.SalesCreate);

        // The site comes from the query string and the request id from the body. Both go to
        // Abandon together with the principal.
        g.MapPost("/abandon", (string? siteCode, PosAbandonRequest request, PosStore store, RequestContext ctx) =>
        {
            store.Abandon(request.RequestId, Site(ctx, siteCode), ctx.RequirePrincipal());
            return Results.Ok(new { ok = true });
        }).RequireOperator(Permission.SalesCreate);
    }

    private static void MapFiscal(RouteGroupBuilder g)
    {
        g.MapGet("/settings", (string? siteCode, FiscalDeviceStore store, RequestContext ctx) =>
            Results.Ok(store.Settings(Site(ctx, siteCode)))).RequireOperator(Permission.SettingsEdit);

        g.MapPut("/settings", (string? siteCode, FiscalSettingsRequest request, FiscalDeviceStore store, RequestContext ctx) =>
            Results.Ok(store.SaveSettings(Site(ctx, siteCode), request, ctx.RequirePrincipal(), ctx.Actor)))
        .RequireOperator(Permission.SettingsEdit);

        // Any operator may read this route. It returns only the enabled flag and mode, while
        // /settings requires SettingsEdit.
        g.MapGet("/enabled", (string? siteCode, FiscalDeviceStore store, RequestContext ctx) =>
        {
            var settings = store.Settings(Site(ctx, siteCode));
            return Results.Ok(new { enabled = settings.Enabled, mode = settings.Mode });
        }).RequireOperator();

        g.MapGet("/status", async (string? siteCode, FiscalDeviceService fiscal, RequestContext ctx, CancellationToken ct) =>
            Results.Ok(await fiscal.StatusAsync(Site(ctx, siteCode), ct))).RequireOperator();

        // Discovery is admin-only. It always uses the principal's own site for the known ECR
        // address, never a requested site. The port defaults to 9100 when the body or Port is
        // missing, and it is clamped to 1–65535, so 0 becomes 1 and 70000 becomes 65535. The
        // clamped value is returned with the devices.
        g.MapPost("/discover", async (DiscoverBody? body, FiscalDeviceStore store, RequestContext ctx, CancellationToken ct) =>
        {
            var principal = ctx.RequirePrincipal();
            if (!principal.IsAdmin)
                throw new ForbiddenException("Solo l'amministratore può cercare i registratori in rete.");
            var port = Math.Clamp(body?.Port ?? 9100, 1, 65535);
            var knownIp = store.Settings(principal.SiteCode).EcrIp;
            var found = await FiscalDeviceService.DiscoverAsync(port, knownIp, ct);
            return Results.Ok(new { devices = found, port });
        }).RequireOperator(Permission.SettingsEdit);

        // request?.PaymentMethod tolerates a null body, so EmitSaleAsync can receive a null
        // payment method.
        g.MapPost("/sales/{saleId:long}/emit", async (long saleId, FiscalEmitRequest request, FiscalDeviceService fiscal, RequestContext ctx, CancellationToken ct) =>
        {
            var job = await fiscal.EmitSaleAsync(saleId, request?.PaymentMethod, ctx.RequirePrincipal(), ctx.Actor, ct);
            return Results.Ok(job);
        }).RequireOperator(Permission.SalesCreate);

        // RequireSale runs before the jobs are read, so jobs for another site's sale give a
        // forbidden error, and jobs for a missing sale give a not-found error.
        g.MapGet("/sales/{saleId:long}/jobs", (long saleId, FiscalDeviceStore store, SalesStore sales, RequestContext ctx) =>
        {
            RequireSale(saleId, sales, ctx);
            return Results.Ok(store.JobsForSale(saleId));
        }).RequireOperator();

        // A null ReceiptNumber or Note is replaced by an empty string before Reconcile.
        g.MapPost("/sales/{saleId:long}/reconcile", (long saleId, ReconcileBody body, FiscalDeviceStore store, RequestContext ctx) =>
            Results.Ok(store.Reconcile(saleId, body.ReceiptNumber ?? "", body.Note ?? "", ctx.RequirePrincipal(), ctx.Actor)))
        .RequireOperator(Permission.SalesCreate);

        // body?.SiteCode lets a null body fall back to the caller's own site through Site.
        g.MapPost("/cancel-open", async (FiscalDailyCloseRequest body, FiscalDeviceService fiscal, RequestContext ctx, CancellationToken ct) =>
        {
            var site = Site(ctx, body?.SiteCode);
            return Results.Ok(await fiscal.CancelOpenDocumentAsync(site, ctx.RequirePrincipal(), ctx.Actor, ct));
        }).RequireOperator(Permission.SettingsEdit);

        g.MapGet("/daily-close", (string? siteCode, string? day, FiscalDeviceStore store, RequestContext ctx) =>
            Results.Ok(store.DailyClose(Site(ctx, siteCode), day, ctx.RequirePrincipal()))).RequireOperator();

        // A started closure is recorded with the mode "guided_manual" and two null arguments, and
        // it needs OperatorsManage rather than SettingsEdit.
        g.MapPost("/daily-close/start", (FiscalDailyCloseRequest body, FiscalDeviceStore store, RequestContext ctx) =>
            Results.Created("", store.StartClosure(Site(ctx, body?.SiteCode), body?.Day, "guided_manual", null, null, ctx.RequirePrincipal(), ctx.Actor)))
        .RequireOperator(Permission.OperatorsManage);

        // PrintZ10Async gets the resolved site and the requested day, and its result is returned
        // as a created resource.
        g.MapPost("/daily-close/direct/print", async (FiscalDailyCloseRequest body, FiscalDeviceService fiscal, RequestContext ctx, CancellationToken ct) =>
        {
            var site = Site(ctx, body?.SiteCode);
            return Results.Created("", await fiscal.PrintZ10Async(site, body?.Day, ctx.RequirePrincipal(), ctx.Actor, ct));
        }).RequireOperator(Permission.OperatorsManage);

        // The closure id in the route goes to ConfirmZ10Async. What counts as a valid id is left
        // to the service.
        g.MapPost("/daily-close/{id:long}/direct-reset", async (long id, FiscalDeviceService fiscal, RequestContext ctx, CancellationToken ct) =>
            Results.Ok(await fiscal.ConfirmZ10Async(id, ctx.RequirePrincipal(), ctx.Actor, ct)))
        .RequireOperator(Permission.OperatorsManage);

        // CompleteClosure gets the Ok flag and Note from the body, a null third argument and a
        // trailing true.
        g.MapPost("/daily-close/{id:long}/confirm", (long id, FiscalDailyCloseConfirmRequest body, FiscalDeviceStore store, RequestContext ctx) =>
            Results.Ok(store.CompleteClosure(id, body.Ok, null, body.Note, ctx.RequirePrincipal(), ctx.Actor, true)))
        .RequireOperator(Permission.OperatorsManage);
    }

    /// <summary>
    /// Loads the sale, failing with not-found if there is none. It then requires the caller to have
    /// access to the sale's own site, not the site given in the request.
    /// </summary>
    private static void RequireSale(long id, SalesStore sales, RequestContext ctx)
    {
        var sale = sales.Get(id) ?? throw new NotFoundException("Vendita non trovata.");
        ctx.RequirePrincipal().RequireSite(sale.SiteCode);
    }

    /// <summary>
    /// Receipt is nullable so a missing receipt reaches Verified and gets its validation message
    /// instead of failing at binding.
    /// </summary>
    public sealed record NativeReceiptBody(string SessionId, RechargeReceiptInput? Receipt);

    /// <summary>
    /// Confirmation is nullable. Callers turn null into null or an empty string depending on the
    /// route.
    /// </summary>
    public sealed record OrderActionBody(string? Confirmation);

    public sealed record LinkSaleBody(long SaleId);

    /// <summary>
    /// Port is nullable so that an omitted port can default to 9100 in the discover handler.
    /// </summary>
    public sealed record DiscoverBody(int? Port);

    /// <summary>
    /// Both fields are nullable, and the reconcile handler replaces null with an empty string.
    /// </summary>
    public sealed record ReconcileBody(string? ReceiptNumber, string? Note);
}
