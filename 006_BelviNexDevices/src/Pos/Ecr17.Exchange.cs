using System.Net.Sockets;
using System.Text;

namespace BelviNex.Devices.Pos;

public static partial class Ecr17
{
    /// <summary>
    /// One Protocollo 17 exchange on its own TCP connection: request frame, the terminal's ACK/NAK,
    /// then its result frame, which is reported through onResult before it is acknowledged. Each wait
    /// has its own timeout. A NAK, a timeout or a broken connection throws PosProtocolException, whose
    /// Sent says whether the terminal may have received the request.
    /// </summary>
    public static async Task<PosExchangeResult> ExchangeAsync(PosEndpoint cfg,char op,long amount,Action<PosExchangeResult>? onResult,
        int connectTimeoutMs=5000,int ackTimeoutMs=3000,int resultTimeoutMs=120000,CancellationToken ct=default)
    {
        var mode=string.IsNullOrEmpty(cfg.LrcMode)?"stx":cfg.LrcMode;var terminalId=string.IsNullOrEmpty(cfg.TerminalId)?"00000000":cfg.TerminalId;
        byte[] request;
        // Nothing has left yet, so a bad host, amount, id or LRC mode is reported as not sent.
        try{if(string.IsNullOrWhiteSpace(cfg.Host))throw new PosProtocolException("Indirizzo POS non configurato.");
            request=Frame(op switch{'P'=>PaymentPayload(cfg,amount),'s'=>StatusPayload(cfg),_=>throw new PosProtocolException("Operazione POS non supportata.")},mode);}
        catch(PosProtocolException e){throw new PosProtocolException(e.Message){Sent=false};}
        using var client=new TcpClient();
        try{using var cts=Within(connectTimeoutMs,ct);await client.ConnectAsync(cfg.Host,cfg.Port,cts.Token);}
        catch(OperationCanceledException)when(!ct.IsCancellationRequested){throw new PosProtocolException($"POS {cfg.Host}:{cfg.Port} non raggiungibile entro {connectTimeoutMs/1000d:0.#} s."){Sent=false};}
        catch(SocketException e){throw new PosProtocolException($"POS {cfg.Host}:{cfg.Port}: {e.Message}",e){Sent=false};}
        var stream=client.GetStream();var one=new byte[1];var acked=false;
        try
        {
            using(var cts=Within(ackTimeoutMs,ct))
            {
                await stream.WriteAsync(request,cts.Token);
                // The ETX and LRC that follow the confirmation code are left to the frame reader below,
                // which drops every byte outside STX..ETX, so a bare ACK is accepted too.
                while(true){await stream.ReadExactlyAsync(one,cts.Token);if(one[0]==Ack)break;
                    // A NAK means the terminal refused the frame, so nothing was started on it.
                    if(one[0]==Nak)throw new PosProtocolException("Richiesta rifiutata dal POS (NAK)."){Sent=false};}
            }
            acked=true;
            using(var cts=Within(resultTimeoutMs,ct))
                while(true)
                {
                    do await stream.ReadExactlyAsync(one,cts.Token);while(one[0]!=Stx);
                    var payload=new List<byte>();
                    while(true){await stream.ReadExactlyAsync(one,cts.Token);if(one[0]==Etx)break;if(one[0]==Stx)payload.Clear();else payload.Add(one[0]);}
                    await stream.ReadExactlyAsync(one,cts.Token);
                    // A frame with a wrong LRC is refused with NAK and the retransmission is awaited
                    // within the same result timeout.
                    if(one[0]!=Checksum(payload.ToArray(),mode)){await stream.WriteAsync(Confirmation(Nak),cts.Token);continue;}
                    var result=ParseResult(Encoding.ASCII.GetString(payload.ToArray()),op,terminalId);
                    // Reported before the ACK goes out, so a failure while acknowledging cannot lose an
                    // approval.
                    onResult?.Invoke(result);
                    await stream.WriteAsync(Confirmation(Ack),cts.Token);
                    return result;
                }
        }
        catch(OperationCanceledException)when(!ct.IsCancellationRequested)
        {throw new PosProtocolException(acked?$"Nessun esito dal POS entro {resultTimeoutMs/1000d:0.#} s.":$"Nessuna conferma (ACK) dal POS entro {ackTimeoutMs/1000d:0.#} s.");}
        catch(EndOfStreamException e){throw new PosProtocolException("Il POS ha chiuso la connessione prima dell'esito.",e);}
        catch(Exception e)when(e is IOException or SocketException){throw new PosProtocolException($"POS {cfg.Host}:{cfg.Port}: {e.Message}",e);}
    }

    static CancellationTokenSource Within(int ms,CancellationToken ct){var cts=CancellationTokenSource.CreateLinkedTokenSource(ct);cts.CancelAfter(ms);return cts;}
}
