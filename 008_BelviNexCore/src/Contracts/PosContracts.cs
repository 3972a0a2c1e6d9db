namespace BelviNex.Core.Contracts;

/// <summary>
/// Snapshot of a payment as returned by the appliance API.
/// </summary>
/// <param name="Id">Payment id on this registrar.</param>
/// <param name="SiteCode">A value of <c>SiteCode</c>.</param>
/// <param name="OperatorId">Operator who authorised the payment.</param>
/// <param name="AmountCents">Amount in minor units, or null for a Cancel.</param>
/// <param name="Status">A value of <c>pos_payments.status</c>.</param>
/// <param name="Result">Result of the last call to the terminal, if any.</param>
/// <param name="SaleId">Sale linked to the payment, if any.</param>
/// <param name="Closed">True once the payment is <c>confirmed</c> or <c>cancelled</c>.</param>
/// <param name="ResolutionNote">Why an ambiguous payment was closed by hand.</param>
/// <param name="CreatedAt">ISO-8601 timestamp.</param>
/// <param name="UpdatedAt">ISO-8601 timestamp.</param>
public sealed record PosPaymentDto(
    string Id,
    string SiteCode,
    long OperatorId,
    long? AmountCents,
    string Status,
    PosResultDto? Result,
    long? SaleId,
    bool Closed,
    string? ResolutionNote,
    string CreatedAt,
    string UpdatedAt
);

/// <summary>
/// The terminal's answer to one call, reduced to what the registrar stores.
/// </summary>
/// <param name="State">A value of <c>PosResultState</c>.</param>
/// <param name="Code">Response code <c>P_RV</c>, export code <c>P_EC</c>, or null.</param>
/// <param name="Authorization">Authorization code <c>P_AN</c>, or null.</param>
/// <param name="Stan">Terminal STAN <c>P_TQ</c> as sent, or null.</param>
/// <param name="Message">Human-readable summary.</param>
public sealed record PosResultDto(
    string State,
    string? Code,
    string? Authorization,
    string? Stan,
    string Message
);

/// <summary>Body of <c>POST /api/pos/payments</c>.</summary>
/// <param name="RequestId">Caller-generated request id, shown on the screen.</param>
/// <param name="SiteCode">A value of <c>SiteCode</c>.</param>
/// <param name="AmountCents">Amount in minor units.</param>
/// <param name="Description">Label shown on the terminal screen.</param>
public sealed record PosPayRequest(
    string RequestId,
    string SiteCode,
    long AmountCents,
    string Description
);

/// <summary>Body of
/// <c>POST /api/pos/payments/resolve?requestId=...&amp;Register=...</c>.
/// </summary>
/// <param name="Outcome">How it ended: approved, declined, timeout, or aborted.</param>
/// <param name="Evidence">What was observed, if anything; required before
/// confirming an approved payment.</param>
/// <param name="Confirmed">True when the operator affirmed the card was
/// charged. Required by <c>Outcome = approved</c>, which by itself is
/// indistinguishable from a blind click.</param>
/// <param name="Stan">The STAN the probe discovered, when the terminal allowed
/// one above 999999.</param>
public sealed record PosResolveRequest(
    string Outcome,
    string Evidence,
    // Older clients omit this; the default keeps them deserializable, and
    // the service still rejects an unconfirmed approved resolution.
    bool Confirmed = false,
    // Omitted by older clients; null keeps the manual pool authoritative.
    string? Stan = null
);

/// <summary>Body of
/// <c>POST /api/pos/payments/abandon?requestId=...&amp;Register=...</c>.
/// </summary>
public sealed record PosAbandonRequest(string RequestId);
