/*
 * Maps the update routes under /updates, split into terminal routes and administrator routes.
 * Terminal routes read the caller's own terminal id from the request context, fetch its
 * assignment, download release packages and report install outcomes. Administrator routes manage
 * releases, the feed, assignments, rollouts and targets. Each administrator route needs the
 * SettingsEdit permission and also passes through Admin, which rejects non-admin principals and
 * returns the principal that is then passed to the hub or store as the acting user. Admin runs
 * inside each handler before any work is done.
 */
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelviNex.Server.Endpoints;

public static class UpdateEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        var group = api.MapGroup("/updates");

        // ---- Endpoint dei terminali -------------------------------------
        EndpointAuth.RequireTerminal(group.MapGet("/assignment",
            (UpdateHubService hub, RequestContext ctx) =>
                Results.Ok(hub.AssignmentFor(ctx.Terminal.Id))));

        // A null package path from the store and a path whose file is missing on disk both end in
        // a 404, with different messages.
        EndpointAuth.RequireTerminal(group.MapGet("/releases/{version}/package",
            (string version, UpdateStore store, RequestContext ctx) =>
            {
                var path = store.PackagePath(version)
                    ?? throw new NotFoundException("Release non disponibile sul server.");
                if (!File.Exists(path))
                    throw new NotFoundException("Pacchetto non presente sul server.");
                // With range processing enabled the client can send Range headers, so an
                // interrupted download of a large package can be resumed instead of restarted.
                return Results.File(path, "application/octet-stream",
                    Path.GetFileName(path), enableRangeProcessing: true);
            }));

        // Accepts two report formats told apart by which identity field is present, so the body is
        // taken as raw JSON first and deserialized only after that check.
        EndpointAuth.RequireTerminal(group.MapPost("/report", (
            JsonElement body, UpdateStore store, ManagedUpdateStore legacy,
            UpdateMaintenanceGate gate, RequestContext ctx) =>
        {
            if (body.ValueKind != JsonValueKind.Object)
                throw new ValidationException("Rapporto aggiornamento non valido.");
            try
            {
                var hasRelease = body.TryGetProperty("releaseId", out _);
                var hasVersion = body.TryGetProperty("releaseVersion", out _);
                // Presence alone decides the format, so a field sent with a null value still
                // counts. Sending both fields, or neither, is rejected.
                if (hasRelease == hasVersion)
                    throw new ValidationException(
                        "Indicare una sola identità del rilascio: releaseId oppure releaseVersion.");
                // A releaseVersion report goes to UpdateStore and its result is returned with 200.
                // A releaseId report goes to the legacy store below and gets 204 with no body.
                if (hasVersion)
                {
                    var report = body.Deserialize<UpdateReportRequest>(
                        new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
                    return Results.Ok(store.Report(ctx.Terminal.Id, report));
                }
                var legacyReport = body.Deserialize<ManagedUpdateReportRequest>(
                    new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
                legacy.Report(ctx.Terminal.Id, legacyReport);
                // A failed legacy report also releases the maintenance gate held for this
                // terminal. Other states leave the gate unchanged.
                if (legacyReport.State == "failed")
                    gate.Release(ctx.Terminal.Id);
                return Results.NoContent();
            }
            catch (JsonException)
            {
                throw new ValidationException("Rapporto aggiornamento non valido.");
            }
        }));

        // ---- Endpoint dell'amministratore --------------------------------
        EndpointAuth.RequireOperator(group.MapGet("", (
            UpdateHubService hub, RequestContext ctx) =>
        {
            Admin(ctx);
            return Results.Ok(hub.Overview());
        }), Permission.SettingsEdit);

        EndpointAuth.RequireOperator(group.MapGet("/releases/{version}/manifest",
            (string version, UpdateStore store, RequestContext ctx) =>
            {
                Admin(ctx);
                return Results.Ok(store.Manifest(version)
                    ?? throw new NotFoundException("Release non trovata."));
            }), Permission.SettingsEdit);

        EndpointAuth.RequireOperator(group.MapPost("/releases/import", async (
            HttpRequest request, UpdateHubService hub, RequestContext ctx, CancellationToken ct) =>
        {
            var principal = Admin(ctx);
            // The manifest and the package both arrive as files of one multipart form, so any
            // other content type is refused before the body is read.
            if (!request.HasFormContentType)
                throw new ValidationException(
                    "Inviare manifest (release.json) e pacchetto (.msi) come form multipart.");
            // Tetto alla dimensione dell'upload.
            const long MaxTransferBytes = 400L * 1024 * 1024;
            // Raises this request's body size cap to 400 MiB (400 × 1024 × 1024 bytes). The
            // feature is skipped when it is absent or read-only, which it becomes once the body
            // has started to be read.
            var limit = request.HttpContext.Features.Get<
                Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
            if (limit is not null && !limit.IsReadOnly)
                limit.MaxRequestBodySize = MaxTransferBytes;
            // The same cap is passed to form parsing as well, because multipart parsing applies
            // its own separate length limit.
            var form = await request.ReadFormAsync(
                new Microsoft.AspNetCore.Http.Features.FormOptions
                    { MultipartBodyLengthLimit = MaxTransferBytes }, ct);
            var manifestFile = form.Files.GetFile("manifest")
                ?? throw new ValidationException("Manca il file del manifest (campo «manifest»).");
            var packageFile = form.Files.GetFile("package")
                ?? throw new ValidationException("Manca il pacchetto MSI (campo «package»).");
            // The manifest is read completely into a string. The package stays a stream and is
            // disposed only after ImportAsync has finished with it.
            string manifestJson;
            using (var reader = new StreamReader(manifestFile.OpenReadStream()))
                manifestJson = await reader.ReadToEndAsync(ct);
            await using var package = packageFile.OpenReadStream();
            var release = await hub.ImportAsync(manifestJson, package, principal, ct);
            return Results.Created("", release);
        }), Permission.SettingsEdit);

        EndpointAuth.RequireOperator(group.MapPost("/releases/import-url", async (
            UpdateImportRequest body, UpdateHubService hub,
            RequestContext ctx, CancellationToken ct) =>
        {
            var principal = Admin(ctx);
            // ManifestUrl takes precedence over Url. The request is rejected only when both are
            // null.
            var manifestUrl = body.ManifestUrl ?? body.Url
                ?? throw new ValidationException("Indicare l'indirizzo del manifest.");
            var release = await hub.ImportFromUrlAsync(manifestUrl, principal, ct);
            return Results.Created("", release);
        }), Permission.SettingsEdit);

        EndpointAuth.RequireOperator(group.MapPost("/releases/{version}/withdraw",
            (string version, UpdateStore store, RequestContext ctx) =>
            {
                store.WithdrawRelease(version, Admin(ctx));
                return Results.Ok(new { ok = true });
            }), Permission.SettingsEdit);

        EndpointAuth.RequireOperator(group.MapPut("/feed", (
            UpdateFeedSettingsRequest body, UpdateHubService hub, RequestContext ctx) =>
        {
            hub.SaveFeed(body, Admin(ctx), ctx.Actor);
            return Results.Ok(hub.Overview());
        }), Permission.SettingsEdit);

        EndpointAuth.RequireOperator(group.MapPost("/assign", (
            UpdateAssignRequest body, UpdateStore store, RequestContext ctx) =>
            Results.Created("", store.Assign(body, Admin(ctx)))),
            Permission.SettingsEdit);

        // includeServer is optional and treated as false when it is not supplied.
        EndpointAuth.RequireOperator(group.MapPost("/rollouts/{id:long}/advance",
            (long id, bool? includeServer, UpdateStore store, RequestContext ctx) =>
                Results.Ok(store.AdvanceRollout(id, includeServer ?? false, Admin(ctx)))),
            Permission.SettingsEdit);

        EndpointAuth.RequireOperator(group.MapPost("/rollouts/{id:long}/stop",
            (long id, UpdateStore store, RequestContext ctx) =>
            {
                store.StopRollout(id, Admin(ctx));
                return Results.Ok(new { ok = true });
            }), Permission.SettingsEdit);

        EndpointAuth.RequireOperator(group.MapPost("/targets/{id:long}/cancel",
            (long id, UpdateStore store, RequestContext ctx) =>
            {
                store.CancelTarget(id, Admin(ctx));
                return Results.Ok(new { ok = true });
            }), Permission.SettingsEdit);

        EndpointAuth.RequireOperator(group.MapPost("/targets/{id:long}/defer",
            (long id, int? minutes, UpdateStore store, RequestContext ctx) =>
            {
                // When no minutes value is given the target is deferred by 60 minutes.
                store.DeferTarget(id, minutes ?? 60, Admin(ctx));
                return Results.Ok(new { ok = true });
            }), Permission.SettingsEdit);

        EndpointAuth.RequireOperator(group.MapPost("/server/check", (
            ServerUpdateAgent agent, RequestContext ctx) =>
        {
            Admin(ctx);
            // Runs one check pass of the server update agent within the request and returns its
            // result directly.
            return Results.Ok(new { result = agent.TickOnce() });
        }), Permission.SettingsEdit);
    }

    /// <summary>
    /// Requires an authenticated principal with the admin flag. This is on top of the SettingsEdit
    /// permission checked by RequireOperator.
    /// </summary>
    private static Principal Admin(RequestContext ctx)
    {
        var p = ctx.RequirePrincipal();
        if (!p.IsAdmin)
            throw new ForbiddenException("Gli aggiornamenti sono riservati all'amministratore.");
        return p;
    }
}
