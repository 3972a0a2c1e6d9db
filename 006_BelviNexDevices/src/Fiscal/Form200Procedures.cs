/*
 * Drives a Form 200 fiscal printer through a caller-supplied IFiscalSession, sending text commands
 * and checking each result's Ok flag and Response. HandshakeAsync and RequireStateAsync are
 * building blocks for the two sequences. SendNonFiscalDocumentAsync wraps a command list in state
 * checks: 41 before it starts, 43 after the opening command and 41 again after the closing one.
 * EmitSaleAsync runs a sale step by step and records its progress on one SaleOutcome. On failure
 * it uses that record to decide whether to cancel the open document and whether to report "error"
 * or "uncertain". Protocol failures are raised as FiscalProtocolException, which EmitSaleAsync
 * turns into a returned outcome instead of rethrowing.
 */
namespace BelviNex.Devices.Fiscal;

/// Sequenze fiscali di alto livello verso la Form 200; il trasporto è fornito dal chiamante tramite IFiscalSession.
public static class Form200Procedures
{
    /// Handshake che apre/verifica la sessione fiscale (#100).
    public static async Task<FiscalCommandResult> HandshakeAsync(IFiscalSession session, CancellationToken ct = default)
    {
        var handshake = await session.SendAsync("#100", ct);
        if (!handshake.Ok) throw new FiscalProtocolException("Handshake Form 200 rifiutato (#100): " + handshake.Response);
        return handshake;
    }

    /// Verifica $1033 e pretende uno stato specifico; lancia se != atteso (evita comandi fuori stato).
    public static async Task<int> RequireStateAsync(IFiscalSession session, int expected, CancellationToken ct = default)
    {
        var state = await session.SendAsync("$1033", ct);
        var fiscalState = OlivettiProtocol.FiscalState(state.Response);
        // A missing or unreadable state compares unequal to expected, so it also throws, as does a
        // matching state whose Ok flag is false.
        if (state.Ok && fiscalState == expected) return fiscalState.Value;
        throw new FiscalProtocolException($"Stato Form 200 non confermato (atteso {expected}): {(string.IsNullOrEmpty(state.Response) ? "risposta assente" : state.Response)}.");
    }

    /// Documento non fiscale: verifica lo stato, invia i comandi in sequenza e ricontrolla lo stato
    /// dopo il comando di apertura e dopo quello di chiusura.
    public static async Task SendNonFiscalDocumentAsync(IFiscalSession session, IReadOnlyList<string> commands,
        Action? onSend = null, CancellationToken ct = default)
    {
        await RequireStateAsync(session, 41, ct);
        for (var i = 0; i < commands.Count; i++)
        {
            var command = commands[i];
            onSend?.Invoke();
            var result = await session.SendAsync(command, ct);
            // With a single command, that command is both opening and closing, and because i is 0
            // it is checked against state 43.
            var boundary = i == 0 || i == commands.Count - 1; // apertura e chiusura
            // A boundary command is still accepted when Ok is false if the response is exactly the
            // command text followed by "!0".
            if (!result.Ok && !(boundary && result.Response == command + "!0"))
            {
                // Builds the error label: boundary commands show their own text, and any other
                // command not starting with #122 or $1340 is reported as #112 with its index.
                var label = boundary ? command
                    : command.StartsWith("#122", StringComparison.Ordinal) ? "#122 (barcode pratica)"
                    : command.StartsWith("$1340", StringComparison.Ordinal) ? "$1340 (intestazione cassa)" : $"#112 (riga {i})";
                throw new FiscalProtocolException($"Form 200: comando {label} non confermato: {(string.IsNullOrEmpty(result.Response) ? "risposta assente" : result.Response)}.");
            }
            if (boundary) await RequireStateAsync(session, i == 0 ? 43 : 41, ct);
        }
    }

