/*
 * Immutable positional records for a fiscal daily close, its confirmation, and a command result
 * with before and after text.
 */
namespace BelviNex.Core.Contracts;

public sealed record FiscalDailyCloseRequest(string SiteCode, string Day);

public sealed record FiscalDailyCloseConfirmRequest(bool Ok, string Note);

public sealed record FiscalCommandResultDto(bool Ok, string Command, string Response, string Before, string After, string Message);
