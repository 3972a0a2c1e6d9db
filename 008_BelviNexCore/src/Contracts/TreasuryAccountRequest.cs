/*
 * Input record that, like the account DTO, keeps the opening amount in long cents and leaves
 * RequestId null unless it is given.
 */
namespace BelviNex.Core.Contracts;

public sealed record TreasuryAccountRequest(
    string Name,
    string Purpose,
    long OpeningCents,
    string OpeningDate,
    string? RequestId = null);
