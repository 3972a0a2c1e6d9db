/*
 * Holds the editable form state of one energy case as text and selection fields. From turns an
 * EnergyCaseDto into a draft, and ToRequest validates the draft and turns it back into an
 * EnergyCaseUpsertRequest. Amounts are kept as text and parsed into cents only when needed. The
 * saving estimate is recomputed from the bill and offer texts each time it is read.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
namespace BelviNex.Client.ViewModels;
public sealed partial class EnergyCaseDraft : ObservableObject
{
    [ObservableProperty] private CustomerDto? _customer;
    [ObservableProperty] private Choice? _kind;
    [ObservableProperty] private string _pod = "";
    [ObservableProperty] private string _pdr = "";
    [ObservableProperty] private string _currentProvider = "";
    [ObservableProperty] private string _annualKwhText = "";
    [ObservableProperty] private string _annualSmcText = "";
    /// <summary>
    /// Editing this text, or the offer estimate below, raises change notifications for
    /// EstimatedSavingCents and SavingText, so the comparison refreshes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EstimatedSavingCents), nameof(SavingText))] private string _billAmountText = "";
    [ObservableProperty] private string _offerProvider = "";
    [ObservableProperty] private string _offerName = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EstimatedSavingCents), nameof(SavingText))] private string _offerEstimateText = "";
    [ObservableProperty] private string _commissionText = "";
    [ObservableProperty] private Choice? _status;
    [ObservableProperty] private DateTime? _deadline;
    [ObservableProperty] private string _notes = "";
    public long? Id { get; init; }
    /// <summary>
    /// ToRequest sends this back only when Id is set; a new case sends null.
    /// </summary>
    public long Version { get; init; }

    public long? EstimatedSavingCents
    {
        get
        {
            long b, o;
            // Null unless both texts parse; if they parse to 12000 and 9550 cents, the saving is
            // 2450.
            return !Money.TryParseCents(BillAmountText, out b) || !Money.TryParseCents(OfferEstimateText, out o) ? null : b - o;
        }
    }

    /// <summary>
    /// A negative saving is shown with its sign flipped, as the extra cost of the offer.
    /// </summary>
    public string SavingText => EstimatedSavingCents is { } risparmio
        ? risparmio >= 0 ? $"Risparmio stimato: {Money.Format(risparmio)} per periodo di bolletta" : $"Attenzione: l'offerta costa {Money.Format(-risparmio)} in più"
        : "Inserisci importo bolletta attuale e stima dell'offerta per il confronto.";

    public static EnergyCaseDraft From(EnergyCaseDto c, IReadOnlyList<Choice> kinds, IReadOnlyList<Choice> statuses)
    {
        var estimate = "";
        // Only the offer estimate is read back from the comparison JSON. Malformed JSON is
        // ignored, so the estimate stays empty.
        if (!string.IsNullOrEmpty(c.ComparisonJson))
        {
            try
            {
                using var j = JsonDocument.Parse(c.ComparisonJson);
                // Amounts are formatted with " €" stripped, so the box holds only the amount text.
                if (j.RootElement.TryGetProperty("offerEstimateCents", out var e) && e.TryGetInt64(out var v)) estimate = Money.Format(v).Replace(" €", "");
            }
            catch (JsonException) { }
        }
        return new EnergyCaseDraft
        {
            Id = c.Id,
            Version = c.Version,
            Kind = kinds.FirstOrDefault(k => k.Code == c.Kind),
            Pod = c.Pod ?? "",
            Pdr = c.Pdr ?? "",
            CurrentProvider = c.CurrentProvider ?? "",
            AnnualKwhText = c.AnnualKwh?.ToString("0.##") ?? "",
            AnnualSmcText = c.AnnualSmc?.ToString("0.##") ?? "",
            BillAmountText = c.BillAmountCents is { } bolletta ? Money.Format(bolletta).Replace(" €", "") : "",
            OfferProvider = c.OfferProvider ?? "",
            OfferName = c.OfferName ?? "",
            OfferEstimateText = estimate,
            CommissionText = c.CommissionCents is { } provv ? Money.Format(provv).Replace(" €", "") : "",
            Status = statuses.FirstOrDefault(s => s.Code == c.Status),
            Deadline = c.Deadline is { Length: 10 } d && DateTime.TryParse(d, out var dt) ? dt : null,
            Notes = c.Notes ?? "",
            Customer = c.CustomerId is { } cid ? new CustomerDto(cid, "privato", c.CustomerName ?? "", null, null, null, null, null, null, null, null, null, null, null, null, null, null, "IT", null, false, false, true, null, "", "", 0L) : null
        };
    }

    private static string? Clean(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// Blank text gives null, and non-blank text that does not parse throws, naming the field.
    /// </summary>
    private static long? Cents(string text, string field) => string.IsNullOrWhiteSpace(text) ? null : Money.TryParseCents(text, out var c) ? c : throw new ValidationException($"{field}: importo non valido.");
    /// <summary>
    /// A comma is treated as the decimal separator, so "2700,5" parses as 2700.5.
    /// </summary>
    private static double? Number(string text, string field) => string.IsNullOrWhiteSpace(text) ? null : double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : throw new ValidationException($"{field}: numero non valido.");

    public EnergyCaseUpsertRequest ToRequest(string siteCode)
    {
        // With no kind chosen, the case is saved as "luce".
        var kind = Kind?.Code ?? "luce";
        // The POD is checked unless the kind is gas, and only when it is filled in. For example,
        // "IT001E12345678" has 14 characters and passes.
        if (kind != "gas" && !string.IsNullOrWhiteSpace(Pod) && (Pod.Trim().Length is < 14 or > 15 || !Pod.Trim().StartsWith("IT", StringComparison.OrdinalIgnoreCase))) throw new ValidationException("POD non valido: inizia con IT ed ha 14-15 caratteri.");
        // The PDR is checked unless the kind is luce, and must be exactly 14 ASCII digits.
        if (kind != "luce" && !string.IsNullOrWhiteSpace(Pdr) && (Pdr.Trim().Length != 14 || !Pdr.Trim().All(char.IsAsciiDigit))) throw new ValidationException("PDR non valido: 14 cifre.");
        var estimate = Cents(OfferEstimateText, "Stima offerta");
        // Comparison JSON is written only when an offer estimate is given, and it also carries the
        // bill cents.
        var comparison = estimate is null ? null : JsonSerializer.Serialize(new { offerEstimateCents = estimate, billCents = Cents(BillAmountText, "Bolletta"), notes = "Confronto su importi dichiarati dal cliente e stima dell'offerta inserita dall'operatore." });
        // The POD is upper-cased and the status defaults to "bozza".
        return new EnergyCaseUpsertRequest(siteCode, Customer?.Id, kind, Clean(Pod)?.ToUpperInvariant(), Clean(Pdr), Clean(CurrentProvider), Number(AnnualKwhText, "kWh annui"), Number(AnnualSmcText, "Smc annui"), Cents(BillAmountText, "Bolletta"), Clean(OfferProvider), Clean(OfferName), null, comparison, EstimatedSavingCents, Cents(CommissionText, "Provvigione"), Status?.Code ?? "bozza", Deadline?.ToString("yyyy-MM-dd"), Clean(Notes), Id is null ? null : Version);
    }
}
