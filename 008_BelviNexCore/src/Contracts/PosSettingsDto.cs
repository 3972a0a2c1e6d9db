namespace BelviNex.Core.Contracts;

// PaGO merchant POS config surface. Read shape:
// secrets are masked, not returned. Matches ApiModels.PosSettings.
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
