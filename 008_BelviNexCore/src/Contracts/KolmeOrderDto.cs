namespace BelviNex.Core.Contracts;

// #526 — Kolme boundary typed row for /api/kolme/orders (handoff to #527 charging).
// Mirrors the orders table; ReceiptId null until #527 links the receipt.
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
