using System.Globalization;
using System.Text;

namespace DeviceStandIns;

/// <summary>
/// STAND-IN, not ELA Execute: plays Olivetti's file bridge for the server's ElaFile. It polls every
/// EE_IN[_n] folder under the base folder, skips hidden ".*.tmp" files still being written, consumes
/// each receipt file (1020 header, 1021 lines, 1030 payment) and writes EE_OUT[_n]/&lt;same name&gt; with
/// "ESITO: OK" and "Numero Scontrino: ZZZZ-NNNN", or "ESITO: &lt;Error&gt;" when Error is set or the
/// file is malformed. It keeps the receipt counter and the total of every receipt it accepted.
/// </summary>
public sealed class ElaBridgeStandIn(string baseDir) : IDisposable
{
    public sealed record Receipt(string FileName, string Number, long TotalCents);

    private readonly CancellationTokenSource _stop = new();
    private int _receiptNo;

    public string BaseDir { get; } = baseDir;
    /// <summary>When set, every file is answered "ESITO: &lt;Error&gt;" and no receipt is counted.</summary>
    public string? Error { get; set; }
    public List<Receipt> Receipts { get; } = [];

    public void Start()
    {
        Directory.CreateDirectory(Path.Combine(BaseDir, "EE_IN"));
        Directory.CreateDirectory(Path.Combine(BaseDir, "EE_OUT"));
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                foreach (var input in Directory.GetDirectories(BaseDir, "EE_IN*"))
                    foreach (var file in Directory.GetFiles(input, "*.txt").Where(f => !Path.GetFileName(f).StartsWith('.')))
                        try { Answer(file, Path.Combine(BaseDir, "EE_OUT" + Path.GetFileName(input)[5..])); }
                        catch (IOException) { }
                try { await Task.Delay(100, _stop.Token); } catch (OperationCanceledException) { }
            }
        });
    }

    public void Stop() => _stop.Cancel();

    public void Dispose() => Stop();

    private void Answer(string file, string output)
    {
        var name = Path.GetFileName(file);
        var lines = File.ReadAllLines(file);
        File.Delete(file);
        var sale = lines.Where(l => l.StartsWith("1021;")).Select(l => l.Split(';')).ToList();
        var well = lines.FirstOrDefault() == "1020;1" && sale.Count > 0 && sale.All(f => f.Length == 8) &&
            lines.Any(l => l.StartsWith("1030;"));
        long total = 0;
        foreach (var f in sale)
            if (well && decimal.TryParse(f[7].Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var euros)) total += (long)(euros * 100);
            else well = false;
        string text;
        if (Error is not null || !well) text = $"ESITO: {Error ?? "FILE NON VALIDO"}\r\n";
        else
        {
            var number = $"0001-{++_receiptNo:D4}";
            Receipts.Add(new Receipt(name, number, total));
            text = $"ESITO: OK\r\nNumero Scontrino: {number}\r\n";
        }
        Directory.CreateDirectory(output);
        var tmp = Path.Combine(output, "." + name + ".tmp");
        File.WriteAllText(tmp, text, Encoding.ASCII);
        File.Move(tmp, Path.Combine(output, name), true);
    }
}
