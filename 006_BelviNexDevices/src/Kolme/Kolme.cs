/*
 * Checks the fields of a top-up receipt in a fixed order and returns them normalised as a
 * KolmeReceipt only if every check passes. The first failing check throws
 * KolmeValidationException. The receipt text gets the same CR/LF unification that
 * ReceiptPrintLines uses, but printable-ASCII checking is left to printing.
 */
namespace BelviNex.Devices.Kolme;

/// <summary>A validated Kolme top-up receipt: the digital receipt of a
/// recharge, ready to be printed.</summary>
public sealed record KolmeReceipt(
    string ExternalId,   // internal recharge id (/recharges/<id>/show_receipt)
    string SourceUrl,    // canonical receipt URL (kolme.it)
    string Phone,        // digits only
    long AmountCents,
    string Description,
    string ReceiptText); // the Kolme digital receipt, line endings normalised

public static class KolmeReceiptValidator
{
    public const string PortalOrigin = "https://spazio.kolme.it";

    public static KolmeReceipt Validate(
        string externalId, string sourceUrl,
        bool? statusVerified, string phone,
        string description, long? amountCents, string receiptText)
    {
        // 1–18 digits, so the id fits in a long; it also builds the expected receipt path below.
        var id = externalId ?? "";
        if (!System.Text.RegularExpressions.Regex.IsMatch(id, @"^\d{1,18}$"))
            throw new KolmeValidationException("Identificativo Kolme non valido.");

        // The URL must be absolute, have exactly PortalOrigin as scheme plus authority, use this
        // id's receipt path, and have no query or fragment; a URL for another id fails.
        if (!Uri.TryCreate(sourceUrl ?? "", UriKind.Absolute, out var uri) ||
            uri.GetLeftPart(UriPartial.Authority) != PortalOrigin ||
            uri.AbsolutePath != $"/recharges/{id}/show_receipt" ||
            uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new KolmeValidationException("Origine ricevuta non valida.");

        // Only an explicit true passes; null counts as unverified.
        if (statusVerified != true)
            throw new KolmeValidationException(
                "La ricarica non risulta completata nello storico Kolme.");

        // Strips whitespace, + and -, then requires 8–15 digits, e.g. "+12 345-678 90" →
        // "1234567890".
        var digits = System.Text.RegularExpressions.Regex.Replace(
            phone ?? "", @"[\s+\-]", "");
        if (!System.Text.RegularExpressions.Regex.IsMatch(digits, @"^\d{8,15}$"))
            throw new KolmeValidationException(
                "Numero telefonico della ricarica non valido.");

        // Null, zero, negatives and amounts above 100,000 cents are rejected.
        if (amountCents is not > 0 or > 100_000)
            throw new KolmeValidationException("Importo ricarica non valido.");

        var desc = (description ?? "").Trim();
        if (desc.Length is 0 or > 250)
            throw new KolmeValidationException("Descrizione ricarica non valida.");

        var text = (receiptText ?? "")
            .Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        // Length 20–20,000 after trimming; control characters other than tab and LF are refused,
        // and CR is already gone.
        if (text.Length is < 20 or > 20_000 ||
            System.Text.RegularExpressions.Regex.IsMatch(
                text, @"[\x00-\x08\x0b-\x1f\x7f]"))
            throw new KolmeValidationException("Testo ricevuta non valido.");

        // The text is stripped the same way, so the phone digits match even if spaced or dashed;
        // they only need to appear as a substring.
        var digitsOnReceipt = System.Text.RegularExpressions.Regex.Replace(
            text, @"[\s+\-]", "");
        if (!digitsOnReceipt.Contains(digits, StringComparison.Ordinal))
            throw new KolmeValidationException(
                "Il numero della ricevuta non corrisponde alla ricarica scelta.");

        // SourceUrl is rebuilt from scheme, authority and path; the amount cannot be null here
        // because the range check rejected null.
        return new KolmeReceipt(id, uri.GetLeftPart(UriPartial.Path),
            digits, amountCents!.Value, desc, text);
    }
}

public sealed class KolmeValidationException : Exception
{
    public KolmeValidationException(string message) : base(message) { }
}
