/*
 * Four lowercase string constants for sale status, multi-word values joined by underscores.
 */
namespace BelviNex.Core.Domain;

public static class SaleStatus
{
    public const string Completata = "completata";
    public const string Annullata = "annullata";
    public const string ResaParziale = "resa_parziale";
    public const string ResaTotale = "resa_totale";
}
