/*
 * Checks and prepares the storefront sync snapshot before it is sent, holding the recipient's
 * limits, pattern checks for tokens, pending link ids and dates, and a site URL normalizer. Stamp
 * derives the revision and generatedAt from one clock reading. Validate then accepts the two
 * together, since it compares them with each other and bounds generatedAt against the server
 * clock. Validate and ValidateSerialized return lists of messages instead of throwing, an empty
 * list meaning nothing was found, whereas NormalizeSiteUrl throws ValidationException.
 * ValidateSerialized works on the string produced by Serialize, checking its UTF-8 size and any
 * property names outside the expected sets.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;

namespace BelviNex.Core.Logic;

/// <summary>
/// Validazione dello snapshot di sincronizzazione vetrina: qui si decide solo
/// se un'istantanea è valida e quanto pesa.
/// </summary>
public static partial class SiteSyncValidator
{
    /// <summary>Limiti del destinatario, applicati prima dell'invio.</summary>
    public const int MaxProducts = 3000;
    /// <summary>
    /// Upper bounds used by Validate: MaxStock caps the stock row count, MaxCents caps product and
    /// stock prices, MaxQuantity caps each stock quantity.
    /// </summary>
    public const int MaxStock = 30000;
    public const long MaxCents = 100_000_000;
    public const long MaxQuantity = 1_000_000;

    /// <summary>Dimensione massima del payload accettata dal sito.</summary>
    public const int MaxPayloadBytes = 8 * 1024 * 1024;

    /// <summary>Tolleranza rispetto all'orologio del server.</summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Ordinal comparison makes the match case-sensitive, so "Listed" is rejected.
    /// </summary>
    public static readonly IReadOnlySet<string> Availabilities =
        new HashSet<string>(StringComparer.Ordinal) { "listed", "incoming" };

    /// <summary>
    /// Only the digit shape is checked, so a month of 13 or a day of 45 still matches.
    /// </summary>
    [GeneratedRegex("^\\d{4}-\\d{2}-\\d{2}$")]
    private static partial Regex DatePattern();

    /// <summary>
    /// Exactly 64 lowercase hex characters; uppercase letters do not match.
    /// </summary>
    [GeneratedRegex("^[a-f0-9]{64}$")]
    private static partial Regex TokenPattern();

    public static bool IsToken(string? value) => value is not null && TokenPattern().IsMatch(value);

    /// <summary>
    /// 8 to 128 characters drawn from letters, digits, underscore and hyphen.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{8,128}$")]
    private static partial Regex LinkIdPattern();

    /// <summary>The id the site gives to a pairing request still waiting for approval.</summary>
    public static bool ValidPendingLinkId(string? value) => value is not null && LinkIdPattern().IsMatch(value);

    /// <summary>
    /// The site address as stored: absolute https, no credentials, query or fragment, no trailing
    /// slash.
    /// </summary>
    public static string NormalizeSiteUrl(string? value)
    {
        // Surrounding whitespace is trimmed before parsing. A null, relative or non-https value
        // throws instead of returning, as does one carrying user info, a query or a fragment.
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var parsed)
            || parsed.Scheme != "https" || parsed.UserInfo.Length > 0 || parsed.Query.Length > 0 || parsed.Fragment.Length > 0)
            throw new ValidationException("Indirizzo del sito non valido: serve un URL https senza credenziali.");
        // GetLeftPart keeps scheme, host, port and path, and TrimEnd then strips every trailing
        // slash. A path ending in /shop/ ends in /shop, and a bare host loses its root slash.
        return parsed.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    /// <summary>
    /// Revisione (millisecondi Unix) e data di generazione coerenti fra loro,
    /// ricavate dall'orologio indicato.
    /// </summary>
    public static (long Revision, string GeneratedAt) Stamp(DateTimeOffset nowUtc)
    {
        // The revision is truncated to whole milliseconds, and generatedAt is formatted from that
        // revision rather than from nowUtc. This keeps sub-millisecond ticks from making the two
        // disagree when Validate compares them.
        long revision = nowUtc.ToUniversalTime().ToUnixTimeMilliseconds();
        string generatedAt = DateTimeOffset.FromUnixTimeMilliseconds(revision)
            .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        return (revision, generatedAt);
    }

    /// <summary>
    /// Controlla un'istantanea e restituisce i problemi per campo. Una lista
    /// vuota significa spedibile. L'orologio è quello del server.
    /// </summary>
    public static IReadOnlyList<string> Validate(SiteSyncSnapshot snapshot, DateTimeOffset nowUtc)
    {
        // Every problem is appended rather than thrown, so one call reports all of them.
        var errors = new List<string>();

        if (snapshot.Revision <= 0)
        {
            errors.Add("revision deve essere un intero positivo.");
        }

        // Forms with and without milliseconds are both accepted. The trailing Z is required, and
        // the parsed value is kept in UTC.
        if (!DateTimeOffset.TryParseExact(
                snapshot.GeneratedAt,
                new[] { "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", "yyyy-MM-dd'T'HH:mm:ss'Z'" },
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out DateTimeOffset generated))
        {
            errors.Add("generatedAt deve essere una data ISO 8601 UTC (es. 2026-10-09T10:00:00.000Z).");
        }
        else
        {
            // A value without milliseconds only matches a revision that is a multiple of 1000.
            if (generated.ToUnixTimeMilliseconds() != snapshot.Revision)
            {
                errors.Add("revision deve coincidere con i millisecondi Unix di generatedAt.");
            }

            // Duration makes the check symmetric, so a snapshot 11 minutes ahead of or behind the
            // server clock fails alike.
            TimeSpan drift = (generated - nowUtc.ToUniversalTime());
            if (drift.Duration() > ClockTolerance)
            {
                errors.Add("generatedAt si scosta di oltre 10 minuti dall'orologio: controllare l'ora del server.");
            }
        }

        // Exceeding a count limit is reported, but every item is still checked below.
        if (snapshot.Products.Count > MaxProducts)
        {
            errors.Add($"Troppi prodotti: {snapshot.Products.Count} (massimo {MaxProducts}).");
        }

        if (snapshot.Stock.Count > MaxStock)
        {
            errors.Add($"Troppe giacenze: {snapshot.Stock.Count} (massimo {MaxStock}).");
        }

        // Ids are compared ordinally, so ids differing only by case count as distinct. Each repeat
        // after the first is reported.
        var productIds = new HashSet<string>(StringComparer.Ordinal);
        for (int index = 0; index < snapshot.Products.Count; index++)
        {
            SiteSyncProduct product = snapshot.Products[index];
            // The prefix numbers items from 1 and quotes the id, so each message points at the
            // exact item.
            string prefix = $"Prodotto {index + 1} ({product.Id})";

            if (product.Id.Length is < 1 or > 100)
            {
                errors.Add(prefix + ": id di lunghezza non valida (1–100).");
            }

            if (!productIds.Add(product.Id))
            {
                errors.Add(prefix + ": id duplicato.");
            }

            if (product.Brand.Length > 60)
            {
                errors.Add(prefix + ": brand oltre 60 caratteri.");
            }

            if (product.Name.Length is < 6 or > 400)
            {
                errors.Add(prefix + ": name deve avere da 6 a 400 caratteri.");
            }

            if (product.Category.Length > 60)
            {
                errors.Add(prefix + ": category oltre 60 caratteri.");
            }

            // Products need a price of at least 1 cent, while stock rows below may carry 0.
            if (product.PriceCents <= 0 || product.PriceCents > MaxCents)
            {
                errors.Add(prefix + $": priceCents deve essere positivo e al massimo {MaxCents}.");
            }

            if (product.Colors.Count > 20 || product.Colors.Any(c => c.Length > 80))
            {
                errors.Add(prefix + ": colors (massimo 20 voci da 80 caratteri).");
            }

            if (product.Specs.Count > 20 || product.Specs.Any(c => c.Length > 100))
            {
                errors.Add(prefix + ": specs (massimo 20 voci da 100 caratteri).");
            }

            if (product.ImageKey.Length > 400)
            {
                errors.Add(prefix + ": imageKey oltre 400 caratteri.");
            }

            if (!DatePattern().IsMatch(product.SourceDate))
            {
                errors.Add(prefix + ": sourceDate deve essere AAAA-MM-GG.");
            }

            if (!Availabilities.Contains(product.Availability))
            {
                errors.Add(prefix + ": availability deve essere listed o incoming.");
            }

            // These two fields must hold fixed values: an empty store list and live set to false.
            if (product.AvailableStores.Count != 0)
            {
                errors.Add(prefix + ": availableStores deve essere vuoto.");
            }

            if (product.Live)
            {
                errors.Add(prefix + ": live deve essere false.");
            }
        }

        // Stock rows are unique by code and store together, so the same code may appear once per
        // store.
        var stockKeys = new HashSet<string>(StringComparer.Ordinal);
        for (int index = 0; index < snapshot.Stock.Count; index++)
        {
            SiteSyncStock row = snapshot.Stock[index];
            string prefix = $"Giacenza {index + 1} ({row.Code}/{row.Store})";

            if (row.Code.Length > 100)
            {
                errors.Add(prefix + ": code oltre 100 caratteri.");
            }

            if (row.PriceCents < 0 || row.PriceCents > MaxCents)
            {
                errors.Add(prefix + ": priceCents fuori intervallo.");
            }

            // A store is accepted only when SiteCodes.IsValid returns true for it.
            if (!SiteCodes.IsValid(row.Store))
            {
                errors.Add(prefix + ": sede non ammessa.");
            }

            if (row.Quantity < 0 || row.Quantity > MaxQuantity)
            {
                errors.Add(prefix + $": quantity deve essere fra 0 e {MaxQuantity}.");
            }

            if (!stockKeys.Add(row.Code + "|" + row.Store))
            {
                errors.Add(prefix + ": coppia codice/sede duplicata.");
            }
        }

        return errors;
    }

    /// <summary>La serializzazione che il sito si aspetta: camelCase.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false,
    };

    /// <summary>Serializza un'istantanea nel formato atteso dal sito.</summary>
    public static string Serialize(SiteSyncSnapshot snapshot) => JsonSerializer.Serialize(snapshot, Json);

    /// <summary>
    /// Campi non previsti dal sito e tetto di byte: segnalabili prima
    /// dell'invio.
    /// </summary>
    public static IReadOnlyList<string> ValidateSerialized(string json)
    {
        // Notes are collected rather than thrown. The byte limit and the allowed field names are
        // checked independently of each other.
        var notes = new List<string>();
        int bytes = System.Text.Encoding.UTF8.GetByteCount(json);
        if (bytes > MaxPayloadBytes)
        {
            // Integer division truncates, so a payload of 8.5 MiB is reported as 8 MiB.
            notes.Add($"Payload di {bytes / 1024 / 1024} MiB: il sito accetta al massimo 8 MiB.");
        }

        // Parsing throws on malformed JSON. EnumerateObject and EnumerateArray below throw if the
        // root is not an object or if products or stock is not an array.
        using var document = JsonDocument.Parse(json);
        // Names are compared case-sensitively, so a PascalCase name such as PriceCents counts as
        // unexpected.
        var root = new HashSet<string> { "revision", "generatedAt", "catalogReady", "products", "stock" };
        var product = new HashSet<string>
        {
            "id", "brand", "name", "category", "priceCents", "vatIncluded",
            "colors", "specs", "imageKey", "sourceDate", "availability",
            "availableStores", "live",
        };
        var stock = new HashSet<string> { "code", "priceCents", "store", "quantity" };

        foreach (JsonProperty property in document.RootElement.EnumerateObject())
        {
            if (!root.Contains(property.Name))
            {
                notes.Add($"Campo non previsto alla radice: {property.Name}.");
            }
        }

        if (document.RootElement.TryGetProperty("products", out JsonElement products))
        {
            foreach (JsonElement item in products.EnumerateArray())
            {
                foreach (JsonProperty property in item.EnumerateObject())
                {
                    if (!product.Contains(property.Name))
                    {
                        notes.Add($"Campo non previsto nel prodotto: {property.Name}.");
                    }
                }
            }
        }

        if (document.RootElement.TryGetProperty("stock", out JsonElement rows))
        {
            foreach (JsonElement item in rows.EnumerateArray())
            {
                foreach (JsonProperty property in item.EnumerateObject())
                {
                    if (!stock.Contains(property.Name))
                    {
                        notes.Add($"Campo non previsto nella giacenza: {property.Name}.");
                    }
                }
            }
        }

        // Distinct reports each unexpected name once per level, even when many products or rows
        // carry it.
        return notes.Distinct().ToList();
    }
}
