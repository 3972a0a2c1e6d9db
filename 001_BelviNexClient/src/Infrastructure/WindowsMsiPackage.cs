/*
 * Checks a downloaded MSI before it is used. It first compares the file's SHA-256 hash with the
 * expected value. It then uses the Windows Installer COM object to check the UpgradeCode and
 * ProductVersion properties and scans the File table for forbidden names. Any mismatch throws
 * InvalidOperationException, and the finally block releases the COM objects.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BelviNex.Client.Infrastructure;

public static class WindowsMsiPackage {
    public static void Validate(string path, string version, string sha256) {
        using (var stream = File.OpenRead(path)) if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Pacchetto modificato dopo il download.");
        var installerType = Type.GetTypeFromProgID("WindowsInstaller.Installer") ?? throw new InvalidOperationException("Windows Installer non disponibile.");
        dynamic installer = Activator.CreateInstance(installerType)!;
        // Mode 0 opens the database read-only.
        dynamic database = installer.OpenDatabase(path, 0);
        try {
            // ProductVersion must equal the given version string exactly, including case.
            if (!MsiProperty(database, "UpgradeCode").Equals("{5583E2D6-2BD9-4419-A1CA-29A6BDE3026B}", StringComparison.OrdinalIgnoreCase) || MsiProperty(database, "ProductVersion") != version) throw new InvalidOperationException("Identità o versione MSI non corrispondente.");
            dynamic view = database.OpenView("SELECT `FileName` FROM `File`");
            view.Execute(null);
            dynamic record;
            while ((record = view.Fetch()) != null) {
                string file = record.StringData[1];
                // Contains matches substrings, so any file name that includes either name rejects
                // the package.
                if (file.Contains("elravia-iniziale.db", StringComparison.OrdinalIgnoreCase) || file.Contains("secrets.key", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Usare il pacchetto senza database iniziale.");
            }
        } finally { Marshal.FinalReleaseComObject(database); Marshal.FinalReleaseComObject(installer); }
    }
    /// <summary>
    /// Returns column 1 of the first matching Property row.
    /// </summary>
    private static string MsiProperty(dynamic database, string name) { dynamic view = database.OpenView("SELECT `Value` FROM `Property` WHERE `Property`='" + name + "'"); view.Execute(null); dynamic record = view.Fetch(); return (string)record.StringData[1]; }
}
