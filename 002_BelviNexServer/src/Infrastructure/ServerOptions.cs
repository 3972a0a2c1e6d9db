using System.IO;

namespace BelviNex.Server.Infrastructure;

public sealed class ServerOptions
{
    /// <summary>
    /// Name of the configuration section these options bind from.
    /// </summary>
    public const string Section = "Elravia";

    /// <summary>Cartella base dei dati. Su Windows: %ProgramData%\BELVINEX\server.</summary>
    public string DataDirectory { get; set; } = DefaultDataDirectory();

    public string DatabaseFile { get; set; } = "elravia.db";

    public int Port { get; set; } = 8788;

    public string BindAddress { get; set; } = "0.0.0.0";

    public bool AllowRemotePairing { get; set; } = true;

    public int SecretsRetentionDays { get; set; } = 180;

    /// <summary>Giorni per cui tenere i backup giornalieri prima di eliminarli.</summary>
    public int BackupKeepDays { get; set; } = 30;

    /// <summary>Ora locale (0–23) dell'esecuzione automatica del backup.</summary>
    public int BackupHourLocal { get; set; } = 2;

    public string? ClientUpdateManifestPath { get; set; }

    /// <summary>IMAP server read by the supplier price-list mailbox check.</summary>
    public string SupplierMailHost { get; set; } = "imap.gmail.com";

    public int SupplierMailPort { get; set; } = 993;

    public bool Demo { get; set; }

    /// <summary>Hosting the initial database is downloaded from (InitialDatabaseService).</summary>
    public string InitialDatabaseHost { get; set; } = BelviNex.Server.Services.InitialDatabaseService.Host;

    /// <summary>
    /// A rooted DatabaseFile is used as is; a relative one resolves under DataDirectory, so
    /// "elravia.db" becomes DataDirectory/elravia.db.
    /// </summary>
    public string DatabasePath => Path.IsPathRooted(DatabaseFile) ? DatabaseFile : Path.Combine(DataDirectory, DatabaseFile);

    public string SecretsKeyPath => Path.Combine(DataDirectory, "secrets.key");

    public string AttachmentsDirectory => Path.Combine(DataDirectory, "allegati");

    public string BackupDirectory => Path.Combine(DataDirectory, "backup");

    /// <summary>
    /// Windows uses the machine-wide ProgramData folder; other systems use the per-user local
    /// application data folder.
    /// </summary>
    public static string DefaultDataDirectory() =>
        OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BELVINEX", "server")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "belvinex", "server");
}
