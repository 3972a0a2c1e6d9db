/*
 * Immutable stock record with quantity, reserved amount and optional minimum per site and
 * location.
 */
namespace BelviNex.Core.Contracts;

public sealed record StockLevelDto(string SiteCode, double Quantity, double Reserved, string Location, double? MinQuantity);
