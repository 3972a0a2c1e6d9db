using System.Net;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Options;

namespace BelviNex.Server.Services
{
    /// <summary>
    /// Middleware that resolves who the caller is (<see cref="RequestContext.Ip"/>), which
    /// terminal requested (<c>X-Terminal-Token</c>: only an approved terminal's token is honoured)
    /// and, for values carrying an operator token (<c>Authorization: Bearer</c>),
    /// the active session with the effective permission set. Explicit endpoint filters then decide
    /// what is required: a valid operator token alone is <b>not</b> permission to use the system, and
    /// a session opened on a terminal is only valid for <i>that</i> terminal.
    /// </summary>
    public sealed class RequestContextMiddleware(RequestDelegate next, OrganizationStore organization)
    {
        public async Task InvokeAsync(HttpContext context, RequestContext requestContext)
        {
            requestContext.Ip = context.Connection.RemoteIpAddress?.ToString();

            // Soft compatibility gate: an outdated release cannot take (or resume) a work session,
            // but it can still handshake, ask for / download the update and see its own status.
            var clientVersion = context.Request.Headers["X-Client-Version"].FirstOrDefault();
            var path = context.Request.Path.Value ?? "";
            // The gate applies only when the header is present and its release part parses as a
            // Version; clients that send no header, or one that does not parse, are let through.
            if (!string.IsNullOrEmpty(clientVersion)
                && path.StartsWith("/api/v1/", StringComparison.Ordinal)
                && !path.StartsWith("/api/v1/updates", StringComparison.Ordinal) && !path.StartsWith("/api/v1/pairing", StringComparison.Ordinal)
                && !path.StartsWith("/api/v1/health", StringComparison.Ordinal) && !path.StartsWith("/api/v1/version", StringComparison.Ordinal)
                && Version.TryParse(clientVersion.Split('-', '+')[0], out _)
                && ReleaseSigning.Compare(clientVersion, ServerInfo.MinimumClientVersion) < 0)
            {
                context.Response.StatusCode = StatusCodes.Status426UpgradeRequired;
                await context.Response.WriteAsJsonAsync(new
                {
                    error = $"Versione della postazione {clientVersion} non più supportata da questo server "
                        + $"({ServerInfo.Version}): serve almeno la {ServerInfo.MinimumClientVersion}. "
                        + "L'aggiornamento assegnato viene scaricato automaticamente.",
                    code = "client_too_old",
                    minClientVersion = ServerInfo.MinimumClientVersion,
                    serverVersion = ServerInfo.Version,
                });
                return;
            }

            var terminalToken = context.Request.Headers["X-Terminal-Token"].FirstOrDefault();
            if (!string.IsNullOrEmpty(terminalToken))
            {
                // An unknown token leaves Terminal null; a known but pending or revoked terminal
                // is still attached so the filters can report its exact status.
                var terminal = organization.TerminalByToken(terminalToken);
                if (terminal is not null)
                {
                    requestContext.Terminal = terminal;
                    // Only approved terminals have their last-seen version and IP recorded.
                    if (terminal.Status == "approved")
                    {
                        organization.TouchTerminal(terminal.Id,
                            context.Request.Headers["X-Client-Version"].FirstOrDefault(), requestContext.Ip);
                    }
                }
            }

            var authorization = context.Request.Headers.Authorization.FirstOrDefault();
            if (authorization is not null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                var resolved = organization.Resolve(authorization["Bearer ".Length..].Trim());
                // A session bound to a terminal is only honoured for that very terminal.
                if (resolved is not null
                    && (resolved.Session.TerminalId is null
                        || (requestContext.Terminal is not null && resolved.Session.TerminalId == requestContext.Terminal.Id)))
                {
                    requestContext.Session = resolved;
                    requestContext.Principal = new Principal(
                        resolved.Operator.Id, resolved.Operator.Username, resolved.Operator.DisplayName,
                        resolved.Operator.Role,
                        resolved.Session.SiteCode, resolved.Session.TerminalId,
                        Principal.Resolve(resolved.Operator.Role, resolved.Operator.ExtraPermissionsJson));
                }
            }

            // This middleware never rejects for missing credentials; the endpoint filters decide
            // what each route requires.
            await next(context);
        }
    }

