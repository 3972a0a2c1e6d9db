/*
 * Five snake_case string constants for fiscal status, compared as plain strings, so spelling must
 * match exactly.
 */
namespace BelviNex.Core.Domain;

public static class FiscalStatus
{
    public const string NonRichiesto = "non_richiesto";
    public const string InCoda = "in_coda";
    public const string Inviato = "inviato";
    public const string Stampato = "stampato";
    public const string Errore = "errore";
}
