/*
 * Builds single-page WPF FixedDocuments for printing: product and repair labels, roll-paper sale
 * receipts, A4 repair intake or delivery forms, and cash closure slips. Each public builder stacks
 * elements made by the shared helpers Text, Row, Rule, Section and Barcode into a StackPanel. It
 * places that panel on a FixedPage sized in millimetres through PrinterService.MmToDip, and Wrap
 * turns the page into a document. Labels go through FittedLabel, which checks the profile and
 * barcode, then rebuilds the body at smaller and smaller font sizes until the measured content
 * fits the printable area. If nothing fits, it throws rather than truncating.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;

namespace BelviNex.Printing;

public static class PrintDocuments
{
    private static readonly Brush Black = Brushes.Black;
    /// <summary>
    /// One FontFamily instance is shared by every TextBlock that Text creates.
    /// </summary>
    private static readonly FontFamily Font = new("Segoe UI");

    /// <summary>
    /// Builds a LabelPrintProfile from only the label size, passing fixed values for the other
    /// constructor arguments, and delegates to the profile overload.
    /// </summary>
    public static FixedDocument ProductLabel(string description, long priceCents, string barcode, string code, double widthMm = 62, double heightMm = 29)
        => ProductLabel(description, priceCents, barcode, code, new LabelPrintProfile(null, widthMm, heightMm, false, 2, 2, 1.5, 1.5, null));

    /// <summary>
    /// The body callback runs once per font size that FittedLabel tries. The code and price row is
    /// drawn one point larger than the description.
    /// </summary>
    public static FixedDocument ProductLabel(string description, long priceCents, string barcode, string code,
        LabelPrintProfile profile, LabelPrintArea? area = null)
        => FittedLabel(profile, area, barcode, size =>
        {
            // A new panel is built on every call because the previous attempt's panel and its
            // children already belong to that discarded attempt.
            var panel = new StackPanel();
            panel.Children.Add(Text(description, size, true));
            panel.Children.Add(Row(code, Money.Format(priceCents), size + 1, true));
            return panel;
        });

    public static FixedDocument RepairLabel(RepairDto repair, double widthMm = 62, double heightMm = 29)
        => RepairLabel(repair, new LabelPrintProfile(null, widthMm, heightMm, false, 2, 2, 1.5, 1.5, null));

    /// <summary>
    /// The barcode comes from repair.Barcode, so an invalid value there makes FittedLabel throw
    /// before any layout.
    /// </summary>
    public static FixedDocument RepairLabel(RepairDto repair, LabelPrintProfile profile, LabelPrintArea? area = null)
        => FittedLabel(profile, area, repair.Barcode, size =>
        {
            var panel = new StackPanel();
            panel.Children.Add(Text(repair.DisplayNumber + " · " + Iso.ToLocalDisplay(repair.CreatedAt), size, true));
            panel.Children.Add(Text(repair.CustomerName ?? "", size));
            // Only non-blank parts are joined. For example, brand "X", a null model and IMEI "123"
            // give "X · IMEI 123".
            panel.Children.Add(Text(string.Join(" · ",
                new[] { repair.Brand, repair.Model, repair.Imei is null ? null : "IMEI " + repair.Imei, repair.Serial is null ? null : "S/N " + repair.Serial }
                    .Where(x => !string.IsNullOrWhiteSpace(x))), size));
            return panel;
        });

    /// <summary>
    /// Tries font sizes from 9 down to 6.5 in half-point steps, six attempts in all. It returns the
    /// first layout whose measured height fits the printable area and throws if even 6.5 pt
    /// overflows.
    /// </summary>
    private static FixedDocument FittedLabel(
        LabelPrintProfile profile,
        LabelPrintArea? printArea,
        string? barcode,
        Func<double, StackPanel> body)
    {
        profile.Validate();
        // A blank barcode is allowed and gives a label with no barcode. A non-blank value that
        // fails EAN-13 validation stops printing before anything is laid out.
        if (!string.IsNullOrWhiteSpace(barcode) && !Ean13.IsValid(barcode))
            throw new InvalidOperationException("Il barcode non è un EAN-13 valido. Verifica il codice prima di stampare l'etichetta.");
        // An explicit print area passed by the caller takes precedence over the one derived from
        // the profile.
        var area = printArea ?? profile.PrintableArea();
        var areaWidth = PrinterService.MmToDip(area.WidthMm);
        var areaHeight = PrinterService.MmToDip(area.HeightMm);
        for (var size = 9.0; size >= 6.5; size -= .5)
        {
            var panel = body(size);
            panel.Width = areaWidth;
            // The header has a fixed 14 mm logo column, a 2 mm gap, and a star column that takes
            // the remaining width for the barcode.
            var header = new Grid
            {
                Width = areaWidth,
                Margin = new Thickness(0, 0, 0, 2)
            };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(PrinterService.MmToDip(14)) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(PrinterService.MmToDip(2)) });
            header.ColumnDefinitions.Add(new ColumnDefinition());
            // The logo text stays at 8 pt on every attempt, so shrinking only affects the body
            // rows.
            header.Children.Add(Text("ELRAVIA\nONE", 8, true));
            if (barcode != null && Ean13.IsValid(barcode))
            {
                // The 16 mm subtracted here is the logo column plus the gap. For an area 58 mm
                // wide this leaves 42 mm, and the bars get 38 mm after the 2 mm padding on each
                // side.
                var available = areaWidth - PrinterService.MmToDip(16);
                // This check does not depend on the font size, so a narrow area throws on the
                // first attempt.
                if (available < PrinterService.MmToDip(30))
                    throw new InvalidOperationException("Etichetta troppo stretta per logo e barcode. Verifica l'orientamento o scegli un formato più largo.");
                var barcodeBox = new Border { Padding = new Thickness(PrinterService.MmToDip(2), 0, PrinterService.MmToDip(2), 0) };
                barcodeBox.Child = Barcode(barcode, available - PrinterService.MmToDip(4), PrinterService.MmToDip(8.5), HorizontalAlignment.Center);
                Grid.SetColumn(barcodeBox, 2);
                header.Children.Add(barcodeBox);
            }
            // The header goes above the body rows, and it is created after them on each attempt.
            panel.Children.Insert(0, header);
            // Measuring with unlimited height gives the natural height at this width. Wrapping
            // text breaks lines to fit the width, which makes the height grow.
            panel.Measure(new Size(areaWidth, double.PositiveInfinity));
            // The 0.01 DIP tolerance absorbs floating-point rounding from the millimetre
            // conversions.
            if (panel.DesiredSize.Height <= areaHeight + .01)
            {
                // The page has the full label size, and the panel is offset to the printable
                // area's top-left corner.
                var page = Page(profile.PageWidthMm, profile.PageHeightMm);
                FixedPage.SetLeft(panel, PrinterService.MmToDip(area.LeftMm));
                FixedPage.SetTop(panel, PrinterService.MmToDip(area.TopMm));
                // The panel is arranged at the size that was just tested, so the printed layout
                // matches the one that passed the fit check.
                panel.Arrange(new Rect(0, 0, areaWidth, panel.DesiredSize.Height));
                return Wrap(page, panel);
            }
        }
        // Reached only when the 6.5 pt attempt still overflows the area height.
        throw new InvalidOperationException("Il contenuto completo non entra nell'etichetta. Seleziona un'etichetta più lunga: nessun campo è stato troncato.");
    }

    /// <summary>
    /// Website is optional. RepairDocument leaves it out of the header line when it is null.
    /// </summary>
    public sealed record CompanyInfo(string Name, string Address, string Phone, string VatNumber, string? Website);

    /// <summary>
    /// The page height is estimated from item counts rather than measured. The default width
    /// matches an 80 mm roll.
    /// </summary>
    public static FixedDocument Receipt(SaleDto sale, CompanyInfo company, string siteName, double widthMm = 80)
    {
        var panel = new StackPanel { Margin = new Thickness(PrinterService.MmToDip(3)) };
        panel.Children.Add(Text(company.Name, 11, true, alignment: TextAlignment.Center));
        panel.Children.Add(Text(siteName + " · " + company.Phone, 8, alignment: TextAlignment.Center));
        panel.Children.Add(Text("RICEVUTA NON FISCALE", 9, true, 6, TextAlignment.Center));
        panel.Children.Add(Text(sale.DisplayNumber + " · " + Iso.ToLocalDisplay(sale.CreatedAt, true), 8, alignment: TextAlignment.Center));
        if (sale.CustomerName is not null) panel.Children.Add(Text("Cliente: " + sale.CustomerName, 8, marginTop: 4));
        panel.Children.Add(Rule());
        foreach (var line in sale.Lines)
        {
            // Receipt descriptions are cut to 48 characters with Truncate, unlike labels, which
            // never truncate.
            panel.Children.Add(Text(Truncate(line.Description, 48), 8, marginTop: 2));
            // The quantity format drops trailing zeros, so 2 prints as "2" and 1.5 as "1.5". The
            // discount appears only when it is positive.
            panel.Children.Add(Row($"  {line.Quantity:0.##} × {Money.Format(line.UnitPriceCents)}" + (line.DiscountCents > 0 ? " − " + Money.Format(line.DiscountCents) : ""), Money.Format(line.TotalCents), 8));
        }
        panel.Children.Add(Rule());
        if (sale.DiscountCents > 0) panel.Children.Add(Row("Sconto", "− " + Money.Format(sale.DiscountCents), 8));
        panel.Children.Add(Row("TOTALE", Money.Format(sale.TotalCents), 12, true));
        foreach (var payment in sale.Payments)
            panel.Children.Add(Row(BelviNex.Core.Domain.PaymentMethods.Label(payment.Method), Money.Format(payment.AmountCents), 8));
        if (sale.ChangeDueCents > 0) panel.Children.Add(Row("Resto", Money.Format(sale.ChangeDueCents), 8));
        foreach (var vat in sale.VatBreakdown)
            panel.Children.Add(Row($"IVA {vat.Code} ({vat.Rate:0.##}%) imponibile {Money.Format(vat.NetCents)}", Money.Format(vat.VatCents), 7));
        if (!string.IsNullOrWhiteSpace(sale.Notes)) panel.Children.Add(Text(sale.Notes, 7, marginTop: 4));
        panel.Children.Add(Text("Documento gestionale non valido ai fini fiscali. Grazie e arrivederci.", 7, marginTop: 8, alignment: TextAlignment.Center));
        // Each line counts as two rows plus eight fixed rows, at 6 mm per row on a 60 mm base,
        // with a 90 mm minimum. For example, 3 lines, 1 payment and 1 VAT row give 60 +
        // (6+1+1+8)*6 = 156 mm.
        var height = Math.Max(90, 60 + (sale.Lines.Count * 2 + sale.Payments.Count + sale.VatBreakdown.Count + 8) * 6);
        return Wrap(Page(widthMm, height), panel);
    }

    /// <summary>
    /// Produces an A4 page. The delivery flag switches the title, adds the diagnosis and parts
    /// sections, adds total and balance to the amounts, hides the promised date and changes the
    /// closing text.
    /// </summary>
    public static FixedDocument RepairDocument(
        RepairDto repair,
        CompanyInfo company,
        string siteName,
        bool delivery,
        RepairSecretsDto? secrets = null)
    {
        var page = Page(210, 297);
        var panel = new StackPanel { Margin = new Thickness(PrinterService.MmToDip(18)) };
        panel.Children.Add(Text(company.Name, 16, true));
        panel.Children.Add(Text($"{company.Address} · {company.Phone} · P.IVA {company.VatNumber}" + (company.Website is null ? "" : " · " + company.Website), 9));
        panel.Children.Add(Text(delivery ? "RICEVUTA DI CONSEGNA RIPARAZIONE" : "MODULO DI ACCETTAZIONE RIPARAZIONE", 14, true, 16));
        panel.Children.Add(Text($"Rapporto {repair.DisplayNumber} · Sede {siteName} · Data {Iso.ToLocalDisplay(repair.CreatedAt, true)}", 10));
        // The repair barcode is always drawn here, whether or not the tracking link section
        // follows.
        panel.Children.Add(Barcode(repair.Barcode, PrinterService.MmToDip(60), PrinterService.MmToDip(14), HorizontalAlignment.Left));
        if (!string.IsNullOrWhiteSpace(repair.TrackingUrl))
        {
            panel.Children.Add(Text("STATO RIPARAZIONE ONLINE · LINK PERSONALE", 9, true, 8));
            panel.Children.Add(Text(repair.TrackingUrl, 7));
            panel.Children.Add(Text("Conserva questo link: permette di consultare lo stato condiviso dal negozio.", 7));
        }

        // Name and phone are concatenated on separate lines without a null filter.
        panel.Children.Add(Section("Cliente", repair.CustomerName + "\n" + repair.CustomerPhone));
        panel.Children.Add(Section("Dispositivo", string.Join("\n", new[]
        {
            repair.DeviceType,
            (repair.Brand + " " + repair.Model).Trim(),
            repair.Color is null ? null : "Colore: " + repair.Color,
            repair.Imei is null ? null : "IMEI: " + repair.Imei,
            repair.Serial is null ? null : "Seriale: " + repair.Serial,
            repair.CosmeticState is null ? null : "Stato estetico: " + repair.CosmeticState,
            repair.Accessories is null ? null : "Accessori consegnati: " + repair.Accessories
        }.Where(s => !string.IsNullOrWhiteSpace(s)))));
        panel.Children.Add(Section("Problema segnalato", repair.Issue));
        if (delivery)
        {
            panel.Children.Add(Section("Diagnosi e lavoro eseguito", string.Join("\n", new[] { repair.Diagnosis, repair.WorkPerformed }.Where(s => !string.IsNullOrWhiteSpace(s)))));
            if (repair.Parts.Count > 0)
                panel.Children.Add(Section("Ricambi", string.Join("\n", repair.Parts.Where(p => p.Status != "rilasciato").Select(p => $"{p.Quantity:0.##} × {p.Description}"))));
        }

        // Amount lines are collected first so that the section appears only when at least one
        // applies.
        var amounts = new List<string>();
        if (repair.EstimateCents is not null) amounts.Add("Preventivo: " + Money.Format(repair.EstimateCents));
        if (repair.DepositCents > 0) amounts.Add("Acconto versato: " + Money.Format(repair.DepositCents));
        if (delivery && repair.TotalCents is not null)
        {
            amounts.Add("Totale: " + Money.Format(repair.TotalCents));
            amounts.Add("Saldo: " + Money.Format(repair.BalanceDueCents));
        }
        if (amounts.Count > 0) panel.Children.Add(Section("Importi", string.Join("\n", amounts)));
        // A 10-character value is shown as a business date, and a longer one as a local timestamp.
        if (repair.PromisedAt is not null && !delivery)
            panel.Children.Add(Section("Consegna prevista", repair.PromisedAt.Length == 10 ? Iso.BusinessDateDisplay(repair.PromisedAt) : Iso.ToLocalDisplay(repair.PromisedAt, true)));
        // The secrets section appears only when secrets are passed. Unlike the other sections it
        // keeps any non-null entry, even a blank one.
        if (secrets is not null)
            panel.Children.Add(Section("Dati di accesso (copia laboratorio, non consegnare al cliente)", string.Join("\n", new[]
            {
                secrets.UnlockPin is null ? null : "PIN: " + secrets.UnlockPin,
                secrets.UnlockPattern is null ? null : "Sequenza: " + secrets.UnlockPattern,
                secrets.AccountInfo
            }.Where(s => s is not null))));
        panel.Children.Add(Text(delivery
            ? "Il cliente dichiara di aver ritirato il dispositivo e di averne verificato il funzionamento. La riparazione è coperta da garanzia secondo le condizioni esposte in negozio."
            : "Il cliente autorizza la diagnosi e l'eventuale riparazione. I dati presenti sul dispositivo potrebbero andare perduti: si consiglia il backup preventivo. Il dispositivo non ritirato entro 90 giorni dall'avviso potrà essere considerato abbandonato ai sensi dell'art. 2756 c.c.", 8, marginTop: 18));
        // Two equal star columns place the customer and shop signature lines side by side.
        var signatures = new Grid { Margin = new Thickness(0, 28, 0, 0) };
        signatures.ColumnDefinitions.Add(new ColumnDefinition());
        signatures.ColumnDefinitions.Add(new ColumnDefinition());
        var left = Text("Firma del cliente ______________________________", 9);
        var right = Text("Per ELRAVIA ______________________________", 9);
        Grid.SetColumn(right, 1);
        signatures.Children.Add(left);
        signatures.Children.Add(right);
        panel.Children.Add(signatures);

        return Wrap(page, panel);
    }

    /// <summary>
    /// Prints on an 80 mm page whose height grows with the operator count. For example, 3 operators
    /// give max(100, 70 + 13*6) = 148 mm.
    /// </summary>
    public static FixedDocument CashClosure(CashSummaryDto summary, string siteName, string operatorName)
    {
        var panel = new StackPanel { Margin = new Thickness(PrinterService.MmToDip(3)) };
        panel.Children.Add(Text("CHIUSURA DI CASSA", 11, true, alignment: TextAlignment.Center));
        panel.Children.Add(Text(siteName + " · " + Iso.BusinessDateDisplay(summary.BusinessDate), 8, alignment: TextAlignment.Center));
        panel.Children.Add(Text("Operatore: " + operatorName, 8, marginTop: 4));
        panel.Children.Add(Rule());
        // The invariant culture keeps the sales count free of locale-specific group separators.
        panel.Children.Add(Row("Vendite", summary.SalesCount.ToString(System.Globalization.CultureInfo.InvariantCulture), 8));
        panel.Children.Add(Row("Totale", Money.Format(summary.TotalCents), 10, true));
        panel.Children.Add(Row("Contanti", Money.Format(summary.CashCents), 8));
        panel.Children.Add(Row("Carte/Bancomat", Money.Format(summary.CardCents), 8));
        panel.Children.Add(Row("Altro", Money.Format(summary.OtherCents), 8));
        panel.Children.Add(Row("Resi", "− " + Money.Format(summary.ReturnsCents), 8));
        // Counted cash and the difference are printed only when a closure has been recorded.
        if (summary.Closure is not null)
        {
            panel.Children.Add(Rule());
            panel.Children.Add(Row("Contanti contati", Money.Format(summary.Closure.CashCountedCents), 8));
            panel.Children.Add(Row("Differenza", Money.Format(summary.Closure.DifferenceCents), 9, true));
        }
        panel.Children.Add(Rule());
        foreach (var row in summary.ByOperator)
            panel.Children.Add(Row(row.OperatorName, $"{row.SalesCount} · {Money.Format(row.TotalCents)}", 8));
        return Wrap(Page(80, Math.Max(100, 70 + (summary.ByOperator.Count + 10) * 6)), panel);
    }

    private static FixedPage Page(double widthMm, double heightMm)
    {
        return new FixedPage { Width = PrinterService.MmToDip(widthMm), Height = PrinterService.MmToDip(heightMm), Background = Brushes.White };
    }

    /// <summary>
    /// Places the content on the page and sets the paginator's page size to the page's own width
    /// and height, so the document reports the same size it was laid out at.
    /// </summary>
    private static FixedDocument Wrap(FixedPage page, UIElement content)
    {
        page.Children.Add(content);
        var document = new FixedDocument { DocumentPaginator = { PageSize = new Size(page.Width, page.Height) } };
        var pageContent = new PageContent { Child = page };
        document.Pages.Add(pageContent);
        return document;
    }

    /// <summary>
    /// Sizes are given in points and converted to DIPs at 96/72, so 9 pt becomes 12 DIP. Wrapping
    /// is on, which is what lets FittedLabel's measurement grow in height.
    /// </summary>
    private static TextBlock Text(string text, double size, bool bold = false, double marginTop = 0,
        TextAlignment alignment = TextAlignment.Left) => new()
    {
        Text = text,
        FontSize = size * 96.0 / 72.0,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        FontFamily = Font,
        Foreground = Black,
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = alignment,
        Margin = new Thickness(0, marginTop, 0, 0)
    };

    /// <summary>
    /// The right column is auto-sized so amounts keep their natural width. The left text takes the
    /// remaining width and wraps when it is too long.
    /// </summary>
    private static UIElement Row(string left, string right, double size, bool bold = false)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var l = Text(left, size, bold);
        var r = Text(right, size, bold, alignment: TextAlignment.Right);
        Grid.SetColumn(r, 1);
        grid.Children.Add(l);
        grid.Children.Add(r);
        return grid;
    }

    /// <summary>
    /// Draws a 1 DIP horizontal line with 4 DIP of space above and below.
    /// </summary>
    private static UIElement Rule() => new Border
    {
        BorderBrush = Black,
        BorderThickness = new Thickness(0, 0, 0, 1),
        Margin = new Thickness(0, 4, 0, 4)
    };

    /// <summary>
    /// The title is upper-cased with the invariant culture and set at 8 pt bold above a 10 pt body.
    /// </summary>
    private static UIElement Section(string title, string body)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(Text(title.ToUpperInvariant(), 8, true));
        panel.Children.Add(Text(body, 10, marginTop: 2));
        return panel;
    }

    /// <summary>
    /// An EAN-13 symbol spans 95 modules. The module width is floored to 0.01 DIP so the bars never
    /// exceed the requested width. For example, a width of 100 gives a module of 1.05 and a canvas
    /// of 99.75.
    /// </summary>
    public static UIElement Barcode(string ean13, double width, double height,
        HorizontalAlignment alignment = HorizontalAlignment.Center)
    {
        var modules = Ean13.Modules(ean13);
        var module = Math.Floor(width / 95.0 * 100) / 100;
        var canvas = new Canvas { Width = module * 95, Height = height, HorizontalAlignment = alignment, Margin = new Thickness(0, 4, 0, 0) };
        for (var i = 0; i < modules.Length; i++)
            if (modules[i])
            {
                // The start, centre and end guard patterns run full height. The other bars are 10
                // DIP shorter, leaving room for the digits underneath.
                var guard = i < 3 || (i >= 45 && i < 50) || i >= 92;
                var bar = new Rectangle { Width = module, Height = guard ? height : height - 10, Fill = Black };
                Canvas.SetLeft(bar, i * module);
                Canvas.SetTop(bar, 0);
                canvas.Children.Add(bar);
            }
        // The digits are grouped as the first digit, the next six and the remaining ones.
        // Substring(1, 6) requires a value of at least 7 characters.
        var label = Text($"{ean13[0]}   {ean13.Substring(1, 6)}   {ean13.Substring(7)}", 7, alignment: TextAlignment.Center);
        label.Width = canvas.Width;
        Canvas.SetTop(label, height - 10);
        canvas.Children.Add(label);
        return canvas;
    }

    /// <summary>
    /// Keeps max - 1 characters and adds an ellipsis, so the result is exactly max long. For
    /// example, 50 characters with max 48 become 47 plus "…".
    /// </summary>
    private static string Truncate(string value, int max) => value.Length <= max ? value : value[..(max - 1)] + "…";
}
