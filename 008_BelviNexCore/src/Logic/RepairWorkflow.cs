/*
 * Pure rules for moving a repair between statuses: a fixed table of ordinary transitions plus
 * extra admin-only ones, merged by AllowedTargets, tested by CanTransition and enforced by
 * EnsureTransition, which throws ValidationException. It also works out the balance still owed
 * after deposits, and whether delivery is blocked because no final total is set. The only shared
 * state is the two read-only tables.
 */
using BelviNex.Core.Domain;

namespace BelviNex.Core.Logic;

/// <summary>Regole pure delle transizioni di riparazione e della liquidazione del costo.</summary>
public static class RepairWorkflow
{
    /// <summary>
    /// A status with an empty list is terminal for non-admins, and a status missing from the table
    /// yields no targets at all.
    /// </summary>
    private static readonly Dictionary<string, string[]> Transitions = new()
    {
        ["accettato"]      = ["in_diagnosi", "attesa_conferma", "attesa_ricambi", "in_lavorazione", "pronto", "annullato"],
        ["in_diagnosi"]    = ["attesa_conferma", "attesa_ricambi", "in_lavorazione", "pronto", "annullato"],
        ["attesa_conferma"]= ["in_lavorazione", "attesa_ricambi", "pronto", "annullato"],
        ["attesa_ricambi"] = ["in_lavorazione", "pronto", "attesa_conferma", "annullato"],
        ["in_lavorazione"] = ["pronto", "attesa_ricambi", "attesa_conferma", "annullato"],
        ["pronto"]         = ["consegnato", "in_lavorazione", "annullato"],
        ["consegnato"]     = [],
        ["annullato"]      = [],
        ["storico"]        = [],
    };

    // Ripristini e archiviazione riservati all'amministratore.
    private static readonly Dictionary<string, string[]> AdminTransitions = new()
    {
        ["consegnato"]     = ["in_lavorazione"],
        ["annullato"]      = ["accettato"],
        ["storico"]        = ["consegnato", "annullato"],
    };

    public static IReadOnlyList<string> AllowedTargets(string from, bool isAdmin)
    {
        // Copying into a new list keeps the AddRange below from touching the shared arrays in
        // either table.
        var list = new List<string>(Transitions.GetValueOrDefault(from, []));
        if (isAdmin && AdminTransitions.TryGetValue(from, out var extra)) list.AddRange(extra);
        return list;
    }

    /// <summary>
    /// Staying in the same status always passes, even for terminal or unknown statuses, so
    /// "consegnato" to "consegnato" is accepted.
    /// </summary>
    public static bool CanTransition(string from, string to, bool isAdmin) =>
        from == to || AllowedTargets(from, isAdmin).Contains(to);

    public static void EnsureTransition(string from, string to, bool isAdmin)
    {
        // The target is validated first, so an unknown target gets its own message; the source
        // status is not checked here.
        if (!RepairStatus.All.Contains(to)) throw new ValidationException($"Stato riparazione non valido: {to}.");
        if (!CanTransition(from, to, isAdmin))
            throw new ValidationException($"Passaggio non consentito da «{RepairStatus.Label(from)}» a «{RepairStatus.Label(to)}».");
    }

    /// <summary>Saldo lavorazione da incassare: tutto ciò che non è già stato depositato.</summary>
    public static long BalanceDue(long? totalCents, long depositCents) =>
        Math.Max(0, (totalCents ?? 0) - depositCents);

    /// <summary>Per consegnare serve il costo finale preventivato, anche se tutto è già coperto da acconti.</summary>
    public static bool RequiresTotalBeforeDelivery(string to, long? totalCents) =>
        to == "consegnato" && totalCents is null;
}
