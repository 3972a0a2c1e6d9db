/*
 * SystemClock supplies the real UTC time behind IClock. Iso turns instants into second-precision
 * UTC strings and into Rome business dates, maps a Rome business date to its half-open UTC range,
 * and formats both for display. Every Rome conversion uses one time zone, resolved once when the
 * type is first used.
 */
using System.Globalization;

namespace BelviNex.Core.Logic;

/// <summary>Fonte del tempo + ISO UTC + data contabile Rome.</summary>
public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

public static class Iso
{
    /// <summary>
    /// Converte una data contabile `YYYY-MM-DD` (ora di Roma) nell'intervallo
    /// semiaperto `[from, to)` di istanti UTC.
    /// </summary>
    public static (string FromUtc, string ToUtcExclusive) BusinessDayUtc(string date)
    {
        if (!IsBusinessDate(date))
            throw new ValidationException("Data contabile non valida.");
        // ParseExact already yields an Unspecified kind, and keeping it lets ConvertTimeToUtc read
        // the value as Rome wall-clock midnight.
        var day = DateTime.SpecifyKind(
            DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture), DateTimeKind.Unspecified);
        // Each bound is a Rome midnight converted on its own, so a day when the clocks change
        // spans 23 or 25 hours rather than a fixed 24.
        return (
            Format(new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(day, Rome), TimeSpan.Zero)),
            Format(new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(day.AddDays(1), Rome), TimeSpan.Zero)));
    }

    /// <summary>
    /// Fractional seconds are dropped and any offset is converted to Z, so these fixed-width
    /// strings sort in time order.
    /// </summary>
    public static string Format(DateTimeOffset value)
        => value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    public static string Now(IClock clock) => Format(clock.UtcNow);

    public static string BusinessDate(DateTimeOffset utc) =>
        TimeZoneInfo.ConvertTime(utc, Rome).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string Today(IClock clock) => BusinessDate(clock.UtcNow);

    /// <summary>The business day (Rome) an instant falls in.</summary>
    public static DateTime BusinessDay(DateTimeOffset instant) => TimeZoneInfo.ConvertTime(instant, Rome).Date;

    /// <summary>Current business day (Rome).</summary>
    public static DateTime BusinessToday => BusinessDay(DateTimeOffset.UtcNow);

    /// <summary>Anno di una data contabile `YYYY-MM-DD`.</summary>
    public static int YearOf(string businessDate) => int.Parse(businessDate.AsSpan(0, 4), CultureInfo.InvariantCulture);

    /// <summary>
    /// Text without an offset is taken as UTC, and the parsed value carries offset zero.
    /// </summary>
    public static bool TryParse(string? text, out DateTimeOffset value)
        => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value);

    public static DateTimeOffset Parse(string text)
        => TryParse(text, out var value)
            ? value
            : throw new ValidationException("Data non valida: " + text);

    /// <summary>
    /// Only the exact yyyy-MM-dd form holding a real calendar date passes.
    /// </summary>
    public static bool IsBusinessDate(string? text)
        => text is not null && DateTime.TryParseExact(
            text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    /// <summary>Display: ISO UTC → ora Roma.</summary>
    public static string ToLocalDisplay(string? isoUtc, bool withTime = true)
    {
        // Unparsable input is shown unchanged, and null becomes an empty string.
        if (!TryParse(isoUtc, out var parsed)) return isoUtc ?? "";
        var local = TimeZoneInfo.ConvertTime(parsed, Rome);
        return local.ToString(withTime ? "dd/MM/yyyy HH:mm" : "dd/MM/yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// This only reorders the characters of any 10-character string; it does not check that they
    /// form a date.
    /// </summary>
    public static string BusinessDateDisplay(string? businessDate)
        => businessDate is { Length: 10 } b ? $"{b[8..10]}/{b[5..7]}/{b[0..4]}" : businessDate ?? "";

    /// <summary>
    /// Fuso orario di Roma: prima l'id IANA, poi l'id Windows,
    /// altrimenti il fuso locale.
    /// </summary>
    private static TimeZoneInfo ResolveRome()
    {
        // The IANA id is tried first, then the Windows id; which one exists depends on the
        // platform's zone database.
        foreach (var id in new[] { "Europe/Rome", "W. Europe Standard Time" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
        }
        // If neither id is found, the machine's local zone is used, so business dates follow that
        // zone.
        return TimeZoneInfo.Local;
    }

    public static readonly TimeZoneInfo Rome = ResolveRome();
}
