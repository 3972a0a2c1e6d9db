using System.Net.Sockets;
using System.Text;

namespace DeviceStandIns;

/// <summary>
/// STAND-IN, not a card terminal: plays a "Protocollo 17" POS on loopback TCP for BelviNex.Devices
/// Ecr17. A request is STX + ASCII payload + ETX + LRC; a request whose LRC does not match the
/// configured LrcMode is answered NAK, a good one ACK (06 03 7A) and then a result frame with the
/// same LRC mode, repeated up to three times while the ECR answers NAK. Status requests ("0s") get a
/// ready terminal; payments ("0P") are approved or declined as Behaviour says, with a STAN that
/// advances. Behaviour can also NAK every request or stay silent; BadResultLrc corrupts the LRC of
/// the result frame.
/// </summary>
public sealed class PosTerminalStandIn : TcpStandIn
{
    public enum Reply { Approve, Decline, Nak, Silent }
    public sealed record Payment(long Cents, string Stan, bool Approved);

    private readonly object _gate = new();
    private int _stan;

    public string LrcMode { get; set; } = "stx";
    public string TerminalId { get; set; } = "12345678";
    public Reply Behaviour { get; set; } = Reply.Approve;
    public bool BadResultLrc { get; set; }
    public List<Payment> Payments { get; } = [];
    /// <summary>First byte of each confirmation the ECR sent for a result frame (ACK or NAK).</summary>
    public List<byte> EcrConfirmations { get; } = [];

    public static byte Lrc(IEnumerable<byte> payload, string mode)
    {
        var lrc = 0x7F;
        if (mode is "stx" or "stx_noext") lrc ^= 0x02;
        foreach (var b in payload) lrc ^= b;
        if (mode is "stx" or "noext") lrc ^= 0x03;
        return (byte)lrc;
    }

    private static byte[] Confirmation(byte code) => [code, 0x03, (byte)(0x7F ^ code ^ 0x03)];

    protected override async Task ServeAsync(NetworkStream stream, CancellationToken ct)
    {
        while (true)
        {
            byte? b;
            do b = await ReadByteAsync(stream, ct); while (b is not (null or 0x02));
            var payload = new List<byte>();
            while (b is not null && (b = await ReadByteAsync(stream, ct)) is not (null or 0x03)) payload.Add(b.Value);
            var lrc = b is null ? null : await ReadByteAsync(stream, ct);
            if (lrc is null) return;
            if (Behaviour == Reply.Silent) continue;
            var result = Behaviour == Reply.Nak || lrc != Lrc(payload, LrcMode) ? null : Result(Encoding.ASCII.GetString([.. payload]));
            if (result is null) { await stream.WriteAsync(Confirmation(0x15), ct); continue; }
            await stream.WriteAsync(Confirmation(0x06), ct);
            var frame = Encoding.ASCII.GetBytes("\x02" + result + "\x03 ");
            frame[^1] = (byte)(Lrc(frame[1..^2], LrcMode) ^ (BadResultLrc ? 0xFF : 0));
            for (var attempt = 0; attempt < 3; attempt++)
            {
                await stream.WriteAsync(frame, ct);
                var answer = await ReadByteAsync(stream, ct);
                if (answer is null) return;
                await ReadByteAsync(stream, ct); await ReadByteAsync(stream, ct);
                lock (_gate) EcrConfirmations.Add(answer.Value);
                if (answer != 0x15) break;
            }
        }
    }

    /// <summary>Result payload for a request, or null (answered NAK) when it is not understood.</summary>
    private string? Result(string request)
    {
        if (request.Length < 10 || request[8] != '0') return null;
        lock (_gate)
        {
            // Status: state digit at offset 30 (0 = ready), software text from 31 to 71.
            if (request[9] == 's') return TerminalId + "0s" + new string(' ', 20) + "0" + "STAND-IN P17".PadRight(40);
            if (request[9] != 'P' || request.Length < 31 || !long.TryParse(request.AsSpan(23, 8), out var cents)) return null;
            var approved = Behaviour == Reply.Approve;
            var stan = $"{++_stan:D6}";
            Payments.Add(new Payment(cents, stan, approved));
            // Code at 10, authorisation at 34, STAN at 59, 71 characters in all.
            return TerminalId + "0E" + (approved ? "00" : "01") + new string(' ', 22) + (approved ? $"A{_stan:D5}" : new string(' ', 6)) + new string(' ', 19) + stan + new string(' ', 6);
        }
    }
}
