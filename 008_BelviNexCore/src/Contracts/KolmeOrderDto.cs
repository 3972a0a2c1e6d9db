namespace BelviNex.Core.Contracts;

// Kolme boundary typed row for /api/kolme/orders.
// Mirrors the orders table; ReceiptId null until the receipt is linked.
public sealed record KolmeOrderDto(
    string Id,
    string SiteCode,
    string? Phone,
    string OperatorId,
    string SizeId,
    string? Description,
    long AmountCents,
    string BaselineId,
    string Status,
    long? ReceiptId,
    string CreatedAt
);
