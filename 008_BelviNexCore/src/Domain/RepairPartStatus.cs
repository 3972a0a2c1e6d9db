/*
 * Three lowercase string constants for the status of a repair part.
 */
namespace BelviNex.Core.Domain;

public static class RepairPartStatus
{
    public const string Prenotato = "prenotato";
    public const string Consumato = "consumato";
    public const string Rilasciato = "rilasciato";
}
