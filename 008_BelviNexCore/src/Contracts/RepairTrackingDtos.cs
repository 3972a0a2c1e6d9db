/*
 * Turns a label roll's size, orientation and margins into a usable content area, rejects sizes
 * outside fixed limits, and intersects that area with a printable region reported by the driver.
 * Also declares records for repair tracking state, update requests and the tracked data.
 */
namespace BelviNex.Core.Contracts;

    public sealed record LabelPrintProfile(
        string PaperName,
        double MediaWidthMm,
        double MediaHeightMm,
        bool Landscape,
        double LeftMm = 2,
        double RightMm = 2,
        double TopMm = 1.5,
        double BottomMm = 1.5,
        string? DriverTicketXml = null)
    {
        /// <summary>
        /// Protezione fissa e non configurabile richiesta dai driver termici con zona non stampabile.
        /// </summary>
        public const double ExtraLeftMm = 3.05;

        /// <summary>
        /// Landscape swaps the media dimensions, so a 50 by 30 mm roll printed landscape gives a 30
        /// mm wide page.
        /// </summary>
        public double PageWidthMm => Landscape ? MediaHeightMm : MediaWidthMm;
        public double PageHeightMm => Landscape ? MediaWidthMm : MediaHeightMm;
        /// <summary>
        /// The fixed left protection is subtracted too: a 60 mm page with default margins leaves 60
        /// − 2 − 3.05 − 2 = 52.95 mm.
        /// </summary>
        public double ContentWidthMm => PageWidthMm - LeftMm - ExtraLeftMm - RightMm;
        public double ContentHeightMm => PageHeightMm - TopMm - BottomMm;

        public void Validate()
        {
            // Non-finite values, media outside 20–300 by 15–500 mm, negative margins, or content
            // smaller than 20 by 12 mm all throw.
            if (new[] { MediaWidthMm, MediaHeightMm, LeftMm, RightMm, TopMm, BottomMm }.Any(v => !double.IsFinite(v))
                || MediaWidthMm < 20 || MediaWidthMm > 300 || MediaHeightMm < 15 || MediaHeightMm > 500
                || new[] { LeftMm, RightMm, TopMm, BottomMm }.Any(v => v < 0)
                || ContentWidthMm < 20 || ContentHeightMm < 12)
                throw new BelviNex.Core.Logic.ValidationException("Formato etichetta o margini non validi. Verifica carta e orientamento della stampante selezionata.");
        }

        /// <summary>
        /// Each edge takes the tighter of the profile margin and the driver region: the left and
        /// top edges use the larger offset, with the left protection added after. The right and
        /// bottom edges use the smaller limit. A null width or height means the whole page.
        /// </summary>
        public LabelPrintArea PrintableArea(double left = 0, double top = 0, double? width = null, double? height = null)
        {
            Validate();
            var availableWidth = width ?? PageWidthMm;
            var availableHeight = height ?? PageHeightMm;
            if (new[] { left, top, availableWidth, availableHeight }.Any(v => !double.IsFinite(v)) || left < 0 || top < 0 || availableWidth <= 0 || availableHeight <= 0)
                throw new BelviNex.Core.Logic.ValidationException("Area stampabile del driver non valida.");
            var area = new LabelPrintArea(
                Math.Max(LeftMm, left) + ExtraLeftMm,
                Math.Max(TopMm, top),
                Math.Min(PageWidthMm - RightMm, left + availableWidth),
                Math.Min(PageHeightMm - BottomMm, top + availableHeight));
            // This check runs after intersecting with the driver region, so it can fail even when
            // Validate passed.
            if (area.WidthMm < 20 || area.HeightMm < 12) throw new BelviNex.Core.Logic.ValidationException("Area stampabile troppo piccola dopo i margini e la protezione sinistra. Verifica il formato del rotolo.");
            return area;
        }
    }

    public sealed record RepairTrackingDto(bool Enabled, string? Url, string? Message, long Version, string? LastSentAt, string? LastError, bool Confirmed);
    public sealed record RepairTrackingRequest(long ExpectedVersion, bool Enabled, string? Message, bool RenewLink = false);
    public sealed record RepairTrackingData(string? Reference, string Status, string Site, string Message, string UpdatedAt);
