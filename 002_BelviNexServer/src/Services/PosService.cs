/*
 * Coordinates card-terminal work for a site: a connectivity probe and a payment charge, both sent
 * through replaceable transport delegates. PosStore supplies the configuration, the per-endpoint
 * locks and the payment rows, and SystemStore receives a log entry for each outcome. Both
 * operations release the endpoint lock in a finally block.
 */
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Stores;
using BelviNex.Devices.Pos;
using static BelviNex.Core.Logic.JsonHelpers;

namespace BelviNex.Server.Services;

/// <summary>Servizio applicativo POS. Il transport è sostituibile.</summary>
public sealed class PosService(PosStore store, BelviNex.Data.Stores.SystemStore system)
{
    /// <summary>
    /// Both transports are public, settable delegates. The default payment transport sends
    /// operation 'P' with the amount in cents and passes each intermediate exchange to onResult.
    /// </summary>
    public Func<PosEndpoint, long, Action<PosExchangeResult>, CancellationToken, Task<PosExchangeResult>> PayTransport { get; set; } =
        (cfg, cents, onResult, ct) => Ecr17.ExchangeAsync(cfg, op: 'P', amount: cents, onResult: onResult, ct: ct);
    public Func<PosEndpoint, CancellationToken, Task<PosProbeResult>> ProbeTransport { get; set; } = Ecr17.ProbeAsync;

    private static PosEndpoint Endpoint(PosStore.Config c) => new(c.Host, c.Port, c.TerminalId, c.CashRegisterId, c.LrcMode);

    public async Task<PosProbeResultDto> ProbeAsync(string siteCode, Principal principal, BelviNex.Data.Infrastructure.Actor actor, CancellationToken ct)
    {
        principal.Require(Permission.SettingsEdit);
        principal.RequireSite(siteCode);
        var cfg = store.Settings(siteCode);
        // A probe is refused while another operation holds the lock and also while an earlier
        // operation still has an open outcome. TryLock then catches a caller that took the lock
        // between this check and here.
        if (store.IsLocked(cfg.Endpoint) || store.HasOpenOperations(cfg.Endpoint))
            throw new ConcurrencyException("POS occupato o con esito incerto: risolvi prima l'operazione.");
        if (!store.TryLock(cfg.Endpoint)) throw new ConcurrencyException("POS occupato: attendi la conclusione dell'operazione in corso.");
        try
        {
            var result = await ProbeTransport(Endpoint(cfg), ct);
            store.MarkVerified(siteCode, result.TerminalId, result.LrcMode, actor);
            system.Log("info", "pos", "probe", $"Protocollo 17 verificato su {cfg.Endpoint} (terminale {result.TerminalId}, LRC {result.LrcMode})", actor.TerminalId, actor.OperatorId);
            return new(result.TerminalId, result.TerminalStatus, result.Software, result.LrcMode, "Protocollo 17 verificato. Il test non esegue addebiti.");
        }
        catch (PosProtocolException ex)
        {
            system.Log("warn", "pos", "probe-failed", ex.Message, actor.TerminalId, actor.OperatorId);
            throw new ValidationException(ex.Message);
        }
        finally { store.Unlock(cfg.Endpoint); }
    }

    public async Task<PosPaymentDto> PayAsync(PosPayRequest r, Principal principal, BelviNex.Data.Infrastructure.Actor actor, CancellationToken ct)
    {
        principal.Require(Permission.SalesCreate);
        var site = r.SiteCode ?? principal.SiteCode;
        principal.RequireSite(site);
        // Valid amounts run from 1 cent to 99,999,999 cents, which is up to 999,999.99 in whole
        // units.
        if (r.AmountCents is < 1 or > 99999999) throw new ValidationException("Importo POS non valido.");
        // The fingerprint combines the request id, site, amount and a description cleaned to at
        // most 200 characters, and is handed to Enter.
        var fingerprint = BelviNex.Data.Infrastructure.Json.Serialize(new { requestId = r.RequestId, site, cents = r.AmountCents, description = PortalText.Clean(r.Description, 200) });
        var lease = store.Enter(r.RequestId, site, r.AmountCents, fingerprint, principal, actor);
        try
        {
            var current = lease.Row;
            // Repeating an approved request returns the stored payment without contacting the
            // terminal, as long as the amount matches.
            if (current.Status == "approved")
            { if (current.AmountCents != r.AmountCents) throw new ValidationException("Importo diverso dal pagamento acquisito."); return store.Payment(r.RequestId, principal); }
            // Only rows in new or not_sent may be transmitted. Any other status refuses the call
            // instead of resending it.
            if (current.Status is not ("new" or "not_sent")) throw new ConcurrencyException("Operazione POS già trasmessa: nessun reinvio consentito.");
            store.MarkPending(r.RequestId, r.AmountCents);
            try
            {
                // Each intermediate exchange is recorded as it arrives, and the final result is
                // recorded again after the transport returns.
                var result = await PayTransport(Endpoint(lease.Config), r.AmountCents, exchange => store.RecordResult(r.RequestId, ToDto(exchange)), ct);
                store.RecordResult(r.RequestId, ToDto(result));
                system.Log(result.State == "approved" ? "info" : "warn", "pos", result.State, $"Pagamento POS {r.RequestId}: {result.State} ({result.Message})", actor.TerminalId, actor.OperatorId);
                return store.Payment(r.RequestId, principal);
            }
            catch (PosProtocolException ex)
            {
                // MarkTransportFailure takes ex.Sent and returns a state. Approved returns the
                // payment, uncertain asks for a check on the terminal, and any other state reports
                // the payment as not sent.
                var state = store.MarkTransportFailure(r.RequestId, ex.Sent);
                system.Log("warn", "pos", "transport", $"Pagamento POS {r.RequestId}: {ex.Message} (stato {state})", actor.TerminalId, actor.OperatorId);
                if (state == "approved") return store.Payment(r.RequestId, principal);
                throw new ConcurrencyException(state == "uncertain" ? $"Esito POS incerto: {ex.Message} Verifica sul terminale prima di riprovare; nessun reinvio automatico." : $"Pagamento non inviato: {ex.Message}");
            }
        }
        finally { store.Unlock(lease.Endpoint); }
    }

    private static PosResultDto ToDto(PosExchangeResult r) => new(r.State, r.Code, r.Authorization, r.Stan, r.Message);
}
