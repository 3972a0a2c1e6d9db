namespace BelviNex.Core.Contracts;

// PaGO merchant POS config create/edit.
public sealed record PosSettingsRequest(
    bool Enabled,
    string Host,
    int Port,
    string? TerminalId,
    string? CashRegisterId,
    string LrcMode
);
