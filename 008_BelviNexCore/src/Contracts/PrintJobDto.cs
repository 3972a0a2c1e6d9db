using System.Text.Json.Serialization;

namespace BelviNex.Core.Contracts;

/// <summary>
/// Una singola stampa accodata da GraphOrderApiService e da consumare
/// dall'agent client Parallels sul Mac fisico ospitante. Polling pattern
/// (mirror di /api/assistant/answer): nessuna connessione in ingresso ai
/// client, l'agent fa polling su /api/print-jobs/claim con X-Terminal-Token
/// e poi conferma /api/print-jobs/{id}/complete o /fail.
///
/// Kind distingue PDF (ListinoPdfBuilder.GenerateSet) da RAW-ESC/POS
/// (allegato RigaStampante nella comanda cucina, su stampante Ethernet 9100).
/// PayloadJson e la stringa JSON gia serializzata che il client legge come
/// merge fields del template: il dispatcher non parsa il payload, lo passa.
///
/// Version = CAS su Print_Job.Version per update idempotenti
/// (PrintJobStatusMutationRule + PrintJobLeaseMutationRule).
/// ClaimToken = uuid scambiato dal claim per autorizzare il complete/fail/heartbeat
///   successivo (gli agent legacy non lo inviano piu,
///   il gate di ownership sul fencing_token resta autoritativo).
/// LeaseExpiresAt = scadenza del lock pessimistico del worker (±5s bidirezionale,
///   registrato dall'heartbeat). Version/ClaimToken/LeaseExpiresAt
///   restano opzionali con default, cosi le fixture E2E invariate e gli agent
///   legacy leggono comunque la scadenza registrata sul job.
/// </summary>
public sealed record PrintJobDto(
    long Id,
    string SiteCode,
    long? TerminalId,
    string Kind,
    string PayloadJson,
    string PrinterName,
    int Copies,
    string Status,
    string ErrorMessage,
    int Attempts,
    string CreatedAt,
    string UpdatedAt,
    long Version = 1L,
    string ClaimToken = null,
    string LeaseExpiresAt = null);
