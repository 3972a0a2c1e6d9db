/*
 * Exposes the supplier price-list workflow as HTTP routes under /supplier-catalog, covering PDF
 * upload, import listing and detail, review, publish, withdraw, site pull and publish, and mail
 * settings and checks. Each handler resolves the caller with ctx.RequirePrincipal() and hands the
 * work to SupplierCatalogStore, SupplierSiteService, SupplierMailStore or SupplierMailService.
 * Most handlers only do input checks and shape the response. Every route except the root catalog
 * read requires SupplierPriceListsManage.
 */
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace BelviNex.Server.Endpoints;

/// <summary>
/// Listini fornitori: import, revisione, pubblicazione, ritiro, sito e
/// diagnostica mail.
/// </summary>
public static class SupplierCatalogEndpoints
{
    /// <summary>
    /// Registers every route on a child group of the given api group, so the group's own prefix and
    /// filters come before /supplier-catalog.
    /// </summary>
    public static void Map(RouteGroupBuilder api)
    {
        var g = api.MapGroup("/supplier-catalog");

        // Catalogo attivo (riservato agli operatori che vendono).
        g.MapGet("", async (SupplierCatalogStore store, SupplierSiteService site,
            RequestContext ctx, CancellationToken ct) =>
            await site.SellingCatalog(store.Catalog(ctx.RequirePrincipal()), ct))
         .RequireOperator(Permission.SalesCreate);

        // Import routes match only numeric ids through the long constraint; other values get no
        // route match instead of reaching the store.
        g.MapGet("/imports", (SupplierCatalogStore store, RequestContext ctx) =>
                store.Imports(ctx.RequirePrincipal()))
         .RequireOperator(Permission.SupplierPriceListsManage);

        g.MapGet("/imports/{id:long}", (long id, SupplierCatalogStore store, RequestContext ctx) =>
                store.Detail(id, ctx.RequirePrincipal()))
         .RequireOperator(Permission.SupplierPriceListsManage);

        // The stored bytes are always served as application/pdf under the fixed name listino.pdf,
        // whatever file name was uploaded.
        g.MapGet("/imports/{id:long}/original", (long id, SupplierCatalogStore store, RequestContext ctx) =>
                Results.File(store.Original(id, ctx.RequirePrincipal()), "application/pdf", "listino.pdf"))
         .RequireOperator(Permission.SupplierPriceListsManage);

        g.MapPost("/upload", (SupplierUploadRequest request, SupplierCatalogStore store, RequestContext ctx) =>
        {
            // Runs before the size check and Base64 decode, so whatever it enforces on the
            // principal applies before any payload work is done.
            SupplierCatalogStore.Manage(ctx.RequirePrincipal());
            // Null and empty payloads share the "too large" message, and the length is checked on
            // the Base64 text so an oversized body is rejected before the byte array is allocated.
            if (string.IsNullOrEmpty(request.Base64) || request.Base64.Length > 13981016)
                throw new ValidationException("PDF troppo grande.");
            byte[] bytes;
            // Malformed Base64 becomes a ValidationException, so the client gets the same error
            // type as for the size check.
            try { bytes = Convert.FromBase64String(request.Base64); }
            catch (FormatException) { throw new ValidationException("PDF non valido."); }
            return store.Import(request.FileName, bytes, ctx.RequirePrincipal(), ctx.Actor);
        }).RequireOperator(Permission.SupplierPriceListsManage);

        g.MapPost("/imports/{id:long}/review", (long id, SupplierReviewRequest request, SupplierCatalogStore store, RequestContext ctx) =>
                store.Review(id, request, ctx.RequirePrincipal(), ctx.Actor))
         .RequireOperator(Permission.SupplierPriceListsManage);

        // Publish and withdraw share SupplierPublishRequest, and withdraw reads only its
        // ExpectedRevision.
        g.MapPost("/imports/{id:long}/publish", (long id, SupplierPublishRequest request, SupplierCatalogStore store, RequestContext ctx) =>
                store.Publish(id, request, ctx.RequirePrincipal(), ctx.Actor))
         .RequireOperator(Permission.SupplierPriceListsManage);

        g.MapPost("/imports/{id:long}/withdraw", (long id, SupplierPublishRequest request, SupplierCatalogStore store, RequestContext ctx) =>
        {
            // Withdraw returns nothing, so the handler sends an explicit { ok = true } body.
            store.Withdraw(id, request.ExpectedRevision, ctx.RequirePrincipal(), ctx.Actor);
            return Results.Ok(new { ok = true });
        }).RequireOperator(Permission.SupplierPriceListsManage);

        g.MapPost("/site/pull", async (SupplierSiteService site, RequestContext ctx, CancellationToken ct) =>
                await site.Pull(ctx.RequirePrincipal(), ctx.Actor, ct))
         .RequireOperator(Permission.SupplierPriceListsManage);

        // Unlike pull, site publish passes no actor to the service.
        g.MapPost("/site/publish", async (SupplierSiteService site, RequestContext ctx, CancellationToken ct) =>
                await site.Publish(ctx.RequirePrincipal(), ct))
         .RequireOperator(Permission.SupplierPriceListsManage);

        g.MapGet("/mail", (SupplierMailStore store, RequestContext ctx) =>
                store.Get(ctx.RequirePrincipal()))
         .RequireOperator(Permission.SupplierPriceListsManage);

        g.MapPost("/mail", (SupplierMailSettingsRequest request, SupplierMailStore store,
                RequestContext ctx, HttpContext http) =>
        {
            // La password per app è accettata solo in HTTPS o da localhost.
            if (!string.IsNullOrEmpty(request.AppPassword) && !http.Request.IsHttps)
            {
                // Only reached when a non-empty app password arrives over plain HTTP; saves
                // without a password skip this check entirely.
                var ip = http.Connection.RemoteIpAddress;
                // A missing remote address counts as non-loopback and is rejected, so over HTTP
                // only local loopback callers can set the password.
                if (ip is null || !System.Net.IPAddress.IsLoopback(ip))
                    throw new ValidationException("Inserire la password per app dal PC server, collegato a localhost, oppure tramite HTTPS.");
            }
            return store.Save(request, ctx.RequirePrincipal(), ctx.Actor);
        }).RequireOperator(Permission.SupplierPriceListsManage);

        // Runs the mail check with the request's cancellation token, so a client disconnect can
        // stop it.
        g.MapPost("/mail/check", async (SupplierMailService mail, RequestContext ctx, CancellationToken ct) =>
                await mail.Check(ctx.RequirePrincipal(), ct))
         .RequireOperator(Permission.SupplierPriceListsManage);
    }
}
