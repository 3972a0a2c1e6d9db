namespace BelviNex.Core.Logic;

/// <summary>
/// Dimensioni disponibili quando viene richiesto il prezzo.
/// </summary>
public sealed record PricingContext(
    long? ProductId,
    string? CategoryName,
    string? Brand,
    long? SupplierId);
