/*
 * Normalizes and checks text taken from portal pages and customer records. Most entry points first
 * pass input through Clean, which trims it, strips control characters and truncates it, and then
 * apply their own pattern or allow-list. Rejected input comes back as null, an empty string or
 * "unknown" rather than an exception, so callers must test the result. CustomerFieldsFrom builds a
 * CustomerFields record from a string dictionary with these helpers, and CustomerKey derives a
 * lookup key from that record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelviNex.Core.Logic;

public static class PortalText
{
    /// <summary>
    /// Allows 8 to 100 letters, digits, dots, underscores, colons or hyphens. AgentId cleans to 100
    /// characters first, so longer input is truncated and then tested rather than rejected
    /// outright.
    /// </summary>
    private static readonly Regex AgentIdPattern = new("^[a-zA-Z0-9._:-]{8,100}$", RegexOptions.Compiled);
    /// <summary>
    /// Matches a 16-character code: six letters, two digits, a letter, two digits, a letter, three
    /// digits and a letter. It only matches uppercase, so TaxCode upper-cases its input first.
    /// </summary>
    private static readonly Regex TaxCodePattern = new("^[A-Z]{6}\\d{2}[A-Z]\\d{2}[A-Z]\\d{3}[A-Z]$", RegexOptions.Compiled);
    private static readonly Regex EmailPattern = new("^[^\\s@]+@[^\\s@]+\\.[^\\s@]+$", RegexOptions.Compiled);

    public sealed record CustomerFields(
        string ExternalRef,
        string FullName,
        string FirstName,
        string LastName,
        string TaxCode,
        string Phone,
        string Email,
        string Address,
        string City,
        string PostalCode,
        string Province,
        string BirthDate,
        string SimSerial,
        string Imei)
    {
        public static readonly CustomerFields Empty = new("", "", "", "", "", "", "", "", "", "", "", "", "", "");
    }

    public static string Clean(string? value, int max)
    {
        // Removes C0 control characters except tab and line feed, and removes DEL. Trim runs
        // before removal, so " \x01 a" becomes " a" and keeps its leading space. Truncation counts
        // UTF-16 code units.
        var cleaned = Regex.Replace((value ?? "").Trim(), "[\\x00-\\x08\\x0B-\\x1F\\x7F]", "");
        return cleaned.Length <= max ? cleaned : cleaned[..max];
    }

    public static string? AgentId(string? value)
    {
        var normalized = Clean(value, 100);
        return AgentIdPattern.IsMatch(normalized) ? normalized : null;
    }

    public static string AccessState(string? value)
    {
        var normalized = Clean(value, 30).ToLowerInvariant();
        // Any other value, including an empty one, becomes "unknown".
        return normalized is "connected" or "login_required" or "page_open" or "unknown" ? normalized : "unknown";
    }

    public static string Redact(string? value, int max = 160)
    {
        var text = Clean(value, max);
        // Emails are replaced before the digit patterns, so digits inside an address are masked as
        // part of "[email]" and are never split off as "[numero]".
        text = Regex.Replace(text, "[A-Z0-9._%+-]+@[A-Z0-9.-]+\\.[A-Z]{2,}", "[email]", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, "\\b[A-Z]{6}\\d{2}[A-Z]\\d{2}[A-Z]\\d{3}[A-Z]\\b", "[codice-fiscale]", RegexOptions.IgnoreCase);
        // Catches phone-like runs of 7 to 13 digits, each optionally followed by a space, dot or
        // hyphen, with an optional +39 prefix. Unbroken runs of 14 or more digits fail this
        // pattern and are caught by the next one.
        text = Regex.Replace(text, "\\b(?:\\+?39[\\s.-]?)?(?:\\d[\\s.-]?){7,13}\\b", "[numero]");
        text = Regex.Replace(text, "\\b\\d{14,}\\b", "[numero]");
        text = Regex.Replace(text, "\\b[0-9a-f]{24,}\\b", "[token]", RegexOptions.IgnoreCase);
        return text;
    }

    public static string? Origin(string? value)
    {
        if (!Uri.TryCreate(Clean(value, 500), UriKind.Absolute, out var uri)) return null;
        return uri.Scheme is "http" or "https" && string.IsNullOrEmpty(uri.UserInfo)
            ? uri.GetLeftPart(UriPartial.Authority)
            : null;
    }

    public static string? Path(string? value)
    {
        // The query string and fragment are dropped before any other check.
        var text = Clean(value, 500).Split('?', '#')[0];
        if (text.Length == 0) return null;
        // Input that is not rooted, such as a full URL, collapses to "/".
        if (!text.StartsWith('/')) return "/";
        // Runs of five or more digits become "[id]", so "/orders/123456/view" becomes
        // "/orders/[id]/view".
        text = Regex.Replace(text, "\\d{5,}", "[id]");
        text = Regex.Replace(text, "[0-9a-f]{24,}", "[token]", RegexOptions.IgnoreCase);
        return text.Length <= 300 ? text : text[..300];
    }

    public static string? OfferUrl(string? value, string? portal)
    {
        if (!Uri.TryCreate(Clean(value, 1000), UriKind.Absolute, out var uri) ||
            uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo)) return null;
        // The host must equal the portal's domain or be one of its subdomains. An unknown or null
        // portal yields null.
        var suffix = portal switch
        {
            "vodafone-next" => "^(?:[a-z0-9-]+\\.)*vodafone\\.it$",
            "wind-ng-pos" => "^(?:[a-z0-9-]+\\.)*windtre\\.it$",
            _ => null
        };
        return suffix is not null && Regex.IsMatch(uri.Host, suffix, RegexOptions.IgnoreCase)
            ? uri.AbsoluteUri : null;
    }

    public static string? SupplierUrl(string? value, string? supplier)
    {
        if (!Uri.TryCreate(Clean(value, 1500), UriKind.Absolute, out var uri) ||
            uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo)) return null;
        var host = uri.Host.ToLowerInvariant();
        // The host is lowercased and its suffix compared ordinally. "ebay" accepts two domains,
        // "external" accepts any https host, and any other supplier is refused.
        var allowed = supplier switch
        {
            "smartness" => host.EndsWith("smartness.online", StringComparison.Ordinal),
            "componenti-digitali" => host.EndsWith("componentidigitali.com", StringComparison.Ordinal),
            "infoelettronica" => host.EndsWith("infoelettronica.net", StringComparison.Ordinal),
            "amazon" => host.EndsWith("amazon.it", StringComparison.Ordinal),
            "ebay" => host.EndsWith("ebay.it", StringComparison.Ordinal) || host.EndsWith("ebay.com", StringComparison.Ordinal),
            "external" => true,
            _ => false
        };
        return allowed ? uri.AbsoluteUri : null;
    }

    public static string? CheckoutUrl(string? value)
    {
        if (!Uri.TryCreate(Clean(value, 2200), UriKind.Absolute, out var uri)) return null;
        // Requires https, an exact host match and a checkout path prefix. The query string is kept
        // in the returned URI.
        if (uri.Scheme != "https" || uri.Host != "negozionext.vodafone.it" ||
            !uri.AbsolutePath.StartsWith("/retail/vendita/checkout", StringComparison.Ordinal)) return null;
        return uri.AbsoluteUri;
    }

    public static string? TaxCode(string? value)
    {
        // Spaces are removed and letters upper-cased, so "abcdef 12g34 h567i" is accepted as
        // "ABCDEF12G34H567I".
        var normalized = Clean(value, 30).Replace(" ", "").ToUpperInvariant();
        return TaxCodePattern.IsMatch(normalized) ? normalized : null;
    }

    public static string PhoneKey(string? value)
    {
        var digits = new string(Clean(value, 50).Where(char.IsAsciiDigit).ToArray());
        // Fewer than six digits gives "", which CustomerKey treats as having no phone.
        return digits.Length >= 6 ? digits : "";
    }

    /// <summary>
    /// Keeps only the ASCII digits, at most max of them.
    /// </summary>
    public static string Digits(string? value, int max) => new((value ?? "").Where(char.IsAsciiDigit).Take(max).ToArray());

    /// <summary>
    /// The value is not cleaned here, so surrounding whitespace makes the match fail.
    /// </summary>
    public static bool IsEmail(string? value) => value is not null && EmailPattern.IsMatch(value);

    public static string? CustomerDate(string? value)
    {
        var text = Clean(value, 30);
        // An ISO-shaped date passes unchanged, with no range check. Day-first dates are reordered,
        // so "05.03.1990" becomes "1990-03-05"; the two separators may differ.
        if (Regex.IsMatch(text, "^\\d{4}-\\d{2}-\\d{2}$")) return text;
        var match = Regex.Match(text, "^(\\d{2})[\\/.\\-](\\d{2})[\\/.\\-](\\d{4})$");
        return match.Success ? $"{match.Groups[3].Value}-{match.Groups[2].Value}-{match.Groups[1].Value}" : null;
    }

    public static CustomerFields CustomerFieldsFrom(IReadOnlyDictionary<string, string> source)
    {
        // Missing keys and null values both become "".
        string Get(string key) => source.TryGetValue(key, out var value) ? value ?? "" : "";
        // Keeps digit runs whose length is between min and max, at most ten, joined with ", ".
        // With bounds 15 and 15, "IMEI 356938035643809 / 12" keeps only the 15-digit run.
        string Identifiers(string value, int min, int max) => string.Join(", ", Regex.Matches(Clean(value, 500), "\\d+")
            .Select(m => m.Value)
            .Where(v => v.Length >= min && v.Length <= max)
            .Take(10));
        // The email is lowercased before validation. The postal code keeps its first five digits
        // and is stored only if exactly five were found.
        var email = Clean(Get("email"), 160).ToLowerInvariant();
        var postal = new string(Clean(Get("postalCode"), 10).Where(char.IsAsciiDigit).Take(5).ToArray());
        var fields = new CustomerFields(
            Clean(Get("externalRef"), 100),
            Clean(Get("fullName"), 160),
            Clean(Get("firstName"), 80),
            Clean(Get("lastName"), 80),
            TaxCode(Get("taxCode")) ?? "",
            Clean(Get("phone"), 50),
            IsEmail(email) ? email : "",
            Clean(Get("address"), 250),
            Clean(Get("city"), 100),
            postal.Length == 5 ? postal : "",
            Clean(Get("province"), 10).ToUpperInvariant(),
            CustomerDate(Get("birthDate")) ?? "",
            Identifiers(Get("simSerial"), 16, 22),
            Identifiers(Get("imei"), 15, 15));
        // When only a multi-word first name is given, it is split: "Ada Di Rosa" becomes first
        // "Ada" and last "Di Rosa". The original text is kept as FullName if none was given.
        if (fields.FirstName.Length > 0 && fields.LastName.Length == 0)
        {
            var parts = fields.FirstName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1) fields = fields with
            {
                FullName = fields.FullName.Length > 0 ? fields.FullName : fields.FirstName,
                FirstName = parts[0],
                LastName = string.Join(' ', parts.Skip(1))
            };
        }
        // FullName falls back to the first and last names joined. Clean trims the joining space
        // when one of the two is empty.
        return fields with { FullName = fields.FullName.Length == 0 ? Clean(fields.FirstName + " " + fields.LastName, 160) : fields.FullName };
    }

    /// <summary>
    /// Key priority is tax code, then phone, then external reference. The "cf:", "tel:" and "id:"
    /// prefixes keep the three kinds of key apart. Returns null when none of the three is usable.
    /// </summary>
    public static string? CustomerKey(CustomerFields fields)
    {
        var cf = TaxCode(fields.TaxCode);
        if (cf is not null) return "cf:" + cf;
        var phone = PhoneKey(fields.Phone);
        if (phone.Length > 0) return "tel:" + phone;
        // Whitespace is removed and the text cut to 80 characters, so reference spellings that
        // differ only in case or spacing give the same key.
        var externalRef = Regex.Replace(fields.ExternalRef.ToLowerInvariant(), "\\s", "");
        if (externalRef.Length > 80) externalRef = externalRef[..80];
        return externalRef.Length == 0 ? null : "id:" + externalRef;
    }

    /// <summary>
    /// Requires a leading "89" followed by 17 to 20 digits, so 19 to 22 digits in total.
    /// </summary>
    public static bool IsIccid(string? value) => value is not null && Regex.IsMatch(value, "^89\\d{17,20}$");

    /// <summary>
    /// Collapses each whitespace run to a single space, then trims the ends.
    /// </summary>
    public static string NormalizeSpaces(string value) => Regex.Replace(value, "\\s+", " ").Trim();

    public static string Upper(string value) => value.ToUpper(CultureInfo.InvariantCulture);
}
