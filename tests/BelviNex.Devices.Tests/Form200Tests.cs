/*
 * Runs the fiscal-printer procedures EmitSaleAsync, HandshakeAsync and SendNonFiscalDocumentAsync
 * over a TCP session to a printer object on loopback. The constructor starts the printer for each
 * test and Dispose stops it. Each test opens its own session and drives one or more documents. It
 * then compares the returned outcome with what the printer recorded: receipts, raw commands,
 * non-fiscal rows and its state. FailOn makes the printer reject the command with a given prefix,
 * which is used to contrast an error before the close with a refusal of the close itself.
 */
using BelviNex.Devices.Fiscal;
using DeviceStandIns;
using static BelviNex.Devices.Fiscal.Form200Procedures;

namespace BelviNex.Devices.Tests;

/// <summary>Form200Procedures over OlivettiTcpSession against the Form 200 stand-in on loopback.</summary>
public sealed class Form200Tests : IDisposable
{
    private readonly FiscalPrinterStandIn _printer = new();

    public Form200Tests() => _printer.Start();

    public void Dispose() => _printer.Stop();

    private Task<OlivettiTcpSession> Open() => OlivettiTcpSession.OpenAsync("127.0.0.1", _printer.Port, 2000);

    /// <summary>
    /// The two lines give a total of 2 × 1250 + 1000 = 3500 cents. The accented letter checks how
    /// descriptions are sent.
    /// </summary>
    private static readonly SaleLine[] Lines = [new("Cavo USB-C è", 1250, 2, 1), new("Ricarica", 1000, 1, 4)];

    [Fact]
    public async Task Sale_is_emitted_line_by_line_and_reads_back_its_receipt_number()
    {
        using var session = await Open();
        var first = await EmitSaleAsync(session, Lines, 4);
        var second = await EmitSaleAsync(session, [new("Adattatore", 1999, 1, 1)], 1);

        Assert.Equal(("printed", "0001-00000001"), (first.Status, first.ReceiptNumber));
        // Within one numbering, the second receipt takes the next counter value, 00000002.
        Assert.Equal("0001-00000002", second.ReceiptNumber);
        var receipt = _printer.Receipts[0];
        // The quantity of 2 is printed as two single lines. The accented è arrives as a plain e,
        // and each printed line carries the SaleLine's fourth value (1 or 4) as its first field.
        Assert.Equal([new(1, "Cavo USB-C e", 1250), new(1, "Cavo USB-C e", 1250), new(4, "Ricarica", 1000)], receipt.Lines);
        // The payment code passed to EmitSaleAsync (4) is recorded with the receipt, and the total
        // is the 3500 cents worked out above.
        Assert.Equal((4, 3500L), (receipt.PaymentCode, receipt.TotalCents));
        Assert.Equal(1999, _printer.Receipts[1].TotalCents);
    }

    [Fact]
    public async Task Printer_error_before_close_cancels_the_open_document()
    {
        // The printer rejects a command before the close. The procedure then cancels the open
        // document and puts the printer's reply into the message. The state read back over the
        // same session is 41, and no receipt is stored.
        _printer.FailOn = "$1021";
        using var session = await Open();
        var outcome = await EmitSaleAsync(session, Lines, 1);

        Assert.Equal("error", outcome.Status);
        Assert.True(outcome.DocumentCancelled);
        Assert.Contains("$1021!5", outcome.Message);
        Assert.Equal(41, OlivettiProtocol.FiscalState((await session.SendAsync(OlivettiProtocol.Status)).Response));
        Assert.Empty(_printer.Receipts);
    }

    [Fact]
    public async Task Refused_close_is_uncertain_and_is_not_cancelled()
    {
        // When the close command itself is refused, the outcome is "uncertain" rather than
        // "error", and the cancel command never appears in the printer's command log.
        _printer.FailOn = "$1030";
        using var session = await Open();
        var outcome = await EmitSaleAsync(session, Lines, 1);

        Assert.Equal("uncertain", outcome.Status);
        Assert.False(outcome.DocumentCancelled);
        Assert.DoesNotContain(OlivettiProtocol.CancelOpenDocument, _printer.Commands);
    }

    [Fact]
    public async Task Non_fiscal_document_is_printed_in_rows_of_22_between_state_checks()
    {
        using var session = await Open();
        await HandshakeAsync(session);
        await SendNonFiscalDocumentAsync(session, OlivettiProtocol.NonFiscalCommands("RICARICA TELEFONICA KOLME 10,00\n\nGrazie"));

        // The text is cut into rows of 22 characters ("RICARICA TELEFONICA KO" is exactly 22), and
        // the empty line between text lines becomes a single-space row.
        Assert.Equal([["RICARICA TELEFONICA KO", "LME 10,00", " ", "Grazie"]], _printer.NonFiscalDocuments);
        // After the non-fiscal document the printer is back in state 41.
        Assert.Equal(41, _printer.State);
    }

    [Fact]
    public async Task Z10_reset_starts_a_new_numbering()
    {
        using var session = await Open();
        await EmitSaleAsync(session, Lines, 1);
        // Printing and then resetting the Z10 closure moves the first number segment from 0001 to
        // 0002 and restarts the counter at 00000001.
        Assert.True((await session.SendAsync(OlivettiProtocol.Z10Print)).Ok);
        Assert.True((await session.SendAsync(OlivettiProtocol.Z10Reset)).Ok);

        Assert.Equal("0002-00000001", (await EmitSaleAsync(session, Lines, 1)).ReceiptNumber);
    }
}
