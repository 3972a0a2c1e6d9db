/*
 * Drives Ecr17.ExchangeAsync and Ecr17.ProbeAsync against a payment terminal object listening on
 * loopback. xUnit builds a new instance of the class for every test, so each test gets its own
 * terminal: the constructor starts it and Dispose stops it. A test first sets the terminal's
 * Behaviour, LrcMode or BadResultLrc, then runs one exchange. It then checks three things: the
 * returned result, the Sent flag of any PosProtocolException, and what the terminal recorded (its
 * Payments and the confirmation bytes the ECR side sent back).
 */
using BelviNex.Devices.Pos;
using DeviceStandIns;

namespace BelviNex.Devices.Tests;

/// <summary>Ecr17.ExchangeAsync against the Protocollo 17 stand-in on loopback.</summary>
public sealed class Ecr17ExchangeTests : IDisposable
{
    private readonly PosTerminalStandIn _pos = new();

    public Ecr17ExchangeTests() => _pos.Start();

    public void Dispose() => _pos.Stop();

    /// <summary>
    /// Builds the endpoint from the terminal's current port and fixed terminal identifiers. The lrc
    /// argument picks the checksum mode the ECR side frames with; the default "stx" is the mode the
    /// tests that leave LrcMode alone succeed with.
    /// </summary>
    private PosEndpoint Endpoint(string lrc = "stx") => new("127.0.0.1", _pos.Port, "12345678", "00000042", lrc);

    /// <summary>
    /// Sends a payment ('P') for the given cents, and the callback appends each reported result to
    /// the list when one is given. The three trailing numbers are passed through as millisecond
    /// limits; with these values the silent-terminal test expects the wait to end between 0.4 s and
    /// 3 s.
    /// </summary>
    private Task<PosExchangeResult> Pay(long cents, List<PosExchangeResult>? reported = null, string lrc = "stx") =>
        Ecr17.ExchangeAsync(Endpoint(lrc), 'P', cents, r => reported?.Add(r), 2000, 500, 1500);

    [Fact]
    public async Task Approved_payment_is_reported_then_acknowledged()
    {
        var reported = new List<PosExchangeResult>();
        var result = await Pay(1250, reported);

        Assert.Equal(("approved", "00", "A00001", "000001", "12345678"), (result.State, result.Code, result.Authorization, result.Stan, result.TerminalId));
        // The result is reported through the callback exactly once, and it is the same value the
        // call returns.
        Assert.Equal([result], reported);
        Assert.Equal(1250, Assert.Single(_pos.Payments).Cents);
        // After accepting the result frame, the ECR confirms it with a single ACK byte and nothing
        // else.
        Assert.Equal([Ecr17.Ack], _pos.EcrConfirmations);
    }

    [Fact]
    public async Task Declined_payment_has_no_authorisation()
    {
        _pos.Behaviour = PosTerminalStandIn.Reply.Decline;
        var result = await Pay(990);

        Assert.Equal(("declined", "01", ""), (result.State, result.Code, result.Authorization));
    }

    [Fact]
    public async Task Nak_is_a_request_not_sent()
    {
        _pos.Behaviour = PosTerminalStandIn.Reply.Nak;
        var error = await Assert.ThrowsAsync<PosProtocolException>(() => Pay(100));

        // A NAK answer leaves Sent false, so the caller can tell the request was refused rather
        // than left pending.
        Assert.False(error.Sent);
        Assert.Contains("NAK", error.Message);
    }

    [Fact]
    public async Task Request_in_another_lrc_mode_is_refused_by_the_terminal()
    {
        _pos.LrcMode = "noext";
        // The terminal expects "noext" frames but receives "std" ones, so it rejects the request
        // and records no payment.
        var error = await Assert.ThrowsAsync<PosProtocolException>(() => Pay(100, lrc: "std"));

        Assert.False(error.Sent);
        Assert.Empty(_pos.Payments);
    }

    [Fact]
    public async Task Silent_terminal_times_out_as_uncertain()
    {
        _pos.Behaviour = PosTerminalStandIn.Reply.Silent;
        var started = DateTime.UtcNow;
        var error = await Assert.ThrowsAsync<PosProtocolException>(() => Pay(100));

        // The request went out but no answer came back, so Sent is true and the outcome is
        // unknown. The message names the missing ACK.
        Assert.True(error.Sent);
        Assert.Contains("ACK", error.Message);
        Assert.InRange(DateTime.UtcNow - started, TimeSpan.FromMilliseconds(400), TimeSpan.FromSeconds(3));
    }

    [Fact]
    public async Task Result_frame_with_wrong_lrc_is_refused_and_never_reported()
    {
        // The terminal corrupts the checksum of its result frame. Every reply the ECR gives to it
        // is a NAK, and the result is never reported.
        _pos.BadResultLrc = true;
        var reported = new List<PosExchangeResult>();
        var error = await Assert.ThrowsAsync<PosProtocolException>(() => Pay(100, reported));

        Assert.True(error.Sent);
        Assert.Empty(reported);
        Assert.NotEmpty(_pos.EcrConfirmations);
        Assert.All(_pos.EcrConfirmations, b => Assert.Equal(Ecr17.Nak, b));
    }

    [Fact]
    public async Task Unreachable_terminal_is_not_sent()
    {
        var port = _pos.Port;
        // Stopping the terminal closes the port, so the connection attempt itself fails and
        // nothing is sent.
        _pos.Stop();
        var error = await Assert.ThrowsAsync<PosProtocolException>(() =>
            Ecr17.ExchangeAsync(new PosEndpoint("127.0.0.1", port), 'P', 100, null, 1000, 500, 500));

        Assert.False(error.Sent);
    }

    [Fact]
    public async Task Probe_finds_the_lrc_mode_the_terminal_answers()
    {
        _pos.LrcMode = "stx_noext";
        // The probe starts from "std" but returns the mode the terminal actually answered in,
        // together with its id, status and software string.
        var probe = await Ecr17.ProbeAsync(Endpoint("std"));

        Assert.Equal(("12345678", 0, "STAND-IN P17", "stx_noext"), (probe.TerminalId, probe.TerminalStatus, probe.Software, probe.LrcMode));
    }
}
