namespace BelviNex.Core.Contracts;

/// <summary>Riga di vendita.</summary>
public sealed record SaleLineDto(
    long Id, int LineNo, long? ProductId, string ProductCode, long? SerialUnitId,
    string SerialOrImei, string Description, string Kind, double Quantity,
    long UnitPriceCents, long DiscountCents, long TotalCents, string VatCode,
    long VatCents, double ReturnedQuantity);

/// <summary>Pagamento ricevuto.</summary>
public sealed record PaymentDto(
    long Id, string Method, long AmountCents, string? Reference, string CreatedAt);
