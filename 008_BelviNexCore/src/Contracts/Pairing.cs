using System.Text.Json;

namespace BelviNex.Core.Contracts;

/// <summary>
/// POST /api/pairing のリクエスト本体。クライアントが最初に送る。
/// </summary>
public sealed record PairingRequest(
    string MachineId,        // ClientIdService のマシンIDそのもの
    string TerminalName,     // ユーザ入力
    string ClientVersion,    // "0.2.22" など
    string OsInfo            // "Windows NT 10.0.28000" など
);

/// <summary>
/// POST /api/pairing の戻り値。
/// PairingCode は人間がサーバ側で照合するための短いコード。
/// </summary>
public sealed record PairingResponse(
    long TerminalId,         // サーバが振った行ID
    string Status,           // 承認状態
    string PairingCode,      // 照合用
    string TerminalToken,    // 全APIで使う認証トークン
    string SiteCode,         // 支店コード
    string Message           // 「管理者の承認待ちです」など
);

/// <summary>
/// GET /api/pairing/status?machineId=... の戻り値。
/// </summary>
public sealed record PairingStatusResponse(
    long TerminalId,
    string Status,           // 承認状態
    string SiteCode,         // 支店コード
    string Name,             // 表示名
    string ServerVersion,    // サーバ側ビルド版
    string Message
);

/// <summary>
/// GET /api/terminals の戻り値要素。Web GUI の端末一覧で表示する。
/// </summary>
public sealed record TerminalDto(
    long Id,
    string Name,
    string MachineId,
    string SiteCode,
    string Status,
    string PairingCode,
    string ClientVersion,
    string OsInfo,
    string IpAddress,
    string CreatedAt,
    string? ApprovedAt,
    string? RevokedAt,
    string? LastSeenAt,
    long Version
);

/// <summary>
/// POST /api/terminals/{id}/approve のリクエスト本体。
/// 管理者が支店と端末名を指定して承認する。
/// </summary>
public sealed record TerminalApproveRequest(
    string SiteCode,
    string Name
);
