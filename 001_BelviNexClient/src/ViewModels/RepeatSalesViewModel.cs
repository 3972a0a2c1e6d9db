/*
 * Observable line models for a sale screen: cart lines priced in whole cents, payment entries and
 * lines picked for a return. Each cart line and payment turns itself into the request or input
 * record that the calling code sends on. Cart totals are computed rather than stored, so the
 * partial change hooks keep bindings current.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelviNex.Client.Converters;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;

namespace BelviNex.Client.ViewModels;

public sealed partial class CartLine : ObservableObject
{
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private double _quantity = 1;
    [ObservableProperty] private long _unitPriceCents;
    [ObservableProperty] private long _discountCents;
    public string Kind { get; init; } = "prodotto";
    public double VatRate { get; init; } = 22;
    public string? ProductCode { get; init; }
    public long? ProductId { get; init; }
    public long? SerialUnitId { get; init; }
    public string? SerialOrImei { get; init; }
    public bool IsTelecom { get; init; }
    public string? VatCode { get; init; }
    public long ListPriceCents { get; init; }
    /// <summary>
    /// The product comes from Money.MultiplyQuantity, then the discount is taken off, with zero as
    /// the floor. For example, 1000 cents × 2 gives 2000, and a 2500 discount yields 0, not -500.
    /// </summary>
    public long TotalCents => Math.Max(0, Money.MultiplyQuantity(UnitPriceCents, Quantity) - DiscountCents);
    public string KindLabel => Labels.Generic(Kind);

    /// <summary>
    /// TotalCents has no backing field, so each of its three inputs raises the notification for it.
    /// Without these hooks, a bound total would stay stale after an edit.
    /// </summary>
    partial void OnQuantityChanged(double value) => OnPropertyChanged(nameof(TotalCents));
    partial void OnUnitPriceCentsChanged(long value) => OnPropertyChanged(nameof(TotalCents));
    partial void OnDiscountCentsChanged(long value) => OnPropertyChanged(nameof(TotalCents));

    /// <summary>Line for one scanned serialised unit: quantity 1 at its product's price.</summary>
    public static CartLine FromSerial(ProductDto product, SerialUnitDto serial) => new()
    {
        ProductId = product.Id,
        ProductCode = product.Code,
        Description = product.Description,
        UnitPriceCents = product.PriceCents,
        ListPriceCents = product.PriceCents,
        VatCode = product.VatCode,
        VatRate = product.VatRate,
        SerialUnitId = serial.Id,
        SerialOrImei = serial.Imei ?? serial.Serial,
    };

    /// <summary>
    /// ToRequest carries SerialUnitId but not VatRate. ToInput carries VatRate as well, passes null
    /// in its ninth position and puts SerialUnitId last.
    /// </summary>
    public SaleLineRequest ToRequest() => new(ProductId, SerialUnitId, Description, Kind, Quantity, UnitPriceCents, DiscountCents, VatCode);
    public SaleLineInput ToInput() => new(ProductId, Description, Kind, Quantity, UnitPriceCents, DiscountCents, VatCode!, VatRate, null, SerialUnitId);
}

public sealed partial class PaymentEntry : ObservableObject
{
    [ObservableProperty] private long _amountCents;
    [ObservableProperty] private string? _reference;
    public string Method { get; init; } = "contanti";
    public string MethodLabel => PaymentMethods.Label(Method);
    /// <summary>
    /// A blank or whitespace reference is sent as null. Any other reference is trimmed first.
    /// </summary>
    public PaymentRequest ToRequest() => new(Method, AmountCents, string.IsNullOrWhiteSpace(Reference) ? null : Reference.Trim());
}

public sealed partial class ReturnLine : ObservableObject
{
    public required SaleLineDto Line { get; init; }
    [ObservableProperty] private bool _selected;
    [ObservableProperty] private double _quantity;
    /// <summary>
    /// This is what can still be returned: for example, 5 sold with 2 already returned leaves 3.
    /// </summary>
    public double MaxQuantity => Line.Quantity - Line.ReturnedQuantity;
}
