namespace BelviNex.Core.Contracts;

/// <summary>
/// Статус связки «1С → сайт»: привязка устройства, предварительный
/// просмотр выгрузки и журнал последних отправок.
/// </summary>
public sealed record SiteSyncStatusDto(
    string SiteUrl,
    string DeviceName,
    string Status,
    string LinkId,
    string LinkedAt,
    string PendingUntil,
    bool AutoEnabled,
    int IntervalMinutes,
    long? LastRevision,
    string LastSentAt,
    string LastResult,
    string LastError,
    int? LastProducts,
    int? LastStock,
    SiteSyncPreviewDto Preview,
    IReadOnlyList<SiteSyncLogDto> Log,
    SiteSyncOutboxDto? Pending = null);

/// <summary>
/// Что будет отправлено при следующей выгрузке: размер выгрузки в цифрах
/// и предупреждения/ошибки каталога на 1С.
/// </summary>
public sealed record SiteSyncPreviewDto(
    int Products,
    int Stock,
    int PublishedProducts,
    int ProductsWithoutPrice,
    int NegativeStockClamped,
    bool CatalogReady,
    long PayloadBytes,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors);

/// <summary>Строка журнала отправок на сайт.</summary>
public sealed record SiteSyncLogDto(
    long Id,
    string At,
    string Kind,
    long? Revision,
    int? Products,
    int? Stock,
    int? StatusCode,
    string Message,
    string OperatorName);
