using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;

namespace BelviNex.Data.Stores;

public sealed partial class AdminStore
{
    /// <summary>
    /// A deadline with an owner is that operator's personal one.
    /// </summary>
    internal static AdminPaymentDto ToDto(AdminPayment x) => new(x.Id, x.Category, x.Description, x.Counterpart, x.AmountCents, x.DueDate, x.PaidCents, x.PaidAt, x.Status, x.Recurrence, x.SiteCode, x.AttachmentId, x.Notes, x.CreatedAt, x.UpdatedAt, x.Version, x.OwnerId != null, x.SeriesId, x.RequestId);
}
