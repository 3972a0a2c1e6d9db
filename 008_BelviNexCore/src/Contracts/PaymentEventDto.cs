namespace BelviNex.Core.Contracts;

/// <summary>
/// Read model for the ledger of a payment. There is no contract for registering
/// one: the event is born in the same transaction that moves money, inside the
/// services (charge, partial payment, full payment, void and account credit).
///
/// VoidedAt and VoidReason are filled on a void; VoidReason says WHO reversed the
/// event — the operator types a motive, while the system (the sweeper that returns
/// an overdue charge to the account credit) writes a fixed one. Never inferred
/// from the amount.
///
/// RequestId is the idempotency key of the registration: registering the same one
/// twice returns the existing row. It sits in the read model so the reversal
/// contract — which needs "the request id of the registration being reversed" —
/// does not have to look for the event by its incremental Id.
///
/// VoidedBy is not here: the void IS who is registering it, and PaymentVoidRequest
/// has no place for the id again.
/// </summary>
public sealed record PaymentEventDto(
    long Id,
    long PaymentId,
    long AmountCents,
    string PaidAt,
    string Note,
    long? BankTransactionId,
    long OperatorId,
    string? VoidedAt = null,
    string? VoidReason = null,
    string? RequestId = null);
