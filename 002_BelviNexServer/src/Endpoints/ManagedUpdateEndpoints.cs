/*
 * Maps the /updates routes: operators list, upload, assign and withdraw update releases kept by
 * ManagedUpdateStore, while terminals read their assigned manifest, download the package and claim
 * a server update. An uploaded body is streamed into a temporary .part file in the updates folder,
 * checked for size, leading signature and SHA-256, then renamed to its lowercase hash plus .msi
 * before the release is registered. Both the manifest and the download resolve the release through
 * ForTerminal with the running server version. A package is therefore served only while the store
 * still assigns that release to the asking terminal.
 */
using System.Security.Cryptography;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;

namespace BelviNex.Server.Endpoints;

/// <summary>Flotta aggiornamenti gestiti, canale terminale e claim manuale del server.</summary>
public static class ManagedUpdateEndpoints
{
    /// <summary>
    /// Upload, download and temporary files all use this one folder under the data directory, so
    /// the handlers must agree on it.
    /// </summary>
    private static string Folder(ServerOptions o)
        => Path.Combine(o.DataDirectory, "updates");

    /// <summary>
    /// Returns null when the store assigns nothing for this terminal and component. Otherwise the
    /// URL carries the release id and component, so the download handler can resolve the same
    /// assignment again.
    /// </summary>
    public static ClientUpdateManifest? Manifest(ManagedUpdateStore store, long terminalId, string component)
    {
        var assigned = store.ForTerminal(terminalId, component, ServerInfo.Version);
        if (assigned is null)
            return null;

        return new ClientUpdateManifest(
            assigned.Value.Release.Version,
            $"api/v1/updates/packages/{assigned.Value.Release.Id}?component={component}",
            assigned.Value.Release.Sha256,
            assigned.Value.Release.Notes,
            assigned.Value.Release.MinimumServerVersion,
            false,
            assigned.Value.Release.Id,
            assigned.Value.Release.SizeBytes,
            component);
    }

    public static void Map(RouteGroupBuilder api)
    {
        var g = api.MapGroup("/updates");
        g.MapGet("/releases", (ManagedUpdateStore store, RequestContext ctx)
            => Results.Ok(store.List(ctx.RequirePrincipal()))).RequireOperator();

        g.MapGet("/targets", (ManagedUpdateStore store, RequestContext ctx)
            => Results.Ok(store.Targets(ctx.RequirePrincipal()))).RequireOperator();

        g.MapPut("/releases", async (
            [Microsoft.AspNetCore.Mvc.FromQuery] string version,
            [Microsoft.AspNetCore.Mvc.FromQuery] string sha256,
            [Microsoft.AspNetCore.Mvc.FromQuery] string minimumServerVersion,
            [Microsoft.AspNetCore.Mvc.FromQuery] string notes,
            HttpRequest request,
            ManagedUpdateStore store,
            ServerOptions options,
            RequestContext ctx,
            CancellationToken ct) =>
        {
            ManagedUpdateStore.RequireAdmin(ctx.RequirePrincipal());
            ManagedUpdateStore.ParseVersion(version);
            ManagedUpdateStore.ParseVersion(minimumServerVersion);
            // The hash must be exactly 64 hex characters and Content-Length must lie between 8 and
            // MaximumBytes; a missing length fails the pattern as well. The lower bound of 8
            // ensures that the header read below has enough bytes.
            if (sha256.Length != 64 || !sha256.All(Uri.IsHexDigit) || request.ContentLength is not (>= 8 and <= ManagedUpdateStore.MaximumBytes))
                throw new ValidationException("Dimensione o SHA-256 del pacchetto non validi.");

            // Raises the per-request body cap to MaximumBytes when the feature is still writable,
            // so a package the server would otherwise refuse as too large can be received.
            var maximumBody = request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
            if (maximumBody is { IsReadOnly: false })
                maximumBody.MaxRequestBodySize = ManagedUpdateStore.MaximumBytes;

            Directory.CreateDirectory(Folder(options));
            // A random name keeps concurrent uploads apart, and CreateNew fails rather than
            // overwrite an existing file.
            var temporary = Path.Combine(Folder(options), Guid.NewGuid().ToString() + ".part");
            try
            {
                long total = 0;
                await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[64 * 1024];
                    int n;
                    while ((n = await request.Body.ReadAsync(buffer, ct)) > 0)
                    {
                        total += n;
                        // Bytes are counted as they arrive, so a body longer than declared is
                        // stopped as soon as it passes MaximumBytes.
                        if (total > ManagedUpdateStore.MaximumBytes)
                            throw new ValidationException("Pacchetto troppo grande.");
                        await output.WriteAsync(buffer.AsMemory(0, n), ct);
                    }
                }
                // A body shorter than Content-Length is rejected, and the finally block then
                // deletes the partial file.
                if (total != request.ContentLength)
                    throw new ValidationException("Download incompleto.");

                await using (var validation = File.OpenRead(temporary))
                {
                    Span<byte> header = stackalloc byte[8];
                    validation.ReadExactly(header);
                    // The first eight bytes must match this fixed signature, otherwise the upload
                    // is refused before hashing.
                    if (!header.SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }))
                        throw new ValidationException("Formato MSI non riconosciuto.");

                    // Rewinds so that the hash covers the whole file, header included.
                    validation.Position = 0;
                    var computed = Convert.ToHexString(await SHA256.HashDataAsync(validation, ct));
                    if (!computed.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                        throw new ValidationException("Impronta del pacchetto diversa da quella dichiarata.");
                }

                // Naming by lowercase hash makes identical content land on the same file, which is
                // overwritten. The move happens before Register, so a release is recorded only
                // once its file is in place.
                var destination = Path.Combine(Folder(options), sha256.ToLowerInvariant() + ".msi");
                File.Move(temporary, destination, overwrite: true);
                return Results.Ok(store.Register(
                    version,
                    sha256,
                    total,
                    notes,
                    minimumServerVersion,
                    ctx.RequirePrincipal(),
                    ctx.Actor));
            }
            finally
            {
                // After a successful move the temporary path no longer exists, so this only
                // removes leftovers of failed uploads.
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
        }).RequireOperator();

