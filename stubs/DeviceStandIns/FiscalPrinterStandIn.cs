using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace DeviceStandIns;

/// <summary>
/// STAND-IN, not a fiscal printer: plays an Olivetti Form 200 on loopback TCP for BelviNex.Devices
/// (OlivettiTcpSession, Form200Procedures) and the server's FiscalDeviceService. Frames are STX +
/// Latin-1 command + ETX both ways; a reply echoes the command token, and "&lt;token&gt;!&lt;code&gt;" is an
/// error. It keeps the document state ($1033: 41 ready, 42 fiscal document open — the stand-in's own
/// code —, 43 non-fiscal document open), the receipt and Z numbers, and what each receipt was sent.
/// FailOn makes every command with that token answer an error, to exercise the error paths.
/// </summary>
public sealed class FiscalPrinterStandIn : TcpStandIn
{
    public sealed record Line(int Department, string Description, long Cents);
    public sealed record Receipt(string Number, IReadOnlyList<Line> Lines, int PaymentCode, long TotalCents);

    private readonly object _gate = new();
    private readonly List<Line> _open = [];
    private readonly List<string> _nonFiscal = [];
    private int _receiptNo;

    /// <summary>Token ("$1021", "$1030", "#100"...) answered with "token!FailCode" without touching state.</summary>
    public string? FailOn { get; set; }
    public string FailCode { get; set; } = "5";
    public int State { get; private set; } = 41;
    public int ZNumber { get; private set; } = 1;
    public List<Receipt> Receipts { get; } = [];
    public List<IReadOnlyList<string>> NonFiscalDocuments { get; } = [];
    public List<string> Commands { get; } = [];

    protected override async Task ServeAsync(NetworkStream stream, CancellationToken ct)
    {
        var frame = new List<byte>();
        var active = false;
        while (await ReadByteAsync(stream, ct) is byte b)
        {
            if (b == 0x02) { active = true; frame.Clear(); continue; }
            if (b != 0x03 || !active) { if (active) frame.Add(b); continue; }
            active = false;
            var reply = Handle(Encoding.Latin1.GetString([.. frame]));
            await stream.WriteAsync(Encoding.Latin1.GetBytes("\x02" + reply + "\x03"), ct);
        }
    }

    private string Handle(string command)
    {
        var token = Regex.Match(command, @"^(?:#\d{3}|\$\d{4})").Value;
        lock (_gate)
        {
            Commands.Add(command);
            string Error(string code = "1") => token + "!" + code;
            if (token.Length > 0 && token == FailOn) return Error(FailCode);
            switch (token)
            {
                case "#100": return token;
                case "$1033": return $"$1033 \"{State}";
                case "$1020":
                    if (State != 41) return Error();
                    State = 42; _open.Clear(); return token;
                case "$1021":
                    if (State != 42) return Error();
                    var line = SaleLine(command);
                    if (line is null) return Error("2");
                    _open.Add(line); return token;
                case "$1030":
                    var pay = Regex.Match(command, @"^\$1030!(\d+)!1$");
                    if (State != 42 || _open.Count == 0 || !pay.Success) return Error();
                    Receipts.Add(new Receipt(Number(++_receiptNo), [.. _open], int.Parse(pay.Groups[1].Value), _open.Sum(l => l.Cents)));
                    _open.Clear(); State = 41; return token;
                case "$1324":
                    // Cancelling with nothing open is accepted and changes nothing.
                    _open.Clear(); _nonFiscal.Clear(); State = 41; return token;
                case "$5300": return $"$5300 ){Number(_receiptNo)}";
                case "$1080":
                    if (State != 41) return Error();
                    return $"$1080 Z{ZNumber:D4} DOC {_receiptNo} TOT {Receipts.Where(r => r.Number.StartsWith($"{ZNumber:D4}-")).Sum(r => r.TotalCents) / 100m:0.00}";
                case "$1081":
                    if (State != 41) return Error();
                    ZNumber++; _receiptNo = 0; return token;
                case "$1320":
                    if (State != 41) return Error();
                    State = 43; _nonFiscal.Clear(); return token;
                case "#112":
                    var row = Regex.Match(command, @"^#112(.)(.*)!0!1!3$");
                    if (State != 43 || !row.Success || row.Groups[1].Value[0] - 32 != row.Groups[2].Length) return Error("2");
                    _nonFiscal.Add(row.Groups[2].Value); return token;
                case "$1321":
                    if (State != 43) return Error();
                    NonFiscalDocuments.Add([.. _nonFiscal]); State = 41; return token;
                default: return Error("9");
            }
        }
    }

    private string Number(int receipt) => $"{ZNumber:D4}-{receipt:D8}";

    /// <summary>"$1021!1 !dept  " + length char + description + length char + "12,5".</summary>
    private static Line? SaleLine(string command)
    {
        var head = Regex.Match(command, @"^\$1021!1 !(\d+)  ");
        if (!head.Success) return null;
        var at = head.Length;
        string? Field() { if (at >= command.Length) return null; var n = command[at] - 32; if (n < 0 || at + 1 + n > command.Length) return null; var f = command.Substring(at + 1, n); at += 1 + n; return f; }
        var description = Field();
        var amount = Field();
        if (description is null || amount is null || at != command.Length ||
            !decimal.TryParse(amount.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var euros)) return null;
        return new Line(int.Parse(head.Groups[1].Value), description, (long)(euros * 100));
    }
}
