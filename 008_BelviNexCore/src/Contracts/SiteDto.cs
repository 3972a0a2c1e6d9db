/*
 * Immutable record of one site's code, name, contact details, and primary and active flags.
 */
namespace BelviNex.Core.Contracts;

public sealed record SiteDto(
    string Code,
    string Name,
    bool IsPrimary,
    string Address,
    string Phone,
    bool Active);
