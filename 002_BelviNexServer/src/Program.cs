/*
 * Starts either a one-shot command-line tool or the office HTTP server. A first argument of
 * `import-danea`, `release-manifest`, `release-verify`, `release-keygen` or `restore-backup` runs
 * that command and returns its exit code without building a host. Otherwise `Main` reads the
 * `Elravia` settings, creates the data folders, registers the stores and services as singletons
 * and builds the app. It then prepares the database (migrations, baseline seed, recovery of
 * operations left open by a restart) before mapping the `/api/v1` endpoints behind the exception
 * handler and maintenance gate, and blocks in `Run`. After shutdown it can schedule its own
 * restart.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using BelviNex.Core.Logic;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;
using Microsoft.AspNetCore.Http.Json;

/// <summary>Host ufficio di `BelviNex` con API HTTP, migrazioni e database SQLite protetto.</summary>
public class Program
{
    private static int Main(string[] args)
    {
        // Only `import-danea` is matched case-insensitively; the release and restore commands must
        // be typed exactly in lowercase.
        if (args.Length > 0 && string.Equals(args[0], "import-danea", StringComparison.OrdinalIgnoreCase))
            return ImportCommand.Run(args.Skip(1).ToArray());
        if (args.Length > 0 && (args[0] == "release-manifest" || args[0] == "release-verify" || args[0] == "release-keygen"))
            return ReleaseCommand.Run(args[0], args.Skip(1).ToArray());
        if (args.Length > 0 && args[0] == "restore-backup")
        {
            // Needs exactly the archive and the target folder after the command: a wrong count
            // returns 2, a failed restore returns 1 with only the exception message, and success
            // returns 0.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Uso: restore-backup ARCHIVIO.zip CARTELLA_VUOTA");
                return 2;
            }
            try
            {
                var result = BelviNex.Data.Infrastructure.BackupBundle.RestoreToEmpty(args[1], args[2]);
                Console.WriteLine($"Ripristino verificato: {result.Files} file, {result.Tables} tabelle. Chiave legata alla macchina: {result.MachineBoundKey}");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
        // Using the executable's folder as content root means the JSON settings are found there
        // whatever the current working directory is, which matters when started as a service.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        // Environment variables prefixed ELRAVIA_ are added after the default sources, so they
        // override the JSON settings for the same key.
        builder.Configuration.AddEnvironmentVariables("ELRAVIA_");
        // Consumers of `IOptions<ServerOptions>` get values bound straight from configuration; the
        // absolute data path and the `--demo` switch set below exist only on the instance
        // registered as a singleton further down.
        builder.Services.Configure<ServerOptions>(builder.Configuration.GetSection("Elravia"));
        // `Get` returns null when the `Elravia` section is missing, so every setting then falls
        // back to the class defaults.
        var options = builder.Configuration.GetSection("Elravia").Get<ServerOptions>() ?? new ServerOptions();
        if (string.IsNullOrWhiteSpace(options.DataDirectory))
            options.DataDirectory = ServerOptions.DefaultDataDirectory();
        // A relative path is resolved against the executable's folder, not the working directory:
        // `data` becomes `<exe folder>/data`, while an absolute path is kept.
        options.DataDirectory = Path.GetFullPath(options.DataDirectory, AppContext.BaseDirectory);
        // `--demo` may appear anywhere in the arguments and can only switch demo mode on, never
        // off.
        if (args.Contains("--demo"))
            options.Demo = true;
        Directory.CreateDirectory(options.DataDirectory);
        Directory.CreateDirectory(options.AttachmentsDirectory);
        Directory.CreateDirectory(options.BackupDirectory);

        // The service name must match the one passed to `sc start` in the restart command at the
        // end of `Main`.
        builder.Host.UseWindowsService(o => o.ServiceName = "BelviNexServer");
        builder.WebHost.ConfigureKestrel(k =>
        {
            // 26,214,400 bytes is 25 × 1024 × 1024, so Kestrel rejects request bodies over 25 MiB.
            k.Limits.MaxRequestBodySize = 26_214_400;
            // Only this one address and port are opened, over plain HTTP; an unparsable
            // `BindAddress` throws here and stops startup.
            k.Listen(System.Net.IPAddress.Parse(options.BindAddress), options.Port);
        });
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase;
            // `Never` writes properties even when null, and `AllowReadingFromString` accepts
            // numbers sent as JSON strings, such as `"12"` for 12.
            o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.Never;
            o.SerializerOptions.NumberHandling = JsonNumberHandling.AllowReadingFromString;
        });

        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton<IClock, SystemClock>();
        builder.Services.AddSingleton(new BelviNex.Data.Infrastructure.DatabaseOptions { Path = options.DatabasePath, SecretsKeyPath = options.SecretsKeyPath });
        builder.Services.AddSingleton<BelviNex.Data.Infrastructure.SqliteDatabase>();
        builder.Services.AddSingleton<BelviNex.Data.Infrastructure.InitialDatabaseLoader>();
        builder.Services.AddSingleton<BelviNex.Server.Services.InitialDatabaseService>();
        builder.Services.AddSingleton<BelviNex.Data.Infrastructure.Migrator>();
        builder.Services.AddSingleton<BelviNex.Data.Seed.Seeder>();
        builder.Services.AddSingleton<BelviNex.Server.Infrastructure.ChangeBroadcaster>();
        // The factory returns the existing `ChangeBroadcaster` singleton, so code asking for
        // `IChangeNotifier` reaches the same instance instead of a second one.
        builder.Services.AddSingleton<BelviNex.Data.Infrastructure.IChangeNotifier>(sp => sp.GetRequiredService<BelviNex.Server.Infrastructure.ChangeBroadcaster>());
        // The factory defers loading the key file until the first time the key is requested.
        builder.Services.AddSingleton(_ => SecretsKey.Load(options.SecretsKeyPath, false));
        builder.Services.AddSingleton<BelviNex.Data.Stores.OrganizationStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.CustomerStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.SupplierStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.CatalogStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.StockStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.SalesStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.RepairStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.RepairTrackingStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.MobilePushStore>();
        // The `ApplePush` subsection is bound once here and registered as a plain instance; a
        // missing section yields the defaults, which report as not configured.
        builder.Services.AddSingleton(builder.Configuration.GetSection("Elravia:ApplePush").Get<ApplePushOptions>() ?? new ApplePushOptions());
        builder.Services.AddHostedService<ApplePushService>();
        builder.Services.AddSingleton<RepairTrackingService>();
        builder.Services.AddHostedService<RepairTrackingBackgroundService>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.SupplierCatalogStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.SupplierMailStore>();
        builder.Services.AddSingleton<SupplierMailService>();
        builder.Services.AddSingleton<SupplierSiteService>();
        builder.Services.AddHostedService<SupplierMailBackgroundService>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.SiteSyncStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.SiteSyncOutboxStore>();
        builder.Services.AddSingleton<SiteSyncService>();
        builder.Services.AddHostedService<SiteSyncBackgroundService>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.UpdateStore>();
        builder.Services.AddSingleton<UpdateHubService>();
        builder.Services.AddSingleton<ServerUpdateAgent>();
        // Registering through the factory makes the hosted service the same `ServerUpdateAgent`
        // instance that other services receive; `AddHostedService<ServerUpdateAgent>()` would
        // create a separate one.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ServerUpdateAgent>());
        builder.Services.AddSingleton<BelviNex.Data.Stores.TelecomStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.TelecomFollowUpStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.PriceBatchStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.ManagedUpdateStore>();
        builder.Services.AddSingleton<UpdateMaintenanceGate>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.EnergyStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.ChatStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.AdminStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.PrintStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.FiscalStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.ReportStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.StatisticsStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.TreasuryStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.TransportStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.CommissionStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.ConnectorStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.SystemStore>();
        builder.Services.AddSingleton<BelviNex.Danea.DaneaImporter>();
        builder.Services.AddSingleton<BelviNex.Server.Services.ServerControl>();
        builder.Services.AddSingleton<BelviNex.Server.Services.ConnectorKey>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.LegacyConnectorStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.SupplierQuoteStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.VodafoneBusinessStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.RechargeStore>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.PosStore>();
        builder.Services.AddSingleton<PosService>();
        builder.Services.AddSingleton<BelviNex.Data.Stores.FiscalDeviceStore>();
        builder.Services.AddSingleton<FiscalDeviceService>();
        builder.Services.AddScoped<RequestContext>();
        builder.Services.AddHostedService<MaintenanceService>();

        var app = builder.Build();

        // Resolved outside the `try` because the exception handler and the restart code after
        // `Run` also write through it.
        var systemStore = app.Services.GetRequiredService<BelviNex.Data.Stores.SystemStore>();
        try
        {
            // Migrations must run before seeding so that the baseline is written into an
            // up-to-date schema; `Apply` returns the names applied in this start, and an empty
            // list means the schema was already current.
            var applied = app.Services.GetRequiredService<BelviNex.Data.Infrastructure.Migrator>().Apply();
            var seed = app.Services.GetRequiredService<BelviNex.Data.Seed.Seeder>().EnsureBaseline("gverdi", "Giulia Verdi");
            if (seed.CreatedAdmin)
            {
                // Only when the seed has just created the administrator is the first PIN written,
                // in plain text, to this file in the data folder; the log line records only the
                // file path.
                var credentials = Path.Combine(options.DataDirectory, "PRIMO-ACCESSO.txt");
                File.WriteAllText(credentials, $"BELVINEX Desktop — primo accesso\r\nUtente: {seed.AdminUsername}\r\nPIN iniziale: {seed.FirstPin}\r\nAl primo accesso viene richiesto di cambiare il PIN. Cancellare questo file dopo l'uso.\r\n");
                app.Logger.LogWarning("Creato il primo amministratore: credenziali iniziali in {Path}", credentials);
            }
            if (applied.Count > 0) systemStore.Log("info", "server", "migrations", "Migrazioni applicate: " + string.Join(", ", applied));
            // The recovery calls come after migrations and before any request is served; the POS
            // and fiscal counts are summed, so a warning is logged when either is non-zero.
            app.Services.GetRequiredService<BelviNex.Data.Stores.SiteSyncOutboxStore>().RecoverAfterRestart();
            var recoveredPos = app.Services.GetRequiredService<BelviNex.Data.Stores.PosStore>().RecoverAfterRestart();
            var recoveredFiscal = app.Services.GetRequiredService<BelviNex.Data.Stores.FiscalDeviceStore>().RecoverAfterRestart();
            if (recoveredPos + recoveredFiscal > 0)
                systemStore.Log("warn", "server", "recovery", $"Operazioni con esito incerto dopo il riavvio: POS {recoveredPos}, cassa fiscale {recoveredFiscal}");
            // A non-null value is logged as the version reached after a server update finished
            // across the restart.
            var updatedFrom = app.Services.GetRequiredService<BelviNex.Data.Stores.UpdateStore>().CompleteServerAfterRestart(ServerInfo.Version);
            if (updatedFrom != null) systemStore.Log("info", "server", "updated", "Server aggiornato alla versione " + updatedFrom);
            _ = app.Services.GetRequiredService<ConnectorKey>().Value; // genera la chiave PC-server al primo avvio
            if (options.Demo) DemoData.Ensure(app.Services);
        }
        catch (Exception ex)
        {
            // Any startup failure is logged with the database path and rethrown, so the process
            // ends without opening the port.
            app.Logger.LogCritical(ex, "Avvio interrotto: database non inizializzabile in {Path}", options.DatabasePath);
            throw;
        }

        // Domain exceptions become the API's error answers (400/401/403/404/409); anything else is a
        // 500 recorded in the diagnostics.
        app.UseExceptionHandler(errors => errors.Run(async context =>
        {
            // `ToResult` turns the exception into the response; only results with status 500 are
            // also recorded in the system log, so 4xx errors leave no entry there.
            var error = context.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>()?.Error;
            var result = ApiErrors.ToResult(error!);
            if (result is IStatusCodeHttpResult { StatusCode: 500 })
                systemStore.Log("error", "server", "exception", $"{context.Request.Method} {context.Request.Path}: {error?.Message}");
            await result.ExecuteAsync(context);
        }));
        // The gate runs after the exception handler and before `RequestContextMiddleware`, so
        // requests turned away with 503 never reach the request context or the endpoints.
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? "";
            // The comparison is ordinal and case-sensitive: `/api/v1/updates/x` and
            // `/api/v1/health` pass while updating, but `/api/v1/updates` without the slash or
            // `/API/v1/health` wait on the gate.
            if (path.StartsWith("/api/v1/updates/", StringComparison.Ordinal) || path == "/api/v1/health") { await next(); return; }
            var gate = context.RequestServices.GetRequiredService<UpdateMaintenanceGate>();
            if (!gate.Enter())
            {
                context.Response.StatusCode = 503;
                await context.Response.WriteAsJsonAsync(new BelviNex.Core.Contracts.ApiError("Server in aggiornamento: riprovare tra poco.", null, "maintenance"));
                return;
            }
            // `Leave` sits in `finally` so every successful `Enter` is paired with a release even
            // when a later step throws.
            try { await next(); } finally { gate.Leave(); }
        });
        app.UseMiddleware<RequestContextMiddleware>();
        // The privacy filter applies to every endpoint mapped on `api`; routes that
        // `LegacyConnectorEndpoints` maps directly on `app` are outside this group and its filter.
        var api = app.MapGroup("/api/v1")
            .AddEndpointFilter<BelviNex.Server.Infrastructure.ResponsePrivacyFilter>();
        BelviNex.Server.Endpoints.PublicEndpoints.Map(api);
        BelviNex.Server.Endpoints.PairingEndpoints.Map(api);
        BelviNex.Server.Endpoints.AuthEndpoints.Map(api);
        BelviNex.Server.Endpoints.CustomerEndpoints.Map(api);
        BelviNex.Server.Endpoints.CatalogEndpoints.Map(api);
        BelviNex.Server.Endpoints.SalesEndpoints.Map(api);
        BelviNex.Server.Endpoints.RepairEndpoints.Map(api);
        BelviNex.Server.Endpoints.RepairTrackingEndpoints.Map(api);
        BelviNex.Server.Endpoints.MobileEndpoints.Map(api);
        BelviNex.Server.Endpoints.BusinessEndpoints.Map(api);
        BelviNex.Server.Endpoints.StatisticsEndpoints.Map(api);
        BelviNex.Server.Endpoints.AdminEndpoints.Map(api);
        BelviNex.Server.Endpoints.SystemEndpoints.Map(api);
        BelviNex.Server.Endpoints.InitialDatabaseEndpoints.Map(api);
        BelviNex.Server.Endpoints.ExtensionEndpoints.Map(api);
        BelviNex.Server.Endpoints.ConnectorEndpoints.Map(app, api);
        BelviNex.Server.Endpoints.LegacyConnectorEndpoints.Map(app);
        BelviNex.Server.Endpoints.SiteSyncEndpoints.Map(api);
        BelviNex.Server.Endpoints.SupplierCatalogEndpoints.Map(api);
        BelviNex.Server.Endpoints.PriceBatchEndpoints.Map(api);
        BelviNex.Server.Endpoints.ManagedUpdateEndpoints.Map(api);
        BelviNex.Server.Endpoints.UpdateEndpoints.Map(api);
        BelviNex.Server.Endpoints.DeviceEndpoints.Map(api);
        BelviNex.Server.Endpoints.VodafoneBusinessEndpoints.Map(api);
        app.Logger.LogInformation("BELVINEX Server {Version} in ascolto su {Address}:{Port} — dati in {Data}", ServerInfo.Version, options.BindAddress, options.Port, options.DataDirectory);
        systemStore.Log("info", "server", "start", $"Avvio server {ServerInfo.Version} su porta {options.Port}");
        // `Run` blocks until the host shuts down, so the lines after it run only once the server
        // has stopped.
        app.Run();

        // A restart happens only when the variable is exactly `"1"`; any other value ends the
        // process normally.
        if (Environment.GetEnvironmentVariable("ELRAVIA_RESTART_REQUESTED") == "1")
        {
            systemStore.Log("info", "server", "restart", "Riavvio programmato");
            if (OperatingSystem.IsWindows() && Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService())
                try
                {
                    // The service cannot start itself while still running, so a detached `cmd`
                    // waits 5 seconds for it to exit and then calls `sc start`; a failure to
                    // launch it is only logged.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c timeout /t 5 /nobreak >nul & sc start BelviNexServer")
                    { CreateNoWindow = true, UseShellExecute = false });
                }
                catch (Exception error)
                {
                    app.Logger.LogError(error, "Impossibile programmare il riavvio del servizio");
                }
            else
                Environment.ExitCode = 3; // avvio console: la shell riavvia `BELVINEX Server`
        }
        // The exit code stays 0 unless it was set to 3 above or elsewhere during the run.
        return Environment.ExitCode;
    }
}
