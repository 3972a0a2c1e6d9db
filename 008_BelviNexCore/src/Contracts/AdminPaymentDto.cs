/*
 * Carries one payment entry as an immutable record with value-based equality.
 */
namespace BelviNex.Core.Contracts;

/// <summary>
/// Money is stored as whole cents in long fields, and the last three parameters have defaults, so
/// callers may leave them out.
/// </summary>
public sealed record AdminPaymentDto(
    long Id,
    string Category,
    string Description,
    string Counterpart,
    long AmountCents,
    string DueDate,
    long PaidCents,
    string? PaidAt,
    string Status,
    string Recurrence,
    string? SiteCode,
    long? AttachmentId,
    string? Notes,
    string CreatedAt,
    string UpdatedAt,
    long Version,
    bool Personal = false,
    long? SeriesId = null,
    string? RequestId = null);
