/*
 * Enumerates local and connected print queues and sends WPF fixed documents to them, either as
 * ordinary print jobs or as label jobs. Each public method opens its own LocalPrintServer and
 * finds queues by exact full name, so calls share no state. Label printing takes a profile from
 * ReadLabelProfile. PrintLabel merges the profile's stored driver ticket and media size with the
 * queue, checks the result, and only then has the caller build the document for the reported
 * printable area.
 */
using System.Printing;
using BelviNex.Core.Contracts;

namespace BelviNex.Printing;

public static class PrinterService
{
    /// <summary>
    /// Builds a sorted snapshot of printers; failures become entries instead of exceptions, so
    /// callers always get a list back.
    /// </summary>
    public static IReadOnlyList<PrinterInfo> ListPrinters()
    {
        var result = new List<PrinterInfo>();
        try
        {
            using var server = new LocalPrintServer();
            // The default name is read once; if that read fails it is null, so no entry is marked
            // as default.
            var defaultName = SafeDefaultName(server);
            foreach (var queue in server.GetPrintQueues(
                new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections }))
            {
                try
                {
                    // Refresh updates the status flags before they are read; a queue that fails
                    // here is still listed, with status "sconosciuto" and reported online.
                    queue.Refresh();
                    result.Add(new PrinterInfo(
                        queue.FullName, queue.FullName == defaultName,
                        queue.QueueStatus.ToString(), !queue.IsOffline && !queue.IsNotAvailable));
                }
                catch
                {
                    result.Add(new PrinterInfo(queue.FullName, queue.FullName == defaultName, "sconosciuto", true));
                }
            }
        }
        catch (Exception ex)
        {
            // If enumeration itself fails, an error pseudo-entry is appended after any printers
            // already added, so the failure text appears in the list.
            result.Add(new PrinterInfo("(elenco stampanti non disponibile: " + ex.Message + ")",
                false, "errore", false));
        }
        // The default printer comes first (true sorts above false), then the rest are ordered by
        // name.
        return result.OrderByDescending(p => p.IsDefault).ThenBy(p => p.Name).ToList();
    }

    private static string? SafeDefaultName(LocalPrintServer server)
    {
        // Exceptions from reading the default queue are swallowed so the listing can continue.
        try { return server.DefaultPrintQueue?.FullName; }
        catch { return null; }
    }

    /// <summary>
    /// When printerName is blank the dialog's own queue is kept; an unknown name throws before
    /// anything is printed.
    /// </summary>
    public static void Print(System.Windows.Documents.FixedDocument document, string? printerName, string jobName,
        double? widthMm = null, double? heightMm = null, int copies = 1)
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        if (!string.IsNullOrWhiteSpace(printerName))
        {
            using var server = new LocalPrintServer();
            dialog.PrintQueue = server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local,
                    EnumeratedPrintQueueTypes.Connections })
                .FirstOrDefault(q => q.FullName == printerName)
                ?? throw new InvalidOperationException($"Stampante «{printerName}» non trovata su questa postazione.");
        }
        // Starts from the dialog's ticket so queue defaults carry over, falling back to an empty
        // ticket.
        var ticket = dialog.PrintTicket ?? new PrintTicket();
        // Copies are clamped to 1..50, so 0 becomes 1 and 80 becomes 50.
        ticket.CopyCount = Math.Clamp(copies, 1, 50);
        // The custom page size applies only when both dimensions are given; a single dimension is
        // ignored.
        if (widthMm.HasValue && heightMm.HasValue)
        {
            ticket.PageMediaSize = new PageMediaSize(MmToDip(widthMm.Value), MmToDip(heightMm.Value));
            ticket.PageOrientation = PageOrientation.Portrait;
        }
        dialog.PrintTicket = ticket;
        dialog.PrintDocument(document.DocumentPaginator, jobName);
    }

    /// <summary>
    /// Captures the queue's current driver preferences as a label profile; user preferences take
    /// precedence over the default ticket.
    /// </summary>
    public static LabelPrintProfile ReadLabelProfile(string printerName)
    {
        using var server = new LocalPrintServer();
        using var queue = server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
            .FirstOrDefault(q => q.FullName == printerName)
            ?? throw new InvalidOperationException("Stampante non trovata.");
        var ticket = queue.UserPrintTicket ?? queue.DefaultPrintTicket
                     ?? throw new InvalidOperationException("Preferenze driver non disponibili.");
        var media = ticket.PageMediaSize;
        // Width and height are required because they become the profile's media size.
        if (media?.Width is null || media.Height is null)
            throw new InvalidOperationException(
                "Il driver non espone le dimensioni: specifica carta e orientamento nelle preferenze BELVINEX.");
        // The full ticket XML is stored in the profile so PrintLabel can later rebuild exactly
        // these driver settings.
        using var stream = ticket.GetXmlStream();
        using var reader = new StreamReader(stream);
        // Sizes are converted from 1/96-inch units to mm, so 384 becomes 101.6 mm; both landscape
        // variants count as landscape.
        var profile = new LabelPrintProfile(
            media.PageMediaSizeName?.ToString(),
            media.Width.Value / 96d * 25.4,
            media.Height.Value / 96d * 25.4,
            ticket.PageOrientation is PageOrientation.Landscape or PageOrientation.ReverseLandscape,
            2, 2, 1.5, 1.5, reader.ReadToEnd());
        profile.Validate();
        return profile;
    }

    public static void PrintLabel(Func<LabelPrintArea, System.Windows.Documents.FixedDocument> createDocument,
        string printerName, string jobName, LabelPrintProfile profile, int copies = 1)
    {
        profile.Validate();
        using var server = new LocalPrintServer();
        using var queue = server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
            .FirstOrDefault(q => q.FullName == printerName)
            ?? throw new InvalidOperationException("Stampante non trovata.");
        // Stored XML, when present, replaces the queue's ticket as the base for the merge.
        var driverTicket = queue.UserPrintTicket ?? queue.DefaultPrintTicket ?? new PrintTicket();
        if (!string.IsNullOrWhiteSpace(profile.DriverTicketXml))
        {
            using var memory = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(profile.DriverTicketXml));
            driverTicket = new PrintTicket(memory);
        }
        var desired = new PrintTicket
        {
            CopyCount = Math.Clamp(copies, 1, 50),
            PageOrientation = profile.Landscape ? PageOrientation.Landscape : PageOrientation.Portrait
        };
        // A paper name that parses as a known enum value is kept alongside the size; otherwise
        // only the custom size is requested.
        desired.PageMediaSize = Enum.TryParse<PageMediaSizeName>(profile.PaperName, out var paperName)
            ? new PageMediaSize(paperName, MmToDip(profile.MediaWidthMm), MmToDip(profile.MediaHeightMm))
            : new PageMediaSize(MmToDip(profile.MediaWidthMm), MmToDip(profile.MediaHeightMm));
        // The driver may adjust the requested values during the merge, which is why the result is
        // checked below.
        var validated = queue.MergeAndValidatePrintTicket(driverTicket, desired);
        var ticket = validated.ValidatedPrintTicket;
        var media = ticket.PageMediaSize;
        // The tolerance is 0.6 mm per side (about 2.27 DIP); a size mismatch or changed
        // orientation throws instead of printing on the wrong roll.
        if (media?.Width is null || media.Height is null ||
            Math.Abs(media.Width.Value - MmToDip(profile.MediaWidthMm)) > MmToDip(0.6) ||
            Math.Abs(media.Height.Value - MmToDip(profile.MediaHeightMm)) > MmToDip(0.6) ||
            (ticket.PageOrientation is PageOrientation.Landscape or PageOrientation.ReverseLandscape) != profile.Landscape)
            throw new InvalidOperationException(
                "Il driver ha modificato carta o orientamento. Verifica il rotolo nelle preferenze prima di stampare.");
        // The printable area is queried for the validated ticket, so it matches the media actually
        // sent.
        var capabilities = queue.GetPrintCapabilities(ticket);
        var area = capabilities.PageImageableArea
            ?? throw new InvalidOperationException("Il driver non espone l'area stampabile. Verifica il driver della stampante selezionata.");
        // The area's origin and extent are converted from DIP to mm and passed to the profile,
        // which yields the area given to the document callback.
        var printableArea = profile.PrintableArea(
            area.OriginWidth / 96d * 25.4,
            area.OriginHeight / 96d * 25.4,
            area.ExtentWidth / 96d * 25.4,
            area.ExtentHeight / 96d * 25.4);
        var document = createDocument(printableArea);
        var dialog = new System.Windows.Controls.PrintDialog { PrintQueue = queue, PrintTicket = ticket };
        dialog.PrintDocument(document.DocumentPaginator, jobName);
    }

    /// <summary>
    /// Uses 96 DIP per inch and 25.4 mm per inch, so 50 mm becomes about 189 DIP.
    /// </summary>
    public static double MmToDip(double mm) => mm / 25.4 * 96;
}
