/*
 * Builds and parses Protocol 17 POS messages. Each payload is framed as STX, ASCII text, ETX and
 * an LRC byte, whose seed depends on one of four modes. Payment and status payloads are built from
 * the endpoint's 8-digit identifiers, and replies are read at fixed character offsets. ProbeAsync
 * sends status commands through ExchangeAsync and returns the first LRC mode that gets a terminal
 * identifier.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace BelviNex.Devices.Pos;

public sealed record PosEndpoint(string Host, int Port, string TerminalId = "00000000", string CashRegisterId = "00000000", string LrcMode = "stx");
public sealed record PosExchangeResult(string State, string Code, string Authorization, string Stan, string Message) { public string? TerminalId { get; init; } public int? TerminalStatus { get; init; } public string? Software { get; init; } }
public sealed record PosProbeResult(string TerminalId, int TerminalStatus, string Software, string LrcMode);

/// <summary>Protocollo 17 POS clienti: LRC documentato e varianti sperimentali compatibili.</summary>
public static partial class Ecr17
{
    public const byte Stx=0x02,Etx=0x03,Ack=0x06,Nak=0x15,Soh=0x01,Eot=0x04;
    public static readonly IReadOnlyList<string> LrcModes=["stx","std","noext","stx_noext"];
    /// <summary>
    /// Starts at 0x7F and XORs every payload byte. "stx" and "stx_noext" also fold in STX, and
    /// "stx" and "noext" fold in ETX. For payload "A" in "stx": 0x7F^0x02^0x41^0x03 = 0x3F.
    /// </summary>
    public static byte Checksum(ReadOnlySpan<byte> payload,string mode="stx")
    { if(!LrcModes.Contains(mode))throw new PosProtocolException("Modalità LRC non valida."); int lrc=0x7F; if(mode is "stx" or "stx_noext")lrc^=Stx; foreach(byte b in payload)lrc^=b; if(mode is "stx" or "noext")lrc^=Etx; return (byte)lrc; }
    /// <summary>
    /// The LRC covers only the payload bytes, and the mode decides whether the STX and ETX around
    /// them are counted.
    /// </summary>
    public static byte[] Frame(string text,string mode="stx"){var p=Encoding.ASCII.GetBytes(text);var f=new byte[p.Length+3];f[0]=Stx;p.CopyTo(f,1);f[^2]=Etx;f[^1]=Checksum(p,mode);return f;}
    /// <summary>
    /// Same rule as "noext" over one byte, so ACK gives 0x7F^0x06^0x03 = 0x7A.
    /// </summary>
    public static byte[] Confirmation(byte code=Ack){return new byte[]{code,Etx,(byte)(0x7F^code^Etx)};}
    static string Id(string v){if(v is null||!Regex.IsMatch(v,@"^\d{8}$"))throw new PosProtocolException("Identificativo terminale/cassa: servono 8 cifre.");return v;}
    /// <summary>
    /// The range keeps the amount to 8 digits, so 1250 cents becomes "00001250". An empty register
    /// id falls back to eight zeros.
    /// </summary>
    public static string PaymentPayload(PosEndpoint cfg,long cents){if(cents<1||cents>99999999)throw new PosProtocolException("Importo POS non valido.");return Id(cfg.TerminalId)+"0P"+Id(string.IsNullOrEmpty(cfg.CashRegisterId)?"00000000":cfg.CashRegisterId)+"00000"+cents.ToString().PadLeft(8,'0')+new string(' ',128)+"00000000";}
    public static string StatusPayload(PosEndpoint cfg)=>Id(string.IsNullOrEmpty(cfg.TerminalId)?"00000000":cfg.TerminalId)+"0s";
    public static PosExchangeResult ParseResult(string p,char command,string terminalId)
    {
        // Index 9 holds the command letter checked below.
        if(p.Length<10||!Regex.IsMatch(p,@"^\d{8}0"))throw new PosProtocolException("Intestazione POS non valida.");
        // A configured id of all zeros skips the identity check.
        if(terminalId!="00000000"&&p[..8]!=terminalId)throw new PosProtocolException("Risposta di un terminale diverso.");
        // The status digit sits at index 30 and must be 0 to 6.
        if(command=='s'){if(p[9]!='s'||p.Length<31||p[30] is<'0'or>'6')throw new PosProtocolException("Risposta stato POS non valida.");return new PosExchangeResult("status","","","","Stato POS letto."){TerminalId=p[..8],TerminalStatus=p[30]-'0',Software=p[31..Math.Min(71,p.Length)].Trim()};}
        if(p[9]!='E'||p.Length<71)throw new PosProtocolException("Esito di pagamento incompleto o non riconosciuto.");
        // Any code other than "00" or "01" is reported as uncertain.
        var code=p.Substring(10,2);var state=code=="00"?"approved":code=="01"?"declined":"uncertain";
        // Authorization is read only on approval. The value returned as Stan is read from index
        // 59.
        return new PosExchangeResult(state,code,code=="00"?p.Substring(34,6).Trim():"",p.Substring(59,6).Trim(),state=="approved"?"Pagamento approvato.":state=="declined"?"Pagamento non approvato dal POS.":"Esito POS da verificare."){TerminalId=p[..8]};
    }

    static DateTime Min(DateTime a,DateTime b)=>a<b?a:b;
    public static async Task<PosProbeResult> ProbeAsync(PosEndpoint cfg,CancellationToken ct=default)
    {
        var errors=new List<string>();var modes=new List<string>{string.IsNullOrEmpty(cfg.LrcMode)?"stx":cfg.LrcMode};
        // The configured mode is tried first, then the others, without repeats.
        modes.AddRange(LrcModes.Where(m=>m!=modes[0]));
        foreach(var mode in modes)
        {try{var r=await ExchangeAsync(cfg with{LrcMode=mode},'s',0,null,5000,3000,15000,ct);
                // An all-zero id counts as a failure for this mode, so the loop moves on to the
                // next one.
                if(r.TerminalId=="00000000")throw new PosProtocolException("Identificativo terminale mancante.");
                return new PosProbeResult(r.TerminalId!,r.TerminalStatus??0,r.Software??"",mode);}
            catch(PosProtocolException e){errors.Add(mode+": "+e.Message);}
        }
        // Reached only when every mode failed. Lists each mode's error.
        throw new PosProtocolException("Test Protocollo 17 non riuscito. "+string.Join(" | ",errors));
    }
}

public sealed class PosProtocolException:Exception
{
    public bool Sent{get;init;}=true;
    public PosProtocolException(string message):base(message){}
    public PosProtocolException(string message,Exception inner):base(message,inner){}
}
