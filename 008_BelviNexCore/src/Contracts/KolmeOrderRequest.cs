namespace BelviNex.Core.Contracts;

// Kolme boundary input for order creation (frozen quote shape).
public sealed record KolmeOrderRequest(
    string SiteCode,
    string? Phone,
    string OperatorId,
    string SizeId,
    string? Description,
    long AmountCents,
    string BaselineId
);
