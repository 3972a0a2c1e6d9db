/*
 * Reports whether an initial database can be imported and whether it is linked, with a message.
 */
namespace BelviNex.Core.Contracts;

public sealed record InitialDatabaseStatus(
    bool CanImport,
    bool Linked,
    string Message);
