namespace BelviNex.Core.Contracts;

/// <summary>
/// Contract for reversing a payment event. There is no other kind of reversal:
/// no "undo", no status assignment, no editing the amount. LedgerReconciliation
/// is the proof — every reversal exists precisely because the previous registration
/// was an honest mistake or because a credit release had to return to the account when
/// it could not reach the item. The event is kept and marked; the item returns to
/// its state before the event, and any credit the event had taken returns to the
/// account, within the same transaction.
///
/// Reversing a credit-fed installment payment reverses the whole registration
/// — the bank transaction goes back to the inbox and the amount returns to the
/// account — unless the bank transaction has already moved on. That case returns
/// 409 rather than leaving the account and the transaction inconsistent with each
/// other; the way out is typed reversals, in whichever order the operator prefers.
///
/// Reversing the moment an allocation occurred is reversed the instant of the
/// payment: there is no payment debit with which to pair it. The allocation mints
/// account credit — the money returns to the account — and restores the principal
/// to the payment, mirroring the side the allocation debited. The ledger
/// stays balanced because each leg is recorded on its own ledger.
/// </summary>
public sealed record PaymentVoidRequest(
    /// <summary>
    /// Idempotency key of the attempt (a GUID). Repeating the same attempt re-presents
    /// the previous response and does not reverse again: the network that lost the
    /// 200 gives back no information about whether the reversal happened.
    /// </summary>
    string RequestId,

    /// <summary>
    /// Motive for the reversal. Not filtered on (a reversal is fixed on its own, not
    /// reported on), but it is composed into the audit message: who reversed, when,
    /// and why.
    /// </summary>
    string Reason,

    /// <summary>
    /// Row version of the payment the reversal was conceived for. If the payment
    /// already moved on (another registration landed while the operator was filling in
    /// the motive), the reversal returns Conflict and does not apply: the reversal
    /// is never on top of a payment other than the one that was read.
    /// The reversal writes through the payment version, so this closes the
    /// window even when the reversed event is not the last one on the payment.
    /// </summary>
    long ExpectedVersion);
