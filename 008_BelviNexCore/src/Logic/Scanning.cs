/*
 * AtomicFileDispatch writes a payload to a target path at most once, guarded by a journal file.
 * The journal is created exclusively in a reserved state. The payload then goes to a temporary
 * file that is moved onto the target, and a replacement journal records the delivered state with
 * the target and payload SHA-256. Any call that finds a journal returns the target only when it
 * says delivered with the same target and hash, and otherwise throws. AutomaticLabelDispatch
 * filters label jobs for one terminal and lets only one load-claim-execute pass run at a time.
 */
using BelviNex.Core.Contracts;
using System.Text.Json;
using System.Security.Cryptography;

namespace BelviNex.Core.Logic;

// ── Durable single-delivery file commit backed by a journal ───
public static class AtomicFileDispatch
{
    private sealed record Entry(string State, string Target, string Sha256, DateTimeOffset At);

    public static async Task<string> DeliverAsync(string targetPath, string journalPath,
        ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var target = Path.GetFullPath(targetPath);
        var journal = Path.GetFullPath(journalPath);
        var bytes = payload.ToArray();
        // The hash is uppercase hex, the same form stored in the journal, so a repeat call with
        // identical bytes compares equal.
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        ct.ThrowIfCancellationRequested();
        // An existing journal in any state ends the call here; a journal left reserved by an
        // interrupted run makes every later call throw instead of resending.
        if (File.Exists(journal))
            return Completed(journal, target, hash);
        if (!Directory.Exists(Path.GetDirectoryName(target)))
            throw new DirectoryNotFoundException("Cartella di consegna non disponibile.");
        Directory.CreateDirectory(Path.GetDirectoryName(journal)!);
        var entry = new Entry("reserved", target, hash, DateTimeOffset.UtcNow);
        // Create-only reservation.
        FileStream reservation;
        try
        {
            // CreateNew makes the reservation exclusive: of two concurrent callers only one
            // creates the journal, and the other lands in the catch and is judged by the journal's
            // content.
            reservation = new FileStream(journal, FileMode.CreateNew, FileAccess.Write,
                FileShare.None);
        }
        catch (IOException) when (File.Exists(journal))
        {
            return Completed(journal, target, hash);
        }
        await using (reservation)
        {
            await reservation.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(entry), ct);
            // Flush(true) forces the reservation to disk before any payload is written, so a crash
            // afterwards leaves a reserved journal behind.
            reservation.Flush(true);
        }
        var temporary = target + ".elravia-tmp";
        await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await output.WriteAsync(bytes, ct);
            output.Flush(true);
        }
        ct.ThrowIfCancellationRequested();
        // With overwrite false the move fails if the target already exists, and the target only
        // appears once the temporary file is fully written and flushed.
        File.Move(temporary, target, overwrite: false);
        var completion = journal + ".tmp";
        await using (var output = new FileStream(completion, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await output.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(entry with
            {
                State = "delivered",
                At = DateTimeOffset.UtcNow
            }), ct);
            output.Flush(true);
        }
        // The delivered entry is written to a side file and then moved over the journal, so the
        // journal holds a whole entry rather than a partly written one.
        File.Move(completion, journal, true);
        return target;
    }

    private static string Completed(string journal, string target, string hash)
    {
        Entry? entry;
        try
        {
            entry = JsonSerializer.Deserialize<Entry>(File.ReadAllBytes(journal));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            throw Uncertain(ex);
        }
        // A missing or still reserved entry means the outcome is unknown, so no retry is made.
        if (entry is null || entry.State != "delivered")
            throw Uncertain();
        // Paths compare case-insensitively only on Windows.
        return string.Equals(entry.Target, target,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
            && entry.Sha256 == hash
            ? target : throw new InvalidOperationException(
                "Invio già registrato con contenuto o destinazione diversi. Nessun file è stato riscritto.");
    }

    private static InvalidOperationException Uncertain(Exception? inner = null)
        => new("Invio riservato con esito incerto. Verifica ELA e il registratore: nessun reinvio automatico.", inner);
}

// ── Automatic label printing: eligibility + one-tick overlap guard ───
public sealed class AutomaticLabelDispatch
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// A job qualifies only with a positive terminal id and a named printer. It must also be a
    /// queued job of one of two label kinds for this site, terminal and printer, with 1 to 50
    /// copies.
    /// </summary>
    public static bool Eligible(PrintJobDto job, string site, long? terminal, string printer)
        => terminal is > 0 && !string.IsNullOrWhiteSpace(printer)
           && job.SiteCode == site && job.TerminalId == terminal
           && job.PrinterName == printer && job.Status == "in_coda"
           && job.Kind is "etichetta_prodotto" or "etichetta_riparazione"
           && job.Copies is >= 1 and <= 50;

    public async Task RunOnceAsync(
        Func<Task<IReadOnlyList<PrintJobDto>>> load,
        Func<bool> canContinue,
        Func<PrintJobDto, bool> eligible,
        Func<PrintJobDto, Task<PrintJobDto>> claim,
        Func<PrintJobDto, Task> execute)
    {
        // A single tick, not a queue: an overlapping tick is skipped, never
        // replayed later. The gate stays held for the whole run.
        if (!await _gate.WaitAsync(0)) return;
        try
        {
            // canContinue is checked again after each awaited step, so a stop request between
            // load, claim and execute ends the pass.
            if (!canContinue()) return;
            var jobs = await load();
            if (!canContinue()) return;
            // Only the first eligible job is handled per pass; any others wait for a later tick.
            var candidate = jobs.FirstOrDefault(eligible);
            if (candidate is null) return;
            // The job returned by claim, not the loaded candidate, is the one executed.
            var claimed = await claim(candidate);
            if (!canContinue()) return;
            await execute(claimed);
        }
        finally
        {
            // Releasing in finally keeps a throwing callback from blocking every later tick.
            _gate.Release();
        }
    }
}
