namespace BelviNex.Core.Contracts;

/// <summary>
/// A charge coming due, as shown in the validity reminders. Derived
/// by payment, already past the grace period, already ordered: the consumer draws and
/// refreshes, it does not sort and it does not work out the days.
///
/// Urgency is a closed set; its order is defined in
/// PaymentReminderContracts.ReminderUrgencies. Only these three come out:
/// nothing overdue ever reaches this list (it is an item that is fixed on its own,
/// not one that "comes due") and there is no payment still in the future.
///
/// DaysUntilDue is informative — it does not enter the order — and, unlike
/// Urgency, is not a pure function of DueDate and today's date: it comes out
/// on the server's clock. A client whose machine has its date off gets an
/// honest report as to whether the time is right.
///
/// The amount is what is missing: the consumer is summing up money and this is
/// the only way it has to know how much of each item is left.
/// </summary>
public sealed record PaymentReminderDto(
    long PaymentId,
    string Description,
    string DueDate,
    long RemainingCents,
    int DaysUntilDue,
    string Urgency);
