/*
 * Maps the routes under /vodafone-business for browsing catalog data, listing and inspecting
 * imports, downloading an import's PDF, uploading a new PDF and activating an import. Every route
 * needs the TelecomEdit permission and passes the caller's principal to VodafoneBusinessStore.
 * Upload adds an admin-only check and decodes the base64 PDF before handing the bytes to the
 * store.
 */
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;
using BelviNex.Core.Contracts;

namespace BelviNex.Server.Endpoints;

public static class VodafoneBusinessEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        var group = api.MapGroup("/vodafone-business");
        EndpointAuth.RequireOperator(group.MapGet("/catalog", (
            VodafoneBusinessStore store, RequestContext ctx) => store.Catalog(ctx.RequirePrincipal())),
            Permission.TelecomEdit);
        EndpointAuth.RequireOperator(group.MapGet("/imports", (
            VodafoneBusinessStore store, RequestContext ctx) => store.Imports(ctx.RequirePrincipal())),
            Permission.TelecomEdit);
        EndpointAuth.RequireOperator(group.MapGet("/imports/{id:long}", (
            long id, VodafoneBusinessStore store, RequestContext ctx)
            => store.Detail(id, ctx.RequirePrincipal())), Permission.TelecomEdit);
        // The store's document content is sent as application/pdf with a fixed download file name,
        // whatever name the file was uploaded under.
        EndpointAuth.RequireOperator(group.MapGet("/imports/{id:long}/document", (
            long id, VodafoneBusinessStore store, RequestContext ctx) => Results.File(
                store.Document(id, ctx.RequirePrincipal()), "application/pdf", "vodafone-business.pdf")),
            Permission.TelecomEdit);
        EndpointAuth.RequireOperator(group.MapPost("/upload", (
            BusinessUploadRequest request, VodafoneBusinessStore store, RequestContext ctx) =>
        {
            if (!ctx.RequirePrincipal().IsAdmin)
                throw new ForbiddenException("Importazione riservata all'amministratore.");
            // The base64 text length is capped before decoding, so an oversized upload is refused
            // without allocating its decoded bytes.
            if (string.IsNullOrWhiteSpace(request.Base64) || request.Base64.Length > 22_369_624)
                throw new ValidationException("PDF mancante o troppo grande.");
            byte[] bytes;
            // Invalid base64 raises FormatException, which becomes a validation error rather than
            // a server error.
            try { bytes = Convert.FromBase64String(request.Base64); }
            catch (FormatException) { throw new ValidationException("Contenuto PDF non valido."); }
            // When the client sends no file name, a default PDF name is recorded with the import.
            return store.Import(request.FileName ?? "listino-business.pdf", bytes, ctx.RequirePrincipal(), ctx.Actor);
        }), Permission.TelecomEdit);
        EndpointAuth.RequireOperator(group.MapPost("/imports/{id:long}/activate", (
            long id, BusinessActivationRequest request, VodafoneBusinessStore store, RequestContext ctx)
            => store.Activate(id, request, ctx.RequirePrincipal(), ctx.Actor)), Permission.TelecomEdit);
    }
}
