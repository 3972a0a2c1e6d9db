/*
 * Seven string states for a serial. The value "prenotato" equals RepairPartStatus.Prenotato, so
 * the two compare equal wherever statuses are handled as plain strings.
 */
namespace BelviNex.Core.Domain;

public static class SerialStatus
{
    public const string Disponibile = "disponibile";
    public const string Prenotato = "prenotato";
    public const string Venduto = "venduto";
    public const string Reso = "reso";
    public const string InRiparazione = "in_riparazione";
    public const string Trasferito = "trasferito";
    public const string Eliminato = "eliminato";
}
