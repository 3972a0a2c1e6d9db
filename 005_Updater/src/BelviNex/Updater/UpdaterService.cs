using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BelviNex.Updater;

/// <summary>
/// Servizio Windows «BelviNexUpdater»: esegue a intervalli un giro di <see cref="UpdaterCore"/> sulla coda delle richieste.
/// </summary>
public sealed class UpdaterService : BackgroundService
{
    private readonly UpdaterCore _core;
    private readonly ILogger<UpdaterService> _logger;

    public UpdaterService(UpdaterPaths paths, string version, ILogger<UpdaterService> logger)
    {
        _logger = logger;
        // Same wiring as the --once pass in Program: trusted keys are re-read on every validation.
        _core = new UpdaterCore(paths, version, ReleaseSigning.TrustedKeys(AppContext.BaseDirectory), UpdaterCore.RunMsiexecAsync, m => logger.LogInformation("{Message}", m))
        {
            Relaunch = RelaunchInUserSession,
            TrustedKeysProvider = () => ReleaseSigning.TrustedKeys(AppContext.BaseDirectory)
        };
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // One pass every 10 seconds; a failed pass is logged and the queue is scanned again on the
        // next one.
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await _core.ProcessOnceAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogWarning(ex, "Giro dell'Updater non riuscito"); }
            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken).ContinueWith(_ => { }, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Riavvia il programma indicato nella richiesta come utente della sessione attiva della console: su Windows con il token
    /// dell'utente (WTSQueryUserToken, CreateProcessAsUser sul desktop interattivo). Fuori da Windows, senza un utente collegato
    /// o quando l'Updater gira già nella sua sessione è un avvio semplice; un programma assente o un avvio non riuscito è
    /// segnalato a chi chiama.
    /// </summary>
    public static void RelaunchInUserSession(UpdaterRequest request)
    {
        if (!File.Exists(request.RelaunchExe)) throw new FileNotFoundException("programma da riavviare non trovato: " + request.RelaunchExe);
        if (OperatingSystem.IsWindows() && StartAsConsoleUser(request.RelaunchExe, request.RelaunchArguments)) return;
        var psi = new ProcessStartInfo(request.RelaunchExe) { UseShellExecute = false, Arguments = request.RelaunchArguments ?? "" };
        Process.Start(psi)?.Dispose();
    }

    private const uint NoSession = 0xFFFFFFFF, CreateUnicodeEnvironment = 0x400;
    private const int ErrorNoToken = 1008;

    /// <summary>
    /// Starts the program with the token of the active console session's user, on his interactive desktop and with his
    /// environment; every handle opened here is closed. False when there is no such user, or this process already runs in
    /// his session (then the plain start is his already).
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool StartAsConsoleUser(string exe, string? arguments)
    {
        var session = WTSGetActiveConsoleSessionId();
        using var self = Process.GetCurrentProcess();
        if (session == NoSession || session == (uint)self.SessionId) return false;
        if (!WTSQueryUserToken(session, out var token))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ErrorNoToken) return false; // nessun utente collegato alla console
            throw new Win32Exception(error, "WTSQueryUserToken non riuscito");
        }
        var environment = IntPtr.Zero;
        try
        {
            if (!CreateEnvironmentBlock(out environment, token, false)) throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateEnvironmentBlock non riuscito");
            var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = @"winsta0\default" };
            // The command line must be writable memory, and starts with the quoted program as argv[0].
            var commandLine = new StringBuilder($"\"{exe}\" {arguments}".TrimEnd());
            if (!CreateProcessAsUser(token, exe, commandLine, IntPtr.Zero, IntPtr.Zero, false, CreateUnicodeEnvironment, environment, null, ref startup, out var started))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessAsUser non riuscito");
            CloseHandle(started.hThread);
            CloseHandle(started.hProcess);
            return true;
        }
        finally
        {
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            CloseHandle(token);
        }
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes,
        bool inheritHandles, uint creationFlags, IntPtr environment, string? currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }
}
