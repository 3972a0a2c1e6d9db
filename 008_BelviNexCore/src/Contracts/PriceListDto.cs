/*
 * Immutable price list record with code, name, default flag and visibility flag.
 */
namespace BelviNex.Core.Contracts;

public sealed record PriceListDto(long Id, string Code, string Name, bool IsDefault, bool Visible);