        g.MapPost("/releases/{id:long}/assign", (long id, UpdateRolloutRequest request, ManagedUpdateStore store, RequestContext ctx) =>
        {
            store.Assign(id, request, ctx.RequirePrincipal(), ctx.Actor);
            return Results.NoContent();
        }).RequireOperator();
        g.MapPost("/releases/{id:long}/withdraw", (long id, ManagedUpdateStore store, RequestContext ctx) =>
        {
            store.Withdraw(id, ctx.RequirePrincipal(), ctx.Actor);
            return Results.NoContent();
        }).RequireOperator();

        // When nothing is assigned, the reply carries the current server version, no URL and
        // component "client" whatever the query asked for.
        g.MapGet("/assigned", (string? component, ManagedUpdateStore store, RequestContext ctx) =>
            Results.Ok(Manifest(store, ctx.Terminal.Id, component ?? "client") ?? new ClientUpdateManifest(
                ServerInfo.Version,
                null,
                null,
                "Nessun pacchetto assegnato compatibile.",
                ServerInfo.Version,
                false,
                null,
                null,
                "client"))).RequireTerminal();

        g.MapGet("/packages/{id:long}", (long id, string? component, ManagedUpdateStore store, ServerOptions options, RequestContext ctx) =>
        {
            var assigned = store.ForTerminal(ctx.Terminal.Id, component ?? "client", ServerInfo.Version);
            // The assignment is resolved again instead of trusting the id, so a terminal can fetch
            // only the release the store currently assigns to it.
            if (assigned is null || assigned.Value.Release.Id != id)
                throw new ForbiddenException("Pacchetto non assegnato o ritirato.");
            var path = Path.Combine(Folder(options), assigned.Value.Release.Sha256 + ".msi");
            if (!File.Exists(path))
                throw new NotFoundException("Pacchetto non disponibile.");
            // Range processing lets a client resume an interrupted download.
            return Results.File(path, "application/x-msi", "BelviNex-" + assigned.Value.Release.Version + ".msi", enableRangeProcessing: true);
        }).RequireTerminal();

        g.MapPost("/server-claim", (
            ManagedUpdateReportRequest request,
            ManagedUpdateStore store,
            UpdateMaintenanceGate gate,
            ServerOptions options,
            RequestContext ctx) =>
        {
            // Only a terminal assigned a server release, reporting the state "installing" for
            // exactly that release, may claim it.
            var assigned = store.ForTerminal(ctx.Terminal.Id, "server", ServerInfo.Version);
            if (assigned is null
                || assigned.Value.Release.Id != request.ReleaseId
                || request.State != "installing")
                throw new ForbiddenException("Aggiornamento server non assegnato.");

            // The gate is acquired before the report is stored and released again if storing
            // throws. On success it stays held for this terminal, and the reply gives the data
            // directory and database path.
            gate.Acquire(ctx.Terminal.Id);
            try
            {
                store.Report(ctx.Terminal.Id, request);
            }
            catch
            {
                gate.Release(ctx.Terminal.Id);
                throw;
            }
            return Results.Ok(new
            {
                MaintenanceRoot = options.DataDirectory,
                options.DatabasePath
            });
        }).RequireTerminal();
    }
}
