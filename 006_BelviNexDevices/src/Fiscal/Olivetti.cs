/*
 * Builds and checks the text commands of a fiscal printer's line protocol, and carries them over
 * one TCP connection. OlivettiProtocol only works on strings. SafeText cleans free text,
 * LengthField and AmountField prefix a value with a length character (char 32 + length), and the
 * command builders join these pieces. CommandToken and CommandOk then judge a reply by its leading
 * token. OlivettiTcpSession.OpenAsync connects within a clamped timeout, and SendAsync wraps each
 * command in STX/ETX, waits for the framed reply and pairs it with CommandOk's verdict. A
 * semaphore keeps one command on the wire at a time, so replies cannot be mixed up.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace BelviNex.Devices.Fiscal;

/// <summary>Pure Olivetti Form 200 protocol helpers: text formatting,
/// token/response validation and command construction. No I/O.</summary>
public static class OlivettiProtocol
{
    /// <summary>
    /// Default wrap width of ReceiptPrintLines; NonFiscalCommands passes it explicitly, so every
    /// #112 row carries at most 22 characters.
    /// </summary>
    public const int Form200TextColumns = 22;

    // Command vocabulary from the documented protocol.
    public const string Handshake = "#100";
    public const string Status = "$1033";
    public const string OpenFiscal = "$1020!1";
    public const string CancelOpenDocument = "$1324";
    public const string ReadLastDocument = "$5300!6!3";
    public const string Z10Print = "$1080\"10";
    public const string Z10Reset = "$1081";
    public const string NonFiscalOpen = "$1320";
    public const string NonFiscalClose = "$1321";

    /// <summary>
    /// Anchored at the start: # plus three digits or $ plus four digits. Text with no such prefix
    /// gives an empty match, so CommandToken returns "". Extra digits are not part of the token, so
    /// "#1000" yields "#100".
    /// </summary>
    private static readonly Regex TokenPattern =
        new(@"^(?:#\d{3}|\$\d{4})", RegexOptions.Compiled);

    /// <summary>Leading token of a printer message: `#100`/`$1033`.</summary>
    public static string CommandToken(string command) =>
        command is null ? "" : TokenPattern.Match(command).Value;

    /// <summary>Numeric code of a command (`$1033` → "1033").</summary>
    public static string CommandCode(string command)
    {
        // Drops the leading # or $. A command with no token gives "", and that empty code then
        // appears in SendAsync's timeout message.
        var t = CommandToken(command);
        return t.Length > 1 ? t[1..] : "";
    }

    /// <summary>Exact token match and no error field (`!` right after the
    /// token).</summary>
    public static bool CommandOk(string command, string response)
    {
        // An empty expected token always fails, so a command without a recognisable token is never
        // ok. Example: for $1033, the reply "$1033 x" passes, "$1033!x" fails on its error field,
        // and "$1020" fails on the token.
        var expected = CommandToken(command);
        var resp = (response ?? "").Trim();
        return expected.Length > 0 && CommandToken(resp) == expected &&
            resp.StartsWith(expected, StringComparison.Ordinal) &&
            !resp.StartsWith(expected + "!", StringComparison.Ordinal);
    }

    /// <summary>Diacritics are dropped; controls, non-ASCII characters and
    /// the delimiters `!` and `$` become spaces.</summary>
    public static string SafeText(string value, int max = 40)
    {
        // FormD splits an accented letter into its base letter plus a non-spacing mark, and the
        // mark is skipped, so "é" becomes "e". Any other character outside space..tilde, as well
        // as ! and $, is turned into a space.
        var folded = new StringBuilder();
        foreach (var ch in (value ?? "").Trim()
            .Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(ch) !=
                UnicodeCategory.NonSpacingMark)
                folded.Append(ch is >= ' ' and <= '~' &&
                    ch != '!' && ch != '$' ? ch : ' ');
        // Collapses whitespace runs, including spaces made from replaced characters, and then cuts
        // the text to max. If nothing is left, the placeholder ARTICOLO is used, so a field is
        // never blank.
        var text = Regex.Replace(folded.ToString(), @"\s+", " ").Trim();
        if (text.Length > max) text = text[..max];
        return text.Length > 0 ? text : "ARTICOLO";
    }

    /// <summary>Text field: one length character (space + length) followed
    /// by the text.</summary>
    public static string LengthField(string value, int max = 40)
    {
        // The length character is char 32 + length, so length 94 maps to '~', the last printable
        // ASCII. With the default max of 40 this check cannot fire; only a max above 94 reaches
        // it. Example: "LATTE" becomes char 37 + "LATTE".
        var text = SafeText(value, max);
        if (text.Length > 94)
            throw new FiscalProtocolException("Campo fiscale troppo lungo.");
        return (char)(32 + text.Length) + text;
    }

    /// <summary>Non-negative amount with a comma separator and trailing
    /// zeros trimmed, prefixed by its length character.</summary>
    public static string AmountField(long cents)
    {
        // Zero is allowed and gives "0"; only negative amounts are rejected.
        if (cents < 0)
            throw new FiscalProtocolException("Importo fiscale non valido.");
        // Formats in invariant culture with two decimals, drops ".00" or one trailing zero, and
        // then swaps the point for a comma. Example: 1250 → "12.50" → "12.5" → "12,5", prefixed by
        // char 36; 500 → "5".
        var text = (cents / 100m).ToString("0.00",
            CultureInfo.InvariantCulture);
        if (text.EndsWith(".00")) text = text[..^3];
        else if (text.EndsWith('0')) text = text[..^1];
        text = text.Replace('.', ',');
        if (text.Length > 30)
            throw new FiscalProtocolException("Importo fiscale non valido.");
        return (char)(32 + text.Length) + text;
    }

    /// <summary>Sale line: department, description field and unit price.</summary>
    public static string SaleLineCommand(string description,
        long unitPriceCents, int department) =>
        $"$1021!1 !{department}  {LengthField(description)}" +
        AmountField(unitPriceCents);

    /// <summary>
    /// The payment code is inserted as given, with no range check.
    /// </summary>
    public static string CloseWithPayment(int paymentCode) =>
        $"$1030!{paymentCode}!1";

    /// <summary>Two-digit state from a `$1033` status reply.</summary>
    public static int? FiscalState(string response)
    {
        // Needs the exact prefix "$1033 ", then at index 6 a length character encoding 2, then two
        // ASCII digits. Any other shape yields null, not an exception. Example: "$1033 " + char 34
        // + "05" → 5.
        var text = response ?? "";
        if (!text.StartsWith("$1033 ", StringComparison.Ordinal) ||
            text.Length < 9 || text[6] - 32 != 2) return null;
        var value = text.Substring(7, 2);
        return value.All(char.IsAsciiDigit)
            ? int.Parse(value, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>Document reply: `)NN-NNNNNNNN` → receipt number.</summary>
    public static string? ReceiptNumber(string response)
    {
        // Searches the whole reply, not only its start, and returns the first match without the
        // parenthesis, e.g. ")12-00345" → "12-00345".
        var match = Regex.Match(response ?? "", @"\)([0-9]{1,6}-[0-9]{1,8})");
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>Text lines of a raw receipt wrapped to the printer's columns.
    /// Empty physical rows become a single space.</summary>
    public static IReadOnlyList<string> ReceiptPrintLines(string text,
        int width = Form200TextColumns)
    {
        // Widths outside 20..40 are rejected before any text is examined.
        if (width is < 20 or > 40)
            throw new FiscalProtocolException("Larghezza stampa non valida.");
        // Only printable ASCII can be sent as-is.
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        // Line breaks are unified to LF first, so LF is the only control character that passes.
        // Unlike SafeText, any other unsupported character rejects the whole receipt instead of
        // being replaced.
        if (normalized.Any(ch => ch != '\n' && (ch < ' ' || ch > '~')))
            throw new FiscalProtocolException("La ricevuta contiene caratteri non supportati dalla stampa diretta. Usa la ricevuta originale su Kolme.");
        var lines = new List<string>();
        foreach (var physical in normalized.Split('\n'))
        {
            // An empty line still yields one row, so blank lines are printed; a trailing newline
            // therefore adds a final blank row.
            if (physical.Length == 0) { lines.Add(" "); continue; }
            // Cuts every width characters with no word breaking, e.g. 50 characters at width 22
            // give rows of 22, 22 and 6.
            for (var i = 0; i < physical.Length; i += width)
                lines.Add(physical.Substring(i, Math.Min(width, physical.Length - i)));
        }
        // The cap counts wrapped rows, not source lines.
        if (lines.Count > 800)
            throw new FiscalProtocolException("Ricevuta troppo lunga per la stampa.");
        return lines;
    }

    /// <summary>Whole non-fiscal document: open, one `#112` row per printed
    /// line (length character + text), close.</summary>
    public static IReadOnlyList<string> NonFiscalCommands(string text)
    {
        // The full list is built before anything is returned, so a rejected text throws before any
        // command exists. Rows come back in sending order between NonFiscalOpen and
        // NonFiscalClose, each as #112 + length character + text + "!0!1!3".
        var commands = new List<string> { NonFiscalOpen };
        commands.AddRange(ReceiptPrintLines(text,
            Form200TextColumns).Select(line =>
            "#112" + (char)(32 + line.Length) + line + "!0!1!3"));
        commands.Add(NonFiscalClose);
        return commands;
    }

    /// <summary>Command as written to the trace: `#112` text rows may carry
    /// card codes or phone numbers, so only their length is shown.</summary>
    public static string Describe(string command) =>
        Regex.IsMatch(command, @"^[#$]112")
            ? $"{CommandToken(command)} [testo ricevuta omesso; lunghezza={(command.Length > 4 ? command[4] - 32 : 0)}]"
            : command;
}

/// <summary>One Olivetti command frame: transmitted payload + its interpreted
/// response (framing stripped).</summary>
public sealed record FiscalCommandResult(
    string Command, string Response, bool Ok);

/// <summary>Persistent TCP session to the Form 200: frames wrapped in
/// STX/ETX, commands handled strictly one at a time. The wire transcript
/// goes to the optional trace sink.</summary>
public sealed class OlivettiTcpSession : IFiscalSession, IDisposable
{
    /// <summary>
    /// Latin-1 maps each character up to 255 to one byte and back, so frame bytes and string
    /// characters match one-to-one.
    /// </summary>
    private static readonly Encoding Latin1 = Encoding.Latin1;

    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly int _timeoutMs;
    private readonly Action<string, string>? _trace;
    /// <summary>
    /// Held for a command's whole write-and-read, so concurrent SendAsync calls queue instead of
    /// interleaving frames on the shared stream.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Private: instances exist only through OpenAsync, after the connection has succeeded.
    /// </summary>
    private OlivettiTcpSession(TcpClient client, string host, int port,
        int timeoutMs, Action<string, string>? trace)
    {
        _client = client;
        _stream = client.GetStream();
        Host = host;
        Port = port;
        _timeoutMs = timeoutMs;
        _trace = trace;
    }

    public string Host { get; }
    public int Port { get; }

    public static async Task<OlivettiTcpSession> OpenAsync(
        string host, int port, int timeoutMs = 7_000,
        Action<string, string>? trace = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(host))
            throw new FiscalProtocolException("IP Form 200 non configurato. Usa «Cerca registratore in rete».");
        // Clamped to 2–15 s, and the same value becomes the per-command timeout of the session.
        // Examples: 500 → 2000, 60000 → 15000.
        var timeout = Math.Clamp(timeoutMs, 2_000, 15_000);
        var client = new TcpClient();
        try
        {
            // The linked source adds the connect timeout to the caller's token. The catch filter
            // tells them apart: a timeout becomes a "not reachable" error, while the caller's own
            // cancellation propagates unchanged.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            await client.ConnectAsync(host, port, cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            client.Dispose();
            throw new FiscalProtocolException($"Form 200 {host}:{port} non raggiungibile.");
        }
        catch (SocketException ex)
        {
            client.Dispose();
            throw new FiscalProtocolException($"Form 200 {host}:{port}: {ex.Message}");
        }
        return new OlivettiTcpSession(client, host, port, timeout, trace);
    }

    /// <summary>Sends one framed command and reads its STX..ETX-framed
    /// response, within the per-command timeout.</summary>
    public async Task<FiscalCommandResult> SendAsync(
        string command, CancellationToken ct = default)
    {
        // Waiting for the gate follows only the caller's token, not the command timeout, so a
        // queued call may wait longer than _timeoutMs.
        await _gate.WaitAsync(ct);
        try
        {
            // Traced through Describe, so #112 row text never reaches the trace, only its length.
            _trace?.Invoke("TX", OlivettiProtocol.Describe(command));
            var data = Latin1.GetBytes(command);
            var frame = new byte[data.Length + 2];
            // STX opens the frame and ETX closes it; the payload sits between them unchanged.
            frame[0] = 0x02;
            data.CopyTo(frame, 1);
            frame[^1] = 0x03;

            // One timeout covers the write and all the reads of this command together.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_timeoutMs);
            try
            {
                await _stream.WriteAsync(frame, cts.Token);
                var bytes = new List<byte>();
                // Bytes before the first STX are ignored, and a new STX restarts collection. The
                // method returns at the first ETX that follows an STX; bytes after it in the same
                // read are not kept.
                var active = false;
                var chunk = new byte[1024];
                while (true)
                {
                    var read = await _stream.ReadAsync(chunk, cts.Token);
                    // A read of zero bytes means the peer closed the stream before a complete
                    // frame arrived.
                    if (read <= 0)
                        throw new FiscalProtocolException("La Form 200 ha chiuso la connessione durante il comando fiscale.");
                    for (var i = 0; i < read; i++)
                    {
                        var b = chunk[i];
                        if (b == 0x02) { active = true; bytes.Clear(); continue; }
                        if (b == 0x03 && active)
                        {
                            var response = Latin1.GetString([.. bytes]);
                            _trace?.Invoke("RX", response);
                            return new FiscalCommandResult(command,
                                response, OlivettiProtocol.CommandOk(command, response));
                        }
                        if (active) bytes.Add(b);
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only the timeout, not caller cancellation, reaches here; e.g. 7000 ms is
                // reported as 7 seconds.
                var timeoutEx = new FiscalProtocolException(
                    $"Nessuna risposta dalla Form 200 al comando {OlivettiProtocol.CommandCode(command)} entro {Math.Round(_timeoutMs / 1000d)} secondi.");
                _trace?.Invoke("ERR", timeoutEx.Message);
                throw timeoutEx;
            }
            catch (IOException ex)
            {
                // Socket I/O failures are rethrown as protocol errors tagged with host and port,
                // after being traced.
                var ioEx = new FiscalProtocolException($"Form 200 {Host}:{Port}: {ex.Message}");
                _trace?.Invoke("ERR", ioEx.Message);
                throw ioEx;
            }
        }
        finally
        {
            // Released on every exit path, including exceptions, so a failed command does not
            // block later ones.
            _gate.Release();
        }
    }

    public void Dispose()
    {
        // Disposes the stream, then the client, ignoring their errors, and then the gate.
        try { _stream.Dispose(); } catch { /* already gone */ }
        try { _client.Dispose(); } catch { /* already gone */ }
        _gate.Dispose();
    }
}