    /// Emissione fiscale diretta su Form 200: handshake, apertura documento, righe fiscali,
    /// pagamento/chiusura, lettura stato e numero documento.
    public static async Task<SaleOutcome> EmitSaleAsync(
        IFiscalSession session,
        IReadOnlyList<SaleLine> lines,
        int paymentCode,
        Action<SaleOutcome>? progress = null,
        bool readyChecked = false,
        CancellationToken ct = default)
    {
        var outcome = new SaleOutcome();
        try
        {
            // When readyChecked is true, the handshake and the $1033 probe are skipped; here the
            // probe only needs Ok, and the state value is not compared.
            if (!readyChecked) { await HandshakeAsync(session, ct); var pre = await session.SendAsync("$1033", ct); if (!pre.Ok) throw new FiscalProtocolException("Form 200 non pronta: " + pre.Response); }
            var open = await session.SendAsync("$1020!1", ct);
            if (!open.Ok) throw new FiscalProtocolException("Apertura documento rifiutata: " + open.Response);
            // From this point, a failure before the close is sent triggers a $1324 cancel in the
            // catch block.
            outcome.DocumentOpened = true; progress?.Invoke(outcome);

            foreach (var line in lines)
            {
                // Quantity 3 sends the same line command three times, and a quantity of 0 or less
                // still sends it once.
                for (var q = 0; q < Math.Max(1, line.Quantity); q++)
                {
                    var response = await session.SendAsync(OlivettiProtocol.SaleLineCommand(line.Description, line.UnitPriceCents, line.Department), ct);
                    if (!response.Ok) throw new FiscalProtocolException("Riga fiscale rifiutata (" + line.Description + "): " + response.Response);
                }
            }
            // Set before sending, so an exception during the send or a rejected close leaves
            // CloseConfirmed false, and the outcome becomes "uncertain".
            outcome.CloseSent = true; progress?.Invoke(outcome);
            var close = await session.SendAsync(OlivettiProtocol.CloseWithPayment(paymentCode), ct);
            if (!close.Ok) throw new FiscalProtocolException("Pagamento/chiusura documento rifiutato: " + close.Response);
            outcome.CloseConfirmed = true; outcome.Status = "printed"; outcome.Message = "Documento fiscale emesso direttamente dalla Form 200."; progress?.Invoke(outcome);
            // The receipt is already issued, so failures while reading the document number are
            // swallowed and the sale stays "printed".
            try
            {
                var state = await session.SendAsync("$1033", ct);
                var resultInfo = await session.SendAsync("$5300!6!3", ct);
                outcome.ReceiptResponse = resultInfo.Response;
                // The raw response is kept even when Ok is false, but the number is parsed only
                // from a confirmed reply.
                if (resultInfo.Ok) outcome.ReceiptNumber = OlivettiProtocol.ReceiptNumber(resultInfo.Response);
            }
            catch (FiscalProtocolException) { }
            outcome.Message = outcome.ReceiptNumber is not null ? "Scontrino " + outcome.ReceiptNumber + " emesso direttamente dalla Form 200." : "Scontrino emesso direttamente dalla Form 200; numero documento non letto.";
            return outcome;
        }
        catch (FiscalProtocolException error)
        {
            // The cancel is tried only while the document is open and no close has been sent. A
            // failed cancel is ignored and leaves DocumentCancelled false.
            if (outcome.DocumentOpened && !outcome.CloseSent)
                try { var cancel = await session.SendAsync("$1324", ct); outcome.CancelResponse = cancel.Response; outcome.DocumentCancelled = cancel.Ok; }
                catch (FiscalProtocolException) { }
            outcome.Status = outcome.CloseSent && !outcome.CloseConfirmed ? "uncertain" : "error";
            outcome.Message = outcome.Status == "uncertain"
                ? "Esito fiscale incerto: il comando di chiusura è stato inviato ma non è arrivata conferma. NON ristampare automaticamente; controlla la Form 200. " + error.Message
                : error.Message + (outcome.DocumentCancelled ? " · Documento aperto annullato automaticamente." : outcome.DocumentOpened ? " · ATTENZIONE: documento fiscale rimasto aperto sulla Form 200." : "");
            return outcome;
        }
    }

    public sealed record SaleLine(string Description, long UnitPriceCents, int Quantity, int Department);

    /// <summary>
    /// The same mutable instance is passed to every progress callback, so callers see it change
    /// after each step.
    /// </summary>
    public sealed class SaleOutcome
    {
        /// Stati: "printed" = scontrino stampato e chiuso;
        /// "uncertain" = esito non verificato (NON ristampare automaticamente); "error" = rifiutato/errore.
        public string Status { get; internal set; } = "error";
        public bool DocumentOpened { get; internal set; }
        public bool CloseSent { get; internal set; }
        public bool CloseConfirmed { get; internal set; }
        public bool DocumentCancelled { get; internal set; }
        public string? CancelResponse { get; internal set; }
        public string? ReceiptNumber { get; internal set; }
        public string? ReceiptResponse { get; internal set; }
        public string Message { get; internal set; } = "";
    }
}
