using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace BelviNex.Client.Infrastructure;

public sealed class ClientSettings
{
    public MachineSettings Machine { get; private set; } = new();
    public UserSettings User { get; private set; } = new();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    // A side-by-side canary can point at complete temporary settings without
    // touching the production ProgramData directory or another user's profile.
    private static readonly string? Home = Environment.GetEnvironmentVariable("ELRAVIA_CLIENT_HOME");
    public static readonly string MachineDirectory = Home is null ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BELVINEX", "client") : Path.Combine(Home, "client");
    public static readonly string UserDirectory = Home is null ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BELVINEX") : Path.Combine(Home, "utente");
    public static readonly string LogDirectory = Path.Combine(UserDirectory, "log");

    public static ClientSettings Load()
    {
        var settings = new ClientSettings();
        try
        {
            Directory.CreateDirectory(MachineDirectory); Directory.CreateDirectory(UserDirectory); Directory.CreateDirectory(LogDirectory);
            var machinePath = Path.Combine(MachineDirectory, "postazione.json");
            // An earlier fallback may have written the machine file to the user profile; it is
            // read when ProgramData has none or only an older one.
            var profileMachinePath = Path.Combine(UserDirectory, "postazione.json");
            if (File.Exists(profileMachinePath) && (!File.Exists(machinePath) || File.GetLastWriteTimeUtc(profileMachinePath) > File.GetLastWriteTimeUtc(machinePath))) machinePath = profileMachinePath;
            if (File.Exists(machinePath)) settings.Machine = JsonSerializer.Deserialize<MachineSettings>(File.ReadAllText(machinePath), Json) ?? new MachineSettings();
            var userPath = Path.Combine(UserDirectory, "preferenze.json");
            if (File.Exists(userPath)) settings.User = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(userPath), Json) ?? new UserSettings();
        }
        catch (Exception e) { DiagnosticsService.WriteLocal("settings", "Impostazioni non leggibili, uso valori predefiniti: " + e.Message); }
        // A machine id is created only once; an existing id is kept even if the hardware identity
        // changes later.
        if (string.IsNullOrEmpty(settings.Machine.MachineId))
        {
            settings.Machine.MachineId = MachineIdentity.Compute(); settings.Machine.TerminalName = Environment.MachineName; settings.SaveMachine();
        }
        // The plain token is never written to disk. If decryption fails, it stays null and the
        // terminal needs a new token.
        settings.Machine.TerminalToken = Unprotect(settings.Machine.TerminalTokenProtected);
        return settings;
    }

    public void SaveMachine()
    {
        // The token is re-encrypted on every save, so changes to TerminalToken are only persisted
        // through SaveMachine.
        try { Machine.TerminalTokenProtected = Protect(Machine.TerminalToken); Directory.CreateDirectory(MachineDirectory); File.WriteAllText(Path.Combine(MachineDirectory, "postazione.json"), JsonSerializer.Serialize(Machine, Json)); }
        catch (UnauthorizedAccessException)
        {
            // The installation normally owns this directory. If a machine policy
            // denies it, keep the workstation usable and local instead of losing setup.
            Directory.CreateDirectory(UserDirectory);
            // The fallback file is the same one Load checks when ProgramData has no newer machine file.
            File.WriteAllText(Path.Combine(UserDirectory, "postazione.json"), JsonSerializer.Serialize(Machine, Json));
            DiagnosticsService.WriteLocal("settings", "ProgramData non scrivibile: impostazioni postazione salvate nel profilo utente.");
        }
    }
    public void SaveUser()
    {
        // Save failures are only logged, so preferences may silently stay in memory only.
        try { Directory.CreateDirectory(UserDirectory); File.WriteAllText(Path.Combine(UserDirectory, "preferenze.json"), JsonSerializer.Serialize(User, Json)); }
        catch (Exception e) { DiagnosticsService.WriteLocal("settings", "Preferenze non salvate: " + e.Message); }
    }
    private static string? Protect(string? value)
    {
        // On non-Windows systems the token is stored unencrypted.
        if (string.IsNullOrEmpty(value)) return null; if (!OperatingSystem.IsWindows()) return value;
        // LocalMachine scope lets any user on this PC decrypt the token, which matches the shared
        // machine file.
        return Convert.ToBase64String(ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(value), null, DataProtectionScope.LocalMachine));
    }
    private static string? Unprotect(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null; if (!OperatingSystem.IsWindows()) return value;
        try { return System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.LocalMachine)); }
        catch (CryptographicException) { return null; }
        catch (FormatException) { return null; }
    }
}
public sealed class MachineSettings
{
    public string MachineId { get; set; } = "";
    public string TerminalName { get; set; } = "";
    public string ServerUrl { get; set; } = "";
    public List<string> KnownServers { get; set; } = [];
    public string? TerminalTokenProtected { get; set; }
    /// <summary>
    /// Held in memory only; the serialized form is TerminalTokenProtected.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string? TerminalToken { get; set; }
    public long? TerminalId { get; set; }
    public string? SiteCode { get; set; }
}
public sealed class UserSettings
{
    public bool DownloadUpdatesAutomatically { get; set; } = true;
    public string? LastUsername { get; set; }
    public bool SimplifiedMode { get; set; }
    // Legacy global choice, kept as the migration default for unauthenticated screens.
    public string? Theme { get; set; }
    public bool ReduceEffects { get; set; }
    // Legacy global layout; kept for unauthenticated screens after old logout.
    public string? Layout { get; set; }
    // Persisted for the next login. Session changes remain temporary until saved.
    public Dictionary<string, OperatorPreferences> Operators { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    // Remember the window after an intentional restore instead of always booting maximized.
    public bool WindowMaximized { get; set; } = true;
    // A restored rectangle is remembered independently from server filters.
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    // Per-PC preferences. No default is invented after a Windows reinstall, renaming or policy change.
    public string? DefaultLabelPrinter { get; set; }
    public string? DefaultReceiptPrinter { get; set; }
    public string? DefaultDocumentPrinter { get; set; }
    public Dictionary<string, string> Filters { get; set; } = [];
    // The server keeps a copy, but Windows owns the actual printer and may rename it.
    // The PC therefore remembers the job-dependent label dimensions by printer name.
    public Dictionary<string, BelviNex.Core.Contracts.LabelPrintProfile> LabelPrinterProfiles { get; set; } = new();
}
public sealed class OperatorPreferences { public string Theme { get; set; } = "scuro"; public bool ReduceEffects { get; set; } public string Layout { get; set; } = "moderno"; public bool SimplifiedMode { get; set; } }
public static class MachineIdentity
{
    public static string Compute()
    {
        // Fallback identity from names alone, used when the registry GUID cannot be read.
        var value = Environment.MachineName + "|" + Environment.GetEnvironmentVariable("COMPUTERNAME") + "|" + Environment.UserDomainName;
        try { if (OperatingSystem.IsWindows()) using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) { var guid = key?.GetValue("MachineGuid") as string; if (!string.IsNullOrEmpty(guid)) value = guid + "|" + Environment.MachineName; } }
        catch { }
        // The result is the first 32 hex characters of the SHA-256, in lowercase.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).Substring(0, 32).ToLowerInvariant();
    }
}
