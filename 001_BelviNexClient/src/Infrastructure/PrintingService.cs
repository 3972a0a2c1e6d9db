/*
 * Maps document kinds to three per-user printer slots, keeps label profiles per printer name on
 * the PC with a server copy, and prints labels, receipts, repair documents and cash closures
 * through PrinterService. Labels queued on the server go through ExecuteQueuedLabelAsync. It gives
 * QueuedLabelExecution a check step and a callback that posts the outcome to the job's result
 * endpoint. The check step validates terminal, lease, printer and payload on the UI thread,
 * renders once, and returns a deferred print action. Fiscal builds a fiscal printer from keys
 * stored in the user Filters and falls back to a not-configured printer.
 */
using System.Text.Json;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Printing;
using static BelviNex.Printing.PrintDocuments;

namespace BelviNex.Client.Infrastructure;

public sealed class PrintingService
{
    private ClientSettings settings;
    private ApiClient api;
    private DiagnosticsService diagnostics;
    private readonly QueuedLabelExecution _queuedLabels;
    public PrintingService(ClientSettings settings, ApiClient api, DiagnosticsService diagnostics) { this.settings = settings; this.api = api; this.diagnostics = diagnostics; _queuedLabels = new QueuedLabelExecution(); }
    /// <summary>
    /// The delegate performs no printing itself; it returns the action that prints, after every
    /// check below has passed.
    /// </summary>
    public Task ExecuteQueuedLabelAsync(PrintJobDto job) => _queuedLabels.ExecuteAsync(job, () =>
    {
        if (System.Windows.Application.Current?.Dispatcher.CheckAccess() != true) throw new InvalidOperationException("La stampa deve essere avviata dal thread dell'interfaccia.");
        if (job.TerminalId != settings.Machine.TerminalId) throw new InvalidOperationException("Postazione di stampa diversa.");
        // A lease that cannot be parsed or has already passed, even by one second, aborts the job.
        if (!DateTimeOffset.TryParse(job.LeaseExpiresAt, out var leaseExpiresAt) || leaseExpiresAt <= DateTimeOffset.UtcNow) throw new InvalidOperationException("Presa in carico scaduta: verificare la coda.");
        var printer = job.PrinterName;
        // The job's printer must equal the one now configured for its kind, so changing the
        // preference after the claim aborts the job.
        if (printer != PrinterFor(job.Kind)) throw new InvalidOperationException("Seleziona nelle preferenze la stampante indicata dalla richiesta.");
        var profile = LabelProfile(printer);
        // Any kind other than etichetta_prodotto is read as a repair label payload.
        if (job.Kind == "etichetta_prodotto")
        {
            var label = JsonSerializer.Deserialize<QueuedProductLabel>(job.PayloadJson, ApiClient.Json) ?? throw new InvalidOperationException("Contenuto etichetta assente.");
            if (string.IsNullOrWhiteSpace(label.Code) || string.IsNullOrWhiteSpace(label.Description) || label.PriceCents < 0) throw new InvalidOperationException("Codice, descrizione o prezzo etichetta non validi.");
            // The rendering result is discarded; if rendering throws here, no print action is
            // returned.
            PrintDocuments.ProductLabel(label.Description, label.PriceCents, label.Barcode, label.Code, profile);
            return () => PrinterService.PrintLabel(area => PrintDocuments.ProductLabel(label.Description, label.PriceCents, label.Barcode, label.Code, profile, area), printer, $"Etichetta remota {job.Id}", profile, job.Copies);
        }
        var repair = JsonSerializer.Deserialize<RepairDto>(job.PayloadJson, ApiClient.Json) ?? throw new InvalidOperationException("Contenuto riparazione assente.");
        // A repair whose site differs from the job's site is refused.
        if (string.IsNullOrWhiteSpace(repair.DisplayNumber) || repair.SiteCode != job.SiteCode) throw new InvalidOperationException("Dati o sede riparazione non validi.");
        PrintDocuments.RepairLabel(repair, profile);
        return () => PrinterService.PrintLabel(area => PrintDocuments.RepairLabel(repair, profile, area), printer, $"Etichetta remota {job.Id}", profile, job.Copies);
    }, result => api.PostAsync($"api/v1/print/jobs/{job.Id}/result", result));
    public IReadOnlyList<PrinterInfo> Printers() => PrinterService.ListPrinters();
    /// <summary>
    /// Kinds outside the four listed, for example documento_riparazione, use the document printer.
    /// </summary>
    public string PrinterFor(string documentKind) => documentKind switch { "etichetta_prodotto" or "etichetta_riparazione" => settings.User.DefaultLabelPrinter, "ricevuta" or "chiusura_cassa" => settings.User.DefaultReceiptPrinter, _ => settings.User.DefaultDocumentPrinter };
    public async Task SavePreferenceAsync(string documentKind, string printerName)
    {
        // Each kind is stored in the same printer slot PrinterFor reads; any other kind lands in
        // the document printer.
        switch (documentKind)
        {
            case "etichetta_prodotto": case "etichetta_riparazione": settings.User.DefaultLabelPrinter = printerName; break;
            case "ricevuta": case "chiusura_cassa": settings.User.DefaultReceiptPrinter = printerName; break;
            default: settings.User.DefaultDocumentPrinter = printerName; break;
        }
        settings.SaveUser();
        // An empty name clears the slot only locally. Server failures of type ApiException are
        // logged; other exceptions propagate.
        if (!string.IsNullOrEmpty(printerName)) try { await api.PutAsync("api/v1/print/preferences", new PrinterPreferenceDto(documentKind, printerName, null, null)); } catch (ApiException e) { diagnostics.Local("print", "Preferenza stampante non salvata sul server: " + e.Message); }
    }
    public LabelPrintProfile LabelProfile(string? printerName = null)
    {
        var printer = printerName ?? PrinterFor("etichetta_prodotto");
        if (string.IsNullOrWhiteSpace(printer)) throw new InvalidOperationException("Seleziona la stampante etichette nelle preferenze della postazione.");
        // A stored profile is revalidated on every read, so an invalid saved profile throws
        // instead of printing.
        if (settings.User.LabelPrinterProfiles.TryGetValue(printer, out var stored)) { stored.Validate(); return stored; }
        var discovered = PrinterService.ReadLabelProfile(printer);
        // A profile read from the printer is cached under its name and saved, so later calls reuse
        // it without reading the printer again.
        settings.User.LabelPrinterProfiles[printer] = discovered; settings.SaveUser(); return discovered;
    }
    public async Task SaveLabelProfileAsync(string printerName, LabelPrintProfile profile)
    {
        // Validation comes before storing, so a profile that fails validation is neither saved
        // locally nor sent.
        profile.Validate();
        settings.User.LabelPrinterProfiles[printerName] = profile;
        settings.SaveUser();
        // The server copy is filed under etichetta_prodotto. The PC copy stays even if this call
        // fails.
        try { await api.PutAsync("api/v1/print/preferences", new PrinterPreferenceDto("etichetta_prodotto", printerName, profile.PaperName, JsonSerializer.Serialize(profile))); }
        catch (ApiException e) { diagnostics.Local("print", "Profilo salvato sul PC; copia server non aggiornata: " + e.Message); }
    }
    /// <summary>
    /// Manual printing uses the current label printer directly, with no terminal, lease or payload
    /// checks.
    /// </summary>
    public void ProductLabel(ProductDto product, int copies)
    { var profile = LabelProfile(); PrinterService.PrintLabel(area => PrintDocuments.ProductLabel(product.Description, product.PriceCents, product.Barcode, product.Code, profile, area), PrinterFor("etichetta_prodotto"), "Etichetta " + product.Code, profile, copies); }
    public void RepairLabel(RepairDto repair)
    { var profile = LabelProfile(); PrinterService.PrintLabel(area => PrintDocuments.RepairLabel(repair, profile, area), PrinterFor("etichetta_riparazione"), "Etichetta " + repair.DisplayNumber, profile, 1); }
    public void Receipt(SaleDto sale, CompanyInfo company, string siteName)
    { PrinterService.Print(global::BelviNex.Printing.PrintDocuments.Receipt(sale, company, siteName, 80), PrinterFor("ricevuta"), "Ricevuta " + sale.DisplayNumber, 80); }
    public void RepairDocument(RepairDto repair, CompanyInfo company, string siteName, bool delivery, RepairSecretsDto? secrets = null)
    { PrinterService.Print(global::BelviNex.Printing.PrintDocuments.RepairDocument(repair, company, siteName, delivery, secrets), PrinterFor("documento_riparazione"), (delivery ? "Consegna " : "Accettazione ") + repair.DisplayNumber, 210, 297); }
    public void CashClosure(CashSummaryDto summary, string siteName, string operatorName)
    { PrinterService.Print(global::BelviNex.Printing.PrintDocuments.CashClosure(summary, siteName, operatorName), PrinterFor("chiusura_cassa"), "Chiusura cassa " + summary.BusinessDate, 80); }
    public IFiscalPrinter Fiscal()
    {
        // Fiscal configuration lives in the user Filters dictionary under fiscal.* keys.
        var path = settings.User.Filters.GetValueOrDefault("fiscal.ela_path"); var template = settings.User.Filters.GetValueOrDefault("fiscal.ela_template");
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(template)) return new NotConfiguredFiscalPrinter();
        Dictionary<string, int> paymentMap = []; Dictionary<string, int> departmentMap = [];
        var paymentTemplate = settings.User.Filters.GetValueOrDefault("fiscal.payment_template");
        var paymentRaw = settings.User.Filters.GetValueOrDefault("fiscal.payment_map"); var departmentRaw = settings.User.Filters.GetValueOrDefault("fiscal.department_map");
        // Malformed JSON in either map yields the not-configured printer instead of an exception.
        try { if (!string.IsNullOrWhiteSpace(paymentRaw)) paymentMap = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(paymentRaw); if (!string.IsNullOrWhiteSpace(departmentRaw)) departmentMap = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(departmentRaw); }
        catch { return new NotConfiguredFiscalPrinter(); }
        // Both maps must be non-empty with all codes positive; a payment map with a single zero
        // code, or a JSON null that deserializes to null, means not configured.
        if (paymentMap is null || departmentMap is null || paymentMap.Count == 0 || departmentMap.Count == 0 || paymentMap.Values.Any(x => x <= 0) || departmentMap.Values.Any(x => x <= 0)) return new NotConfiguredFiscalPrinter();
        return new ElaExecuteFiscalPrinter(path, template, paymentMap, departmentMap, paymentTemplate);
    }
}
