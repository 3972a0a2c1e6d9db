/*
 * Registers the administrative HTTP routes on the given group: Danea/Easyfatt import preview and
 * run, the list of import runs, settings read and write, audit queries, and server backup, backup
 * listing, backup verification and control actions. Every route is guarded by RequireOperator with
 * a permission, or with null for the settings read. Preview and run both build their input through
 * LoadDataset, which reads either a dump folder named in the query string or a raw XML request
 * body.
 */
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Danea;
using BelviNex.Data;
using BelviNex.Data.Infrastructure;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace BelviNex.Server.Endpoints;

public static class AdminEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        var danea = api.MapGroup("/import/danea");
        // Builds the dataset exactly as the run route does, but passes it to Preview with only the
        // source name, without import options or the acting operator.
        danea.MapPost("/preview", async (HttpRequest http, DaneaImporter importer, ServerOptions options) =>
        {
            var (d, source) = await LoadDataset(http, options);
            return Results.Ok(importer.Preview(d, source));
        }).RequireOperator(Permission.ImportRun);

        danea.MapPost("/run", async (HttpRequest http, DaneaImporter importer, ServerOptions options, RequestContext ctx) =>
        {
            var (d, source) = await LoadDataset(http, options);
            // The siteCode query value wins over the caller's own SiteCode. OverwriteStockLevels
            // is set only by the exact text "true", so "True" or "1" leave it false. ReferenceDate
            // is passed on as raw text, and is null when the parameter is absent.
            var importOptions = new ImportOptions
            {
                SiteCode = http.Query["siteCode"].FirstOrDefault() ?? ctx.RequirePrincipal().SiteCode,
                ReferenceDate = http.Query["referenceDate"].FirstOrDefault(),
                OverwriteStockLevels = http.Query["overwriteStock"].FirstOrDefault() == "true",
            };
            return Results.Ok(importer.Import(d, source, null, importOptions, ctx.Actor));
        }).RequireOperator(Permission.ImportRun);

        danea.MapGet("/runs", (SystemStore system) => Results.Ok(system.ImportRuns())).RequireOperator(Permission.ImportRun);

        var settings = api.MapGroup("/settings");
        // The empty pattern maps the group root, GET /settings. The caller's IsAdmin flag goes to
        // Settings, so the returned set can differ between admins and other operators.
        settings.MapGet(string.Empty, (SystemStore system, RequestContext ctx) =>
            Results.Ok(new SettingsDto(system.Settings(ctx.RequirePrincipal().IsAdmin)))).RequireOperator(null);
        // The whole request body is stored as the value exactly as received, with no parsing or
        // trimming here.
        settings.MapPut("/{key}", async (string key, HttpRequest http, SystemStore system, RequestContext ctx) =>
        {
            using var reader = new StreamReader(http.Body);
            var body = await reader.ReadToEndAsync();
            system.SaveSetting(key, body, ctx.Actor);
            return Results.NoContent();
        }).RequireOperator(Permission.SettingsEdit);

        // All filters are optional query parameters. A missing limit becomes 200.
        api.MapGet("/audit", (string? entity, string? entityId, long? operatorId, string? from, string? to, int? limit, SystemStore system, RequestContext ctx) =>
            Results.Ok(system.Audit(entity, entityId, operatorId, from, to, limit ?? 200, ctx.RequirePrincipal())))
           .RequireOperator(Permission.AuditView);

        var server = api.MapGroup("/server");
        server.MapPost("/backup", (SystemStore system, ServerOptions options, RequestContext ctx) =>
        {
            var path = system.Backup(options.BackupDirectory);
            // Terminal and operator ids may be null when the request has no terminal or principal.
            // The response size is read back from the file that was just written.
            system.Log("info", "backup", "manual", $"Backup manuale creato: {Path.GetFileName(path)}", ctx.Terminal?.Id, ctx.Principal?.OperatorId);
            return Results.Ok(new { path, size = new FileInfo(path).Length });
        }).RequireOperator(Permission.ServerControl);

        // Matches files starting with "elravia-", then keeps only names ending in ".zip" or ".db",
        // with case-sensitive checks. Sorting is by full path text, descending. A missing
        // directory yields an empty list.
        server.MapGet("/backups", (ServerOptions options) => Results.Ok(Directory.Exists(options.BackupDirectory)
            ? Directory.GetFiles(options.BackupDirectory, "elravia-*.*")
                .Where(f => f.EndsWith(".zip") || f.EndsWith(".db"))
                .OrderByDescending(f => f)
                .Select(f => new { name = Path.GetFileName(f), size = new FileInfo(f).Length, createdAt = File.GetCreationTimeUtc(f).ToString("o") })
                .ToList()
            : [])).RequireOperator(Permission.ServerControl);

        server.MapPost("/backups/{name}/verify", (string name, ServerOptions options) =>
        {
            // The name must be a bare file name, so "../x.zip" fails because GetFileName returns
            // "x.zip". Only .zip names, in any case, are accepted, so .db backups from the listing
            // cannot be verified here.
            if (Path.GetFileName(name) != name || !name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                throw new ValidationException("Nome backup non valido.");
            }
            var path = Path.Combine(options.BackupDirectory, name);
            if (!File.Exists(path))
            {
                throw new NotFoundException("Backup non trovato.");
            }
            // Each check restores into a new folder under DataDirectory/restore-tests. The folder
            // name is a GUID in "N" format: 32 hex digits with no dashes.
            var tempDir = Path.Combine(options.DataDirectory, "restore-tests", Guid.NewGuid().ToString("N"));
            return Results.Ok(BackupBundle.RestoreToEmpty(path, tempDir));
        }).RequireOperator(Permission.ServerControl);

        // Catches any other POST under /server. Literal routes such as /backup take routing
        // precedence over this parameter. delaySeconds defaults to 5.
        server.MapPost("/{action}", (string action, int? delaySeconds, ServerControl control, RequestContext ctx) =>
            Results.Ok(control.Request(action, ctx.Actor, delaySeconds ?? 5))).RequireOperator(Permission.ServerControl);
    }

    private static async Task<(DaneaDataset Dataset, string Source)> LoadDataset(HttpRequest http, ServerOptions options)
    {
        // A non-blank dumpDirectory takes priority, and in that case the body is never read.
        var dumpDirectory = http.Query["dumpDirectory"].FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(dumpDirectory))
        {
            if (!DumpReader.LooksLikeDump(dumpDirectory))
            {
                throw new ValidationException("La cartella indicata non contiene un dump Danea valido (schema.json e TArticoli.jsonl).");
            }

            // The trailing separator is trimmed first, so a path like "dumps/x/" gives the source
            // name "x" instead of an empty string.
            return (DumpReader.Read(dumpDirectory), Path.GetFileName(dumpDirectory.TrimEnd(Path.DirectorySeparatorChar)));
        }

        // Body grezzo: XML Easyfatt, nome del file dall'header X-File-Name.
        using var reader = new StreamReader(http.Body);
        var raw = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new ValidationException("Nessun file ricevuto: indicare dumpDirectory oppure inviare un XML Easyfatt.");
        }

        // When the client sends no X-File-Name header, "easyfatt.xml" is used as the source name.
        var name = http.Headers["X-File-Name"].FirstOrDefault() ?? "easyfatt.xml";
        var format = EasyfattXml.DetectFormat(raw);
        // Each recognised format fills just one of the dataset's collections and leaves the rest
        // empty. Customers and suppliers both use ParseCustomers, with true for suppliers. Only
        // Item1 of ParseProducts is kept. The description is "XML " plus the format name.
        return format switch
        {
            "EasyfattProducts" => (new DaneaDataset(Array.Empty<DaneaVat>(), Array.Empty<(string, string)>(), Array.Empty<(string, string, bool)>(), Array.Empty<DaneaCustomer>(), EasyfattXml.ParseProducts(raw).Item1, Array.Empty<DaneaStockLevel>(), Array.Empty<DaneaDocument>(), Array.Empty<DaneaMovement>(), Array.Empty<string>(), $"XML {format}"), name),
            "EasyfattDocuments" => (new DaneaDataset(Array.Empty<DaneaVat>(), Array.Empty<(string, string)>(), Array.Empty<(string, string, bool)>(), Array.Empty<DaneaCustomer>(), Array.Empty<DaneaProduct>(), Array.Empty<DaneaStockLevel>(), EasyfattXml.ParseDocuments(raw), Array.Empty<DaneaMovement>(), Array.Empty<string>(), $"XML {format}"), name),
            "EasyfattCustomers" => (new DaneaDataset(Array.Empty<DaneaVat>(), Array.Empty<(string, string)>(), Array.Empty<(string, string, bool)>(), EasyfattXml.ParseCustomers(raw, false), Array.Empty<DaneaProduct>(), Array.Empty<DaneaStockLevel>(), Array.Empty<DaneaDocument>(), Array.Empty<DaneaMovement>(), Array.Empty<string>(), $"XML {format}"), name),
            "EasyfattSuppliers" => (new DaneaDataset(Array.Empty<DaneaVat>(), Array.Empty<(string, string)>(), Array.Empty<(string, string, bool)>(), EasyfattXml.ParseCustomers(raw, true), Array.Empty<DaneaProduct>(), Array.Empty<DaneaStockLevel>(), Array.Empty<DaneaDocument>(), Array.Empty<DaneaMovement>(), Array.Empty<string>(), $"XML {format}"), name),
            _ => throw new ValidationException(
                "Formato non riconosciuto: attesi EasyfattProducts, EasyfattDocuments, EasyfattCustomers o EasyfattSuppliers. Per il backup .bef usare il tool tools/danea (estrazione Firebird) e indicare dumpDirectory."),
        };
    }
}
