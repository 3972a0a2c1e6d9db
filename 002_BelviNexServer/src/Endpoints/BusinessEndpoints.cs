/*
 * Registers the minimal-API routes for telecom offers, cases, commissions, ledgers and follow-ups,
 * energy cases, chat, admin payments and print jobs under the given route group. Each handler gets
 * its store and the per-request RequestContext by injection, resolves the caller through
 * RequirePrincipal or Terminal, and hands the work to a store method whose result it wraps in an
 * HTTP result. Every route is passed through EndpointAuth: operator routes use RequireOperator,
 * most with a Permission, and the routes a print station calls directly use RequireTerminal.
 * Scoping by site is done either here, by replacing the requested site code, or inside the store,
 * which receives the principal.
 */
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;
using BelviNex.Core.Security;
using BelviNex.Data.Stores;
using Microsoft.AspNetCore.Routing;

namespace BelviNex.Server.Endpoints;

/// <summary>Telecom and commission, energy, chat, payment and print business endpoints.</summary>
public static class BusinessEndpoints
{
    /// <summary>
    /// Called once with the parent group; each call to MapGroup below adds a prefix under that
    /// group, so the full paths are the parent prefix plus the group prefix plus the route
    /// template.
    /// </summary>
    public static void Map(RouteGroupBuilder api)
    {
        var telecom = api.MapGroup("/telecom");
        // When includeInactive is omitted it becomes false. No Permission is passed here, unlike
        // the writes below.
        EndpointAuth.RequireOperator(telecom.MapGet("/offers", (bool? includeInactive, TelecomStore store) => Results.Ok(store.Offers(includeInactive ?? false))));
        // Passing null as the id makes SaveOffer create a record, while the PUT below passes the
        // route id. Created is given an empty location, so clients should read the new record from
        // the body.
        EndpointAuth.RequireOperator(telecom.MapPost("/offers", (TelecomOfferUpsertRequest request, TelecomStore store, RequestContext ctx) => Results.Created("", store.SaveOffer(null, request, ctx.Actor))), Permission.TelecomEdit);
        EndpointAuth.RequireOperator(telecom.MapPut("/offers/{id:long}", (long id, TelecomOfferUpsertRequest request, TelecomStore store, RequestContext ctx) => Results.Ok(store.SaveOffer(id, request, ctx.Actor))), Permission.TelecomEdit);
        // A non-admin's siteCode query value is ignored and replaced by their own SiteCode, and
        // the list is capped at 500 rows. Each row goes through Mask with the same principal
        // before it is returned.
        EndpointAuth.RequireOperator(telecom.MapGet("/cases", (string? siteCode, string? status, string? q, long? operatorId, TelecomStore store, RequestContext ctx) =>
        {
            var principal = ctx.RequirePrincipal();
            return Results.Ok(store.List(principal.IsAdmin ? siteCode : principal.SiteCode, status, q, operatorId, 500)
                .Select(x => TelecomStore.Mask(x, principal)).ToList());
        }));
        EndpointAuth.RequireOperator(telecom.MapGet("/cases-page", (string? siteCode, string? status, string? q, long? operatorId, int? page, int? pageSize, TelecomStore store, RequestContext ctx) =>
        {
            var principal = ctx.RequirePrincipal();
            // Unlike the unpaged list, an explicit siteCode is first checked with RequireSite, so
            // a non-admin naming another site is rejected rather than silently redirected to their
            // own site.
            if (siteCode is not null) principal.RequireSite(siteCode);
            // Page defaults to 1 and pageSize to 100; the same admin-or-own-site choice as the
            // unpaged list applies.
            var result = store.Search(principal.IsAdmin ? siteCode : principal.SiteCode, status, q, operatorId, page ?? 1, pageSize ?? 100);
            // The with expression builds a copy of the result record whose Items are swapped for
            // the masked rows, so any other fields of the result are returned as Search produced
            // them.
            return Results.Ok(result with { Items = result.Items.Select(x => TelecomStore.Mask(x, principal)).ToList() });
        }));
        EndpointAuth.RequireOperator(telecom.MapGet("/cases/{id:long}", (long id, TelecomStore store, RequestContext ctx) =>
        {
            // The case is loaded before the site check, so an unknown id yields NotFoundException
            // and a known id from another site fails in RequireSite.
            var item = store.Get(id) ?? throw new NotFoundException("Pratica non trovata.");
            var principal = ctx.RequirePrincipal();
            principal.RequireSite(item.SiteCode);
            return Results.Ok(TelecomStore.Mask(item, principal));
        }));
        // RequirePrincipal is called twice: once for Save and once so the saved case is masked for
        // the caller before it goes back.
        EndpointAuth.RequireOperator(telecom.MapPost("/cases", (TelecomCaseUpsertRequest request, TelecomStore store, RequestContext ctx) =>
            Results.Created("", TelecomStore.Mask(store.Save(null, request, ctx.RequirePrincipal(), ctx.Actor), ctx.RequirePrincipal()))), Permission.TelecomEdit);
        EndpointAuth.RequireOperator(telecom.MapPut("/cases/{id:long}", (long id, TelecomCaseUpsertRequest request, TelecomStore store, RequestContext ctx) =>
            Results.Ok(TelecomStore.Mask(store.Save(id, request, ctx.RequirePrincipal(), ctx.Actor), ctx.RequirePrincipal()))), Permission.TelecomEdit);
        EndpointAuth.RequireOperator(telecom.MapGet("/commissions", (string? siteCode, long? operatorId, string? from, string? to, TelecomStore store, RequestContext ctx, IClock clock) =>
        {
            var principal = ctx.RequirePrincipal();
            // from and to are filled from the clock only when missing. The slice keeps the first
            // eight characters of today and appends "01"; for a yyyy-MM-dd value that gives the
            // first day of the current month, and to defaults to today.
            var today = Iso.Today(clock);
            // Only holders of TelecomCommissionsAll may pick the site and operator; anyone else is
            // pinned to their own SiteCode and OperatorId whatever they send.
            return Results.Ok(store.Commissions(principal.Has(Permission.TelecomCommissionsAll) ? siteCode : principal.SiteCode,
                principal.Has(Permission.TelecomCommissionsAll) ? operatorId : principal.OperatorId, from ?? today[..8] + "01", to ?? today, principal));
        }));
        // Reading a case's ledger needs only TelecomEdit, but its history and applying an action
        // need TelecomCommissionsAll.
        EndpointAuth.RequireOperator(telecom.MapGet("/cases/{id:long}/ledger", (long id, CommissionStore store, RequestContext ctx) => Results.Ok(store.Get(id, ctx.RequirePrincipal()))), Permission.TelecomEdit);
        // History pages default to page 1 with 50 rows.
        EndpointAuth.RequireOperator(telecom.MapGet("/cases/{id:long}/ledger/history", (long id, int? page, int? pageSize, CommissionStore store, RequestContext ctx) => Results.Ok(store.History(id, ctx.RequirePrincipal(), page ?? 1, pageSize ?? 50))), Permission.TelecomCommissionsAll);
        EndpointAuth.RequireOperator(telecom.MapPost("/cases/{id:long}/ledger", (long id, CommissionActionRequest request, CommissionStore store, RequestContext ctx) => Results.Ok(store.Apply(id, request, ctx.RequirePrincipal(), ctx.Actor))), Permission.TelecomCommissionsAll);
        // siteCode is forwarded unchanged together with the principal, so any site scoping for
        // reminders is left to TelecomFollowUpStore.List; page and pageSize default to 1 and 50.
        EndpointAuth.RequireOperator(telecom.MapGet("/reminders", (string? siteCode, string? through, string? q, int? page, int? pageSize, TelecomFollowUpStore store, RequestContext ctx) => Results.Ok(store.List(ctx.RequirePrincipal(), siteCode, through, q, page ?? 1, pageSize ?? 50))), Permission.TelecomEdit);
        EndpointAuth.RequireOperator(telecom.MapGet("/cases/{id:long}/follow-up", (long id, TelecomFollowUpStore store, RequestContext ctx) => Results.Ok(store.Get(id, ctx.RequirePrincipal()))), Permission.TelecomEdit);
        EndpointAuth.RequireOperator(telecom.MapPut("/cases/{id:long}/follow-up", (long id, TelecomFollowUpSettingsRequest request, TelecomFollowUpStore store, RequestContext ctx) => Results.Ok(store.Save(id, request, ctx.RequirePrincipal(), ctx.Actor))), Permission.TelecomEdit);
        EndpointAuth.RequireOperator(telecom.MapGet("/cases/{id:long}/follow-up/history", (long id, int? page, int? pageSize, TelecomFollowUpStore store, RequestContext ctx) => Results.Ok(store.History(id, ctx.RequirePrincipal(), page ?? 1, pageSize ?? 50))), Permission.TelecomEdit);
        EndpointAuth.RequireOperator(telecom.MapPost("/cases/{id:long}/follow-up/complete", (long id, TelecomFollowUpCompleteRequest request, TelecomFollowUpStore store, RequestContext ctx) => Results.Ok(store.Complete(id, request, ctx.RequirePrincipal(), ctx.Actor))), Permission.TelecomEdit);
        // Energy cases follow the telecom case pattern, except that results are returned without
        // masking.
        var energy = api.MapGroup("/energy");
        // Non-admins are pinned to their own site here as well, and the list is capped at 500
        // rows.
        EndpointAuth.RequireOperator(energy.MapGet("/cases", (string? siteCode, string? status, string? q, EnergyStore store, RequestContext ctx) =>
        { var p = ctx.RequirePrincipal(); return Results.Ok(store.List(p.IsAdmin ? siteCode : p.SiteCode, status, q, 500)); }));
        EndpointAuth.RequireOperator(energy.MapGet("/cases/{id:long}", (long id, EnergyStore store, RequestContext ctx) =>
        {
            // The same lookup-then-RequireSite order as for telecom cases: a missing id fails
            // first, then a case from another site is refused.
            var item = store.Get(id) ?? throw new BelviNex.Core.Logic.NotFoundException("Pratica non trovata.");
            ctx.RequirePrincipal().RequireSite(item.SiteCode);
            return Results.Ok(item);
        }));
        EndpointAuth.RequireOperator(energy.MapPost("/cases", (EnergyCaseUpsertRequest request, EnergyStore store, RequestContext ctx) => Results.Created("", store.Save(null, request, ctx.RequirePrincipal(), ctx.Actor))), Permission.EnergyEdit);
        EndpointAuth.RequireOperator(energy.MapPut("/cases/{id:long}", (long id, EnergyCaseUpsertRequest request, EnergyStore store, RequestContext ctx) => Results.Ok(store.Save(id, request, ctx.RequirePrincipal(), ctx.Actor))), Permission.EnergyEdit);
        // All chat routes need ChatUse, and the store receives the principal so it can decide
        // channel membership.
        var chat = api.MapGroup("/chat");
        EndpointAuth.RequireOperator(chat.MapGet("/channels", (ChatStore store, RequestContext ctx) => Results.Ok(store.Channels(ctx.RequirePrincipal()))), Permission.ChatUse);
        EndpointAuth.RequireOperator(chat.MapPost("/direct", (ChatDirectRequest request, ChatStore store, RequestContext ctx) => Results.Ok(store.Direct(request.OperatorId, ctx.RequirePrincipal()))), Permission.ChatUse);
        // Without after the read starts at 0, and limit defaults to 100, so a client can poll with
        // the last message id it has seen.
        EndpointAuth.RequireOperator(chat.MapGet("/channels/{id:long}/messages", (long id, long? after, int? limit, ChatStore store, RequestContext ctx) => Results.Ok(store.Messages(id, after ?? 0, limit ?? 100, ctx.RequirePrincipal()))), Permission.ChatUse);
        EndpointAuth.RequireOperator(chat.MapPost("/channels/{id:long}/messages", (long id, ChatSendRequest request, ChatStore store, RequestContext ctx) => Results.Created("", store.Send(id, request, ctx.RequirePrincipal(), ctx.Actor))), Permission.ChatUse);
        // Marks the channel read up to messageId and returns 204 with no body.
        EndpointAuth.RequireOperator(chat.MapPost("/channels/{id:long}/read/{messageId:long}", (long id, long messageId, ChatStore store, RequestContext ctx) => { store.MarkRead(id, messageId, ctx.RequirePrincipal()); return Results.NoContent(); }), Permission.ChatUse);
        // Payment routes sit under /admin/payments and all require AdminArea.
        var payments = api.MapGroup("/admin/payments");
        EndpointAuth.RequireOperator(payments.MapGet("", (string? status, string? category, string? from, string? to, AdminStore store, RequestContext ctx) => Results.Ok(store.List(status, category, from, to, ctx.RequirePrincipal()))), Permission.AdminArea);
        EndpointAuth.RequireOperator(payments.MapPost("", (AdminPaymentUpsertRequest request, AdminStore store, RequestContext ctx) => Results.Created("", store.Save(null, request, ctx.RequirePrincipal(), ctx.Actor))), Permission.AdminArea);
        EndpointAuth.RequireOperator(payments.MapPut("/{id:long}", (long id, AdminPaymentUpsertRequest request, AdminStore store, RequestContext ctx) => Results.Ok(store.Save(id, request, ctx.RequirePrincipal(), ctx.Actor))), Permission.AdminArea);
        // Paying is a separate action from editing, with its own request type.
        EndpointAuth.RequireOperator(payments.MapPost("/{id:long}/pay", (long id, AdminPaymentPayRequest request, AdminStore store, RequestContext ctx) => Results.Ok(store.Pay(id, request, ctx.RequirePrincipal(), ctx.Actor))), Permission.AdminArea);
        // Operator print routes need PrintManage; the routes wrapped with RequireTerminal are
        // called by print stations and use the terminal bound to the request.
        var print = api.MapGroup("/print");
        EndpointAuth.RequireOperator(print.MapGet("/label-destinations", (PrintStore store, RequestContext ctx) => Results.Ok(store.LabelDestinations(ctx.RequirePrincipal()))), Permission.PrintManage);
        EndpointAuth.RequireOperator(print.MapPost("/product-labels", (ProductLabelRequest request, PrintStore store, RequestContext ctx) => Results.Ok(store.EnqueueProductLabel(request, ctx.RequirePrincipal(), ctx.Actor))), Permission.PrintManage);
        // Claiming a label needs both a PrintManage operator and a terminal on the request;
        // without a terminal it fails with ForbiddenException before the store is called.
        EndpointAuth.RequireOperator(print.MapPost("/jobs/{id:long}/claim-label", (long id, PrintLabelClaimRequest request, PrintStore store, RequestContext ctx) =>
            Results.Ok(store.ClaimLabel(id, request, (ctx.Terminal ?? throw new ForbiddenException("Postazione richiesta.")).Id, ctx.RequirePrincipal(), ctx.Actor))), Permission.PrintManage);
        // The unpaged job list defaults to 200 rows, while the paged variant below defaults to
        // page 1 with 100 rows.
        EndpointAuth.RequireOperator(print.MapGet("/jobs", (string? siteCode, long? terminalId, string? status, int? limit, PrintStore store, RequestContext ctx) => Results.Ok(store.List(siteCode, terminalId, status, ctx.RequirePrincipal(), limit ?? 200))), Permission.PrintManage);
        EndpointAuth.RequireOperator(print.MapGet("/jobs/page", (string? siteCode, long? terminalId, string? status, int? page, int? pageSize, PrintStore store, RequestContext ctx) => Results.Ok(store.ListPage(siteCode, terminalId, status, ctx.RequirePrincipal(), page ?? 1, pageSize ?? 100))), Permission.PrintManage);
        EndpointAuth.RequireOperator(print.MapGet("/jobs/{id:long}/events", (long id, PrintStore store, RequestContext ctx) => Results.Ok(store.Events(id, ctx.RequirePrincipal()))), Permission.PrintManage);
        EndpointAuth.RequireOperator(print.MapPost("/jobs", (PrintJobCreateRequest request, PrintStore store, RequestContext ctx) => Results.Created("", store.Enqueue(request, ctx.RequirePrincipal(), ctx.Actor))), Permission.PrintManage);
        EndpointAuth.RequireTerminal(print.MapPost("/jobs/claim", (PrintStore store, RequestContext ctx) =>
        {
            // A request with no terminal bound is refused before any job is claimed.
            var terminal = ctx.Terminal ?? throw new ForbiddenException("Postazione richiesta.");
            // The terminal's own SiteCode is used when present; only when it is null is the
            // principal resolved for a site, so a terminal with a site never needs a principal
            // here.
            var job = store.Claim(terminal.SiteCode ?? ctx.RequirePrincipal().SiteCode, terminal.Id);
            // A null claim becomes 204, so a polling terminal can tell that no job is waiting
            // apart from a returned job.
            return job is null ? Results.NoContent() : Results.Ok(job);
        }));
        // The result report passes only the actor, not a principal, to Complete.
        EndpointAuth.RequireTerminal(print.MapPost("/jobs/{id:long}/result", (long id, PrintJobResultRequest request, PrintStore store, RequestContext ctx) => Results.Ok(store.Complete(id, request, ctx.Actor))));
        EndpointAuth.RequireOperator(print.MapPost("/jobs/{id:long}/retry", (long id, PrintJobRetryRequest request, PrintStore store, RequestContext ctx) => Results.Ok(store.Retry(id, request, ctx.RequirePrincipal(), ctx.Actor))), Permission.PrintManage);
        EndpointAuth.RequireOperator(print.MapPost("/jobs/{id:long}/reconcile", (long id, PrintJobReconcileRequest request, PrintStore store, RequestContext ctx) => Results.Ok(store.Reconcile(id, request, ctx.RequirePrincipal(), ctx.Actor))), Permission.PrintManage);
        // Preferences are read and saved per terminal id, so each station keeps its own printer
        // settings.
        EndpointAuth.RequireTerminal(print.MapGet("/preferences", (PrintStore store, RequestContext ctx) => Results.Ok(store.Preferences((ctx.Terminal ?? throw new ForbiddenException("Postazione richiesta.")).Id))));
        // Saving returns 204 without echoing the stored preference.
        EndpointAuth.RequireTerminal(print.MapPut("/preferences", (PrinterPreferenceDto pref, PrintStore store, RequestContext ctx) => { store.SavePreference((ctx.Terminal ?? throw new ForbiddenException("Postazione richiesta.")).Id, pref); return Results.NoContent(); }));
    }
}