    /// <summary>Endpoint filters enforcing the required operator permission.</summary>
    public static class EndpointAuth
    {
        /// <summary>
        /// Requires a terminal (<c>X-Terminal-Token</c>) the organization has <b>approved</b>.
        /// This is independent of any operator login so the device can be identified before
        /// anyone signs in — a guest or unregistered terminal is rejected.
        /// </summary>
        public static RouteHandlerBuilder RequireTerminal(this RouteHandlerBuilder builder) =>
            builder.AddEndpointFilter(async (ctx, next) =>
            {
                var rc = ctx.HttpContext.RequestServices.GetRequiredService<RequestContext>();
                if (rc.Terminal is null)
                    throw new ForbiddenException("Accesso richiesto: postazione non riconosciuta. Ripetere l'abbinamento.");
                // Any status other than "pending" is reported as revoked.
                if (rc.Terminal.Status != "approved")
                    throw new ForbiddenException(rc.Terminal.Status == "pending"
                        ? "Postazione in attesa di approvazione dall'amministratore."
                        : "Postazione revocata: contattare l'amministratore.");
                return await next(ctx);
            });

        /// <summary>
        /// Requires an operator with <paramref name="permission"/>, and — once a terminal context
        /// exists — that the calling terminal is approved.
        /// </summary>
        public static RouteHandlerBuilder RequireOperator(this RouteHandlerBuilder builder, Permission? permission = null)
            => builder.AddEndpointFilter(async (ctx, next) =>
            {
                var rc = ctx.HttpContext.RequestServices.GetRequiredService<RequestContext>();
                // A request with no terminal header passes this check, so operator-only endpoints
                // can be called without any terminal.
                if (rc.Terminal is not null && rc.Terminal.Status != "approved")
                    throw new ForbiddenException("Postazione non approvata o revocata.");
                var principal = rc.RequirePrincipal();
                if (permission is { } required) principal.Require(required);
                return await next(ctx);
            });
    }

