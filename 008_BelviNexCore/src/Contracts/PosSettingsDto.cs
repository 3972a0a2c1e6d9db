namespace BelviNex.Core.Contracts;

// #527 — PaGO merchant POS config surface (parallels #469 MerchantDto). Read shape:
// secrets are masked, not returned. Matches ApiModels.PosSettings (PR #556).
public sealed record PosSettingsDto(
    string SiteCode,
    bool Enabled,
    string Host,
    int Port,
    string TerminalId,
    string CashRegisterId,
    string LrcMode,
    bool Verified
);
