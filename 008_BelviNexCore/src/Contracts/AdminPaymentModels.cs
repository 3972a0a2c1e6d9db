using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelviNex.Core.Contracts;

/// <summary>
/// Request /api/admin/payments -- crea o aggiorna una scadenza a nostro
/// nome (colonna Pagamenti). AmountCents e in
/// centesimi (EUR): il converter in IdWebServer.Shared converte euro ->
/// centesimi per la storage. Date come
/// stringa ISO yyyy-MM-dd, formata dal converter del gestionale.
/// </summary>
public sealed record AdminPaymentUpsertRequest(
    string Category,
    string Description,
    string Counterpart,
    long AmountCents,
    string DueDate,
    string Recurrence,
    string SiteCode,
    string Notes,
    /// <summary>
    /// Versione attesa quando l'admin sta modificando una scadenza
    /// esistente (read-then-write). Assente = creazione.
    /// </summary>
    long? ExpectedVersion,
    /// <summary>
    /// Scadenza PERSONALE dell'operatore (voce privata sua,
    /// nascosta agli altri anche admin). Con Personal=true il Created_By
    /// viene forzato server-side all'utente autenticato, che diventa
    /// proprietario (Payment_Admin_Owner). Default false.
    /// </summary>
    bool Personal = false,
    /// <summary>
    /// UUIDv7 generato dalla UI, replay idempotente per
    /// RequestId (letto solo sulla creazione). Opzionale.
    /// </summary>
    string RequestId = null);

/// <summary>
/// Request /api/admin/payments/{id}/pay -- segnala una scadenza come
/// pagata. AmountCents = importo effettivo pagato (precompilato dall'UI,
/// editabile); PaidAt = data del pagamento (default oggi); Notes
/// append-only con data/ora/operatore stampati server-side (mirror di
/// OrderEditorMutationRule::PayStatus). "Non pagata" e una modifica
/// ordinaria di stato PUT, non un endpoint a parte.
/// ExpectedVersion e OBBLIGATORIO (optimistic lock): il pagamento modifica
/// la scadenza sottostante, niente scavalco silenzioso.
/// </summary>
public sealed record AdminPaymentPayRequest(
    long AmountCents,
    string PaidAt,
    string Notes,
    long ExpectedVersion,
    /// <summary>
    /// UUIDv7 generato dalla UI, replay idempotente per RequestId.
    /// </summary>
    string RequestId = null);
