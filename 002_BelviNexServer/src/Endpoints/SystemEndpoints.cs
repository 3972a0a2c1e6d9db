/*
 * Registers the server's system HTTP endpoints on the given route group: a per-site dashboard
 * summary, change polling and a server-sent-events change stream, diagnostics status and event
 * logging, binary attachment upload, listing and download, and the client update manifest. Each
 * handler is wrapped by EndpointAuth.RequireOperator or RequireTerminal, some with an extra
 * permission, and gets its stores, options and RequestContext by injection. The principal from
 * RequestContext picks the site and gates permission-dependent fields and alerts. Every attachment
 * route calls AttachmentAccess, which hands the check to SystemStore.
 */
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;

namespace BelviNex.Server.Endpoints;

public static class SystemEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        EndpointAuth.RequireOperator(api.MapGet("/dashboard", (string? siteCode, SalesStore sales, RepairStore repairs,
                StockStore stock, OrganizationStore organization, ChatStore chat, AdminStore admin,
                SystemStore system, RequestContext ctx, IClock clock) =>
            {
                var p = ctx.RequirePrincipal();
                // A siteCode query value overrides the principal's own site, and RequireSite runs
                // after the fallback, so even the default site is checked.
                var site = siteCode ?? p.SiteCode;
                p.RequireSite(site);
                var today = Iso.Today(clock);
                var (salesCount, salesTotal, cash, cards) = sales.DayTotals(site, today);
                var (open, ready, late) = repairs.Counters(site, today);
                // Only the pending-terminal count is used here; the total is discarded.
                var (_, pending) = system.TerminalCounts();
                var alerts = new List<string>();
                if (pending > 0 && p.Has(Permission.TerminalsManage)) alerts.Add($"{pending} postazioni in attesa di approvazione.");
                if (late > 0) alerts.Add($"{late} riparazioni con consegna prevista entro oggi.");
                var low = stock.LowStockCount(site);
                if (low > 0) alerts.Add($"{low} articoli sotto scorta minima.");
                // AdminStore is queried only with the AdminArea permission. Otherwise the
                // count stays 0 and no alert is added.
                var adminOpen = p.Has(Permission.AdminArea) ? admin.PendingCount(p) : 0;
                if (adminOpen > 0) alerts.Add($"{adminOpen} scadenze amministrative entro 7 giorni.");
                // Each recent list holds up to 8 entries. The pending figure is zeroed for callers
                // without TerminalsManage, matching the alert rule above.
                return Results.Ok(new DashboardDto(site, today, salesCount, salesTotal, cash, cards, open, ready, late, low,
                    p.Has(Permission.TerminalsManage) ? pending : 0, chat.UnreadCount(p), adminOpen,
                    sales.Recent(site, 8), repairs.Recent(site, 8), alerts));
            }));

        // A missing since reads from sequence 0, and one call returns at most 500 changes.
        EndpointAuth.RequireTerminal(api.MapGet("/changes", (long? since, SystemStore system) =>
            Results.Ok(system.ChangesSince(since ?? 0, 500))));

        // SSE stream per change-notifications real-time.
        // Long-lived con heartbeat 25s + auto-flush dei change event via ChangeBroadcaster.
        EndpointAuth.RequireTerminal(api.MapGet("/changes/stream",
            async (HttpContext http, ChangeBroadcaster broadcaster, SystemStore system, CancellationToken cancellationToken) =>
            {
                // Disabilita buffering di Kestrel e degli intermediari.
                http.Response.Headers.ContentType = "text/event-stream";
                http.Response.Headers.CacheControl = "no-store";
                http.Response.Headers["X-Accel-Buffering"] = "no";

                // Subscribe returns an id and a channel reader. The finally block releases that id
                // on every exit, including cancellation and write errors.
                var (id, reader) = broadcaster.Subscribe();
                try
                {
                    // Hello event con current seq (utile al client per sapere che il canale e' up
                    // e per eventuale reconciliation contro changes endpoint).
                    await http.Response.WriteAsync(
                        $"event: hello\ndata: {System.Text.Json.JsonSerializer.Serialize(new { seq = system.LastChangeSeq(), serverVersion = ServerInfo.Version }, Json.Options)}\n\n",
                        cancellationToken);
                    // Flushing here sends the hello frame at once instead of waiting for the first
                    // change or heartbeat.
                    await http.Response.Body.FlushAsync(cancellationToken);

                    // One read task stays pending across loops. When the 25 s delay wins, the
                    // same read is awaited again on the next pass; a new ReadAsync is started
                    // only after the previous one has delivered its event.
                    var readTask = reader.ReadAsync(cancellationToken).AsTask();
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        // The delay shares the request token. After a disconnect, the loop
                        // condition or the cancelled write below raises
                        // OperationCanceledException, which the catch handles.
                        var winner = await Task.WhenAny(readTask, Task.Delay(TimeSpan.FromSeconds(25), cancellationToken));

                        if (winner == readTask)
                        {
                            var evt = await readTask;
                            // The next read is started before writing, so exactly one read is
                            // outstanding on every pass.
                            readTask = reader.ReadAsync(cancellationToken).AsTask();
                            // The SSE id field carries the change sequence, and the blank line
                            // ends the event frame.
                            await http.Response.WriteAsync(
                                $"event: change\nid: {evt.Seq}\ndata: {System.Text.Json.JsonSerializer.Serialize(evt, Json.Options)}\n\n",
                                cancellationToken);
                        }
                        else
                        {
                            // Heartbeat: keep-alive per NAT/proxy.
                            await http.Response.WriteAsync(": keep-alive\n\n", cancellationToken);
                        }
                        // Every event or heartbeat is flushed on its own so clients see it without
                        // delay.
                        await http.Response.Body.FlushAsync(cancellationToken);
                    }
                }
                catch (OperationCanceledException) { /* client disconnect, normal */ }
                finally
                {
                    broadcaster.Unsubscribe(id);
                }
            }));

        // Diagnostica: stato server and log eventi.
        var diag = api.MapGroup("/diagnostics");
        // Uptime is the whole seconds between clock.UtcNow and ServerInfo.StartedAt, e.g. started
        // 10:00:00 and now 10:01:30 gives 90. Open repairs count only the caller's own site. The
        // last 30 warn events are included only with SettingsEdit; otherwise an empty list is
        // returned.
        EndpointAuth.RequireOperator(diag.MapGet("/status", (SystemStore system, OrganizationStore organization,
                RepairStore repairs, ServerOptions options, IClock clock, RequestContext ctx) =>
            {
                var p = ctx.RequirePrincipal();
                var (total, pendingTerminals) = system.TerminalCounts();
                var (openRepairs, _, _) = repairs.Counters(p.SiteCode, Iso.Today(clock));
                // The backup timestamp is passed on even when null, while a missing import
                // reference date becomes an empty string.
                var lastBackup = system.Setting<string>("backup.last_at");
                return Results.Ok(new ServerStatusDto(ServerInfo.Version, Iso.Format(ServerInfo.StartedAt),
                    (long)(clock.UtcNow - ServerInfo.StartedAt).TotalSeconds,
                    Environment.MachineName, options.DatabasePath, system.DatabaseSize(), system.SchemaVersion(),
                    total, pendingTerminals, organization.ActiveSessions(), openRepairs,
                    Iso.Now(clock), p.Has(Permission.SettingsEdit) ? system.RecentEvents(30, "warn") : [],
                    system.Setting<string>("import.reference_date") ?? "", lastBackup));
            }));

        // Unlike the POST below, reading the event log needs SettingsEdit on top of operator auth.
        // The limit defaults to 200, and a null level is passed straight to RecentEvents.
        EndpointAuth.RequireOperator(diag.MapGet("/events", (int? limit, string? level, SystemStore system) =>
            Results.Ok(system.RecentEvents(limit ?? 200, level))), Permission.SettingsEdit);

        // Un terminale puo' segnalare eventi al server, senza richiedere staff.
        EndpointAuth.RequireTerminal(diag.MapPost("/events", (ClientDiagnosticRequest request,
                SystemStore system, RequestContext ctx) =>
            {
                // Only the four known levels pass through. Anything else, including null or
                // "debug", is logged as "warn".
                var level = request.Level is "info" or "warn" or "error" or "fatal" ? request.Level : "warn";
                // The area is always prefixed with "client:", and a blank area becomes
                // "client:generale". Terminal and operator ids may be null because no staff login
                // is required. Details longer than 4000 characters are cut to their first 4000 and
                // wrapped in an object under property d.
                system.Log(level, "client:" + (string.IsNullOrWhiteSpace(request.Area) ? "generale" : request.Area),
                    request.Code, request.Message, ctx.Terminal?.Id, ctx.Principal?.OperatorId,
                    request.DetailsJson == null ? null : new
                    {
                        d = request.DetailsJson.Length > 4000 ? request.DetailsJson[..4000] : request.DetailsJson,
                    });
                return Results.Accepted();
            }));

        // Allegati binari: stream su disco, mai in memoria.
        var attachments = api.MapGroup("/attachments");

        // Upload: PUT ?refType=&refId=&fileName=  body = bytes.
        EndpointAuth.RequireOperator(attachments.MapPut("", async (HttpRequest http, string refType, long refId,
                string fileName, SystemStore system, ServerOptions options, RequestContext ctx, IServiceProvider services) =>
            {
                // The access check runs first, with the refType and refId exactly as sent, before
                // the type whitelist below.
                AttachmentAccess.Require(ctx.RequirePrincipal(), refType, refId, services);
                // refType becomes a directory name further down, so only these six fixed values
                // reach Path.Combine.
                if (refType is not ("repair" or "energy_case" or "chat" or "admin_payment" or "telecom_case" or "customer"))
                {
                    throw new ValidationException("Tipo di riferimento allegato non valido.");
                }
                // GetFileName drops any directory part before invalid characters are removed, e.g.
                // "docs/report.pdf" becomes "report.pdf". A name left empty or blank is rejected.
                var safeName = string.Concat(Path.GetFileName(fileName).Where(ch => !Path.GetInvalidFileNameChars().Contains(ch)));
                if (string.IsNullOrWhiteSpace(safeName))
                {
                    throw new ValidationException("Nome file non valido.");
                }
                // Files are laid out as AttachmentsDirectory/refType/refId/. CreateDirectory does
                // nothing if the folder already exists.
                var dir = Path.Combine(options.AttachmentsDirectory, refType, refId.ToString());
                Directory.CreateDirectory(dir);
                // The stored name is a UTC timestamp, a GUID and the original extension, so two
                // uploads of the same name never collide. The cleaned original name is kept only
                // in the database row.
                var stored = Path.Combine(dir, DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss") +
                    "-" + Guid.NewGuid().ToString("N") + Path.GetExtension(safeName));
                // Stream + sha256 in single-pass: niente MemoryStream intermedio, niente doppia read.
                long size;
                string sha;
                await using (var file = File.Create(stored))
                using (var hasher = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256))
                {
                    // Each chunk of up to 81920 bytes is written to disk and fed to the hash in
                    // the same pass, so the body is read only once.
                    var buffer = new byte[81920];
                    size = 0;
                    int read;
                    while ((read = await http.Body.ReadAsync(buffer)) > 0)
                    {
                        await file.WriteAsync(buffer.AsMemory(0, read));
                        hasher.AppendData(buffer, 0, read);
                        size += read;
                    }
                    // The hash is SHA-256 as 64 lowercase hex characters.
                    sha = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
                }
                // This check comes after the using block has closed the file, so an empty upload's
                // file can be deleted before the error is thrown.
                if (size == 0)
                {
                    File.Delete(stored);
                    throw new ValidationException("File vuoto.");
                }
                // The content type is taken from the request header and may be null. ctx.Actor is
                // recorded as the uploader.
                var saved = system.SaveAttachment(refType, refId, safeName, http.ContentType, size, sha, stored, ctx.Actor);
                // Created is returned with an empty location, and the new id is only in the body.
                return Results.Created("", new AttachmentDto(saved.Id, saved.RefType, saved.RefId, saved.FileName, saved.ContentType,
                    saved.SizeBytes, saved.Sha256, saved.CreatedAt));
            }));

        // Listing applies the same access check as upload, for the requested refType and refId.
        EndpointAuth.RequireOperator(attachments.MapGet("", (string refType, long refId, SystemStore system,
            RequestContext ctx, IServiceProvider services) =>
        {
            AttachmentAccess.Require(ctx.RequirePrincipal(), refType, refId, services);
            return Results.Ok(system.Attachments(refType, refId));
        }));

        EndpointAuth.RequireOperator(attachments.MapGet("/{id:long}", (long id, SystemStore system, RequestContext ctx, IServiceProvider services) =>
        {
            // The row is loaded first because the access check needs the refType and refId stored
            // with it.
            var attachment = system.Attachment(id) ?? throw new NotFoundException("Allegato non trovato.");
            AttachmentAccess.Require(ctx.RequirePrincipal(), attachment.RefType, attachment.RefId, services);
            // A database row whose file is gone from disk gives its own not-found message.
            if (!File.Exists(attachment.StoredPath))
            {
                throw new NotFoundException("File dell'allegato non presente sul server.");
            }
            // A null content type is served as application/octet-stream, and the stored original
            // name is used as the download file name.
            return Results.File(attachment.StoredPath, attachment.ContentType ?? "application/octet-stream", attachment.FileName);
        }));

        // Aggiornamenti client gestiti dal server: un terminale approvato puo'
        // controllare e scaricare il pacchetto pubblicato da ADMIN.
        EndpointAuth.RequireTerminal(api.MapGet("/updates/client", (ServerOptions options,
            ManagedUpdateStore updates, RequestContext ctx) =>
        {
            // A managed update published for this terminal comes first, then the manifest file
            // named in options, then a built-in "no update" manifest. A file that deserializes to
            // null also falls through to that last case.
            var managed = ManagedUpdateEndpoints.Manifest(updates, ctx.Terminal!.Id, "client");
            if (managed != null) return Results.Ok(managed);
            if (options.ClientUpdateManifestPath != null && File.Exists(options.ClientUpdateManifestPath))
            {
                var manifest = Json.Deserialize<ClientUpdateManifest>(File.ReadAllText(options.ClientUpdateManifestPath));
                if (manifest != null) return Results.Ok(manifest);
            }
            // Nessun pacchetto pubblicato: nessun aggiornamento (non e' un errore).
            return Results.Ok(new ClientUpdateManifest(ServerInfo.Version, null, null,
                "Nessun aggiornamento pubblicato dal server.", "0.1.0", false));
        }));
    }
}

public static class AttachmentAccess
{
    /// <summary>
    /// SystemStore is resolved from the request's service provider. Since this method returns
    /// nothing, access is denied only through an exception from RequireAttachmentAccess.
    /// </summary>
    public static void Require(BelviNex.Core.Security.Principal principal, string refType, long refId, IServiceProvider services)
    {
        services.GetRequiredService<SystemStore>().RequireAttachmentAccess(refType, refId, principal);
    }
}
