using System.Text.Json.Serialization;

namespace BelviNex.Core.Contracts;

/// <summary>Settings screen'in okuduğu/ürettiği paket — strict (Version sızmaz, ExpectedVersion alınır).</summary>
public sealed record TelecomFollowUpSettingsRequest(
    long ExpectedVersion,
    string? ContractEnd,
    string? CallbackAt,
    int NoticeDays,
    bool? ContactConsent,
    string? ConsentNote);

/// <summary>Strict paket — operatör hattı + telecomfollowup ayarları.</summary>
public sealed record TelecomFollowUpSettingsDto(
    long CaseId,
    string SiteCode,
    string CustomerName,
    string? Carrier,
    string? LineNumber,
    string ContactPhone,
    string? ContractEnd,
    string? CallbackAt,
    int NoticeDays,
    bool? ContactConsent,
    string? ConsentNote,
    long Version);

/// <summary>Bugünkü arama listesi satırı (TargetDate iç alanı json-ignored).</summary>
public sealed record TelecomReminderDto(
    long CaseId,
    string SiteCode,
    string CustomerName,
    string? Carrier,
    string? LineNumber,
    string ContactPhone,
    string Kind,
    [property: JsonIgnore] string? TargetDate,
    string? DueOn,
    string ScheduleKey,
    bool? ContactConsent,
    long Version);
