/*
 * Immutable records carrying a site's fiscal printer settings, a request to change them, and a
 * printer status report.
 */
namespace BelviNex.Core.Contracts;

public sealed record FiscalSettingsDto(
    string SiteCode,
    bool Enabled,
    string Mode,
    string EcrIp,
    int EcrPort,
    string BasePath,
    int InstanceNo,
    int CashPaymentCode,
    int CardPaymentCode,
    int Iva22Department,
    int IvaNsDepartment,
    int TimeoutMs);

/// <summary>
/// Unlike the settings record, every numeric field here is nullable, so a request can leave out the
/// port, codes, departments or timeout.
/// </summary>
public sealed record FiscalSettingsRequest(
    bool Enabled,
    string Mode,
    string EcrIp,
    int? EcrPort,
    string BasePath,
    int? InstanceNo,
    int? CashPaymentCode,
    int? CardPaymentCode,
    int? Iva22Department,
    int? IvaNsDepartment,
    int? TimeoutMs);

/// <summary>
/// FiscalState is nullable, so a status can be reported without one.
/// </summary>
public sealed record FiscalPrinterStatusDto(
    string SiteCode,
    bool Enabled,
    bool Configured,
    string Host,
    int Port,
    bool Reachable,
    bool ProtocolOk,
    int? FiscalState,
    string Response,
    string Message);
