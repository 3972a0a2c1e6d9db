/*
 * Names the three operator roles and checks a string against them by exact, case-sensitive match.
 */
namespace BelviNex.Core.Domain;

public static class Roles
{
    public const string Operatore = "operatore";
    public const string Tecnico = "tecnico";
    public const string Amministratore = "amministratore";

    public static readonly IReadOnlyList<string> All = [Operatore, Tecnico, Amministratore];

    public static bool IsValid(string value) => All.Contains(value);
}