    /// <summary>
    /// Server process control ("disattiva/riavvia server"). Lo
    /// spegnimento avviene dopo un ritardo breve, così l'amministratore che ha lanciato l'azione
    /// dalla propria postazione riceve la conferma prima che il processo termini.
    /// </summary>
    public sealed class ServerControl(
        IHostApplicationLifetime lifetime, SystemStore system, OrganizationStore organization, ChangeBroadcaster broadcaster)
    {
        /// <param name="ActiveSessions">Sessioni attive al momento della richiesta.</param>
        /// <param name="ConnectedClients">Postazioni collegate in questo istante.</param>
        /// <param name="Action">"shutdown" o "restart".</param>
        /// <param name="ScheduledAt">Istante UTC in cui il processo terminerà (timestamp ISO).</param>
        public sealed record ShutdownPlan(int ActiveSessions, int ConnectedClients, string Action, string ScheduledAt);

        public ShutdownPlan Request(string action, Actor actor, int delaySeconds = 5)
        {
            // Only these two exact lowercase values are accepted.
            if (action != "shutdown" && action != "restart")
                throw new ValidationException("Azione non valida (shutdown | restart).");
            // ScheduledAt uses the raw delaySeconds, while the actual wait below is clamped to
            // 1–120 seconds, so for values outside that range the reported time and the real stop
            // time differ.
            var plan = new ShutdownPlan(
                organization.ActiveSessions(), broadcaster.SubscriberCount, action,
                Iso.Format(DateTimeOffset.UtcNow.AddSeconds(delaySeconds)));
            system.Log("warn", "server", action,
                $"Richiesto {action} dall'operatore {actor.OperatorId} con {plan.ActiveSessions} sessioni attive",
                actor.TerminalId, actor.OperatorId);

            // Restart: marker nell'ambiente del processo che segnala il riavvio richiesto.
            if (action == "restart")
                Environment.SetEnvironmentVariable("ELRAVIA_RESTART_REQUESTED", "1");

            // Fire-and-forget so the caller gets its response before the delay runs out.
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(delaySeconds, 1, 120)));
                lifetime.StopApplication();
            });
            return plan;
        }
    }

    /// <summary>Periodic housekeeping: session expiry, diagnostics retention, repair secrets purge, backups.</summary>
    public sealed class MaintenanceService(
        SystemStore system, AdminStore admin, OrganizationStore organization, RepairStore repairs,
        ServerOptions options, IClock clock, ILogger<MaintenanceService> logger) : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            string? lastBackupDate = null;
            while (!stoppingToken.IsCancellationRequested)
            {
                // One failing step aborts the rest of this pass, but the loop carries on and
                // retries everything 15 minutes later.
                try
                {
                    organization.PurgeExpiredSessions();
                    admin.Generate();
                    system.PurgeDiagnostics(60);
                    system.PurgeChangeFeed(14);

                    // Dati riservati delle riparazioni chiuse: cancellazione programmata,
                    // periodo modificabile da impostazione.
                    var secretsRetention = system.Setting<int?>("repairs.secrets_retention_days") ?? options.SecretsRetentionDays;
                    var purged = repairs.PurgeSecrets(secretsRetention, Actor.System);
                    if (purged > 0)
                        logger.LogInformation("Cancellati {Count} dati riservati di riparazioni chiuse da oltre {Days} giorni", purged, secretsRetention);

                    // The backup hour and the day boundary are judged in Rome local time, not UTC,
                    // so "today" changes at local midnight.
                    var nowLocal = TimeZoneInfo.ConvertTime(clock.UtcNow, Iso.Rome);
                    var today = nowLocal.ToString("yyyy-MM-dd");
                    // lastBackupDate is kept only in memory, so at most one backup is taken per
                    // local day while the process runs; after a restart past the backup hour,
                    // another backup is taken that same day.
                    if (nowLocal.Hour >= options.BackupHourLocal && lastBackupDate != today)
                    {
                        var backup = system.Backup(options.BackupDirectory);
                        lastBackupDate = today;
                        // Only files matching the backup name pattern are pruned, by creation
                        // time: with BackupKeepDays = 7, a file created more than 7×24 hours ago
                        // is deleted.
                        foreach (var old in Directory.GetFiles(options.BackupDirectory, "elravia-*.zip")
                                     .Where(f => File.GetCreationTimeUtc(f) < DateTime.UtcNow.AddDays(-options.BackupKeepDays)))
                            File.Delete(old);
                        system.Log("info", "backup", "daily", $"Backup giornaliero creato: {Path.GetFileName(backup)}");
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Manutenzione periodica non riuscita");
                    // The failure is also written to the system log so it shows up with the other
                    // server events, not only in the process logger.
                    system.Log("error", "maintenance", ex.GetType().Name, ex.Message);
                }

                // The ContinueWith swallows the cancellation from Task.Delay, so stopping the host
                // ends the loop through the while condition instead of throwing out of
                // ExecuteAsync.
                await Task.Delay(TimeSpan.FromMinutes(15), stoppingToken).ContinueWith(_ => { }, TaskScheduler.Default);
            }
        }
    }

    /// <summary>
    /// Demonstration dataset created once on a fresh database: a few catalogue articles, stock and a
    /// sample customer.
    /// </summary>
    public static class DemoData
    {
        public static void Ensure(IServiceProvider services)
        {
            var catalog = services.GetRequiredService<CatalogStore>();
            // Seeding runs only when the catalogue has no products at all; a page of one item is
            // enough to read the total.
            if (catalog.Search(new ProductsQuery(null, null, null, null, null, null, 1, 1)).Total > 0) return;
            Actor actor = Actor.System;
            var ids = new List<long>();
            foreach (var (name, category, price, cost) in new[]
            {
                ("Pellicola vetro iPhone 15", "Pellicole", 1500L, 300L),
                ("Cover trasparente Galaxy S24", "Cover", 1200L, 250L),
                ("Caricatore 20W USB-C", "Caricatori", 1990L, 700L),
                ("Cavo USB-C 1 m", "Cavi", 990L, 200L),
                ("Auricolari Bluetooth", "Audio", 2990L, 1200L),
            })
            {
                // The category is upserted on every row, so rows that share a category name depend
                // on the upsert not creating a duplicate.
                var cat = catalog.UpsertCategory(null, new CategoryUpsertRequest(category, null, null), actor);
                var product = catalog.Create(new ProductUpsertRequest(
                    null, null, name, "vendita", cat.Id, null, null, null, null, "pz", "22",
                    cost, price, null, null, false, true, 2, null, false, true,
                    null, null, true, "unknown"),
                    actor, true);
                ids.Add(product.Id);
            }
            var stock = services.GetRequiredService<StockStore>();
            // Every demo article gets 10 units loaded at the same location, so the demo starts
            // with stock on hand.
            foreach (var id in ids)
                stock.Adjust(new StockAdjustRequest(id, "colli-aminei", 10, "carico", "Carico iniziale dimostrativo", null, "Scaffale A"), actor);
            var customers = services.GetRequiredService<CustomerStore>();
            customers.Create(new CustomerUpsertRequest("privato", "Cliente Dimostrativo",
                null, null, null, null, null, null, null, "0000000000", null, null, null, null,
                "Napoli", "NA", "IT", "Anagrafica di prova", false, true, null), actor);
        }
    }
}
