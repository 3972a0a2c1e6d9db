namespace BelviNex.Core.Logic;

using BelviNex.Core.Contracts;

/// <summary>Esecuzione UNA alla volta e a tentativo unico di una etichetta presa in carico.</summary>
public sealed class QueuedLabelExecution
{
    /// <summary>
    /// Keys are job id plus claim token and are never removed. A reclaimed job with a new token can
    /// therefore print again, but a repeat of the same claim cannot.
    /// </summary>
    private readonly HashSet<string> _attempts = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task ExecuteAsync(PrintJobDto job, Func<Action> prepare, Func<PrintJobResultRequest, Task> acknowledge)
    {
        // The gate makes print jobs run one after another on this instance, so two calls for the
        // same claim cannot both pass the attempt check.
        await _gate.WaitAsync();
        try
        {
            var label = job.Kind is "etichetta_prodotto" or "etichetta_riparazione";
            if (!label || job.Status != "in_stampa" || string.IsNullOrWhiteSpace(job.ClaimToken)
                || job.TerminalId is null || string.IsNullOrWhiteSpace(job.PrinterName)
                || job.Copies is < 1 or > 50)
                throw new ValidationException("Presa in carico etichetta non valida.");
            // Lo stesso job con lo stesso token viene eseguito al massimo una volta:
            // un secondo tentativo non ristampa.
            if (!_attempts.Add(job.Id + ":" + job.ClaimToken))
                throw new ConcurrencyException(
                    "Tentativo già eseguito: verifica la coda, senza ristampare.");
            Action print;
            try { print = prepare(); }
            catch
            {
                // A preparation failure is reported to the queue before the exception is rethrown,
                // so the job does not stay "in_stampa". Nothing has reached the printer at this
                // point.
                await acknowledge(new PrintJobResultRequest("errore",
                    "Preparazione etichetta non riuscita; nessun invio alla stampante.",
                    job.ClaimToken));
                throw;
            }
            // An exception from print() skips the acknowledgement; the semaphore is still released
            // by finally.
            print();
            await acknowledge(new PrintJobResultRequest("completato", null, job.ClaimToken));
        }
        finally
        {
            _gate.Release();
        }
    }
}
