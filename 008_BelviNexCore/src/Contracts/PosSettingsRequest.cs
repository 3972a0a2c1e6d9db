namespace BelviNex.Core.Contracts;

// #527 — PaGO merchant POS config create/edit (parallels #469 MerchantRequest).
public sealed record PosSettingsRequest(
    bool Enabled,
    string Host,
    int Port,
    string? TerminalId,
    string? CashRegisterId,
    string LrcMode
);
