/*
 * Declares the update contracts: a release's minimum compatible versions, the manifest signature,
 * the release record shown to administrators, and the device-side update states as lowercase
 * string constants. The state helpers accept any string, classify the terminal states and map each
 * state to its Italian interface label.
 */
using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

/// <summary>Compatibilità minima di una release.</summary>
public sealed record ReleaseCompatibility(
    string MinServerVersion,
    string MinClientVersion,
    int SchemaVersion,
    string MinGatewayVersion,
    string MinExtensionVersion);

/// <summary>Firma del manifest.</summary>
public sealed record ReleaseSignature(string Algorithm, string KeyId, string Value);

/// <summary>Stati del ciclo di vita di un aggiornamento lato device.</summary>
public static class UpdateStates
{
    /// <summary>
    /// The states are compared by exact string value, so "Installed" or a null state matches none
    /// of them.
    /// </summary>
    public const string Assigned = "assigned";
    public const string Downloading = "downloading";
    public const string Downloaded = "downloaded";
    public const string Verified = "verified";
    public const string Deferred = "deferred";
    public const string Installing = "installing";
    public const string Installed = "installed";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// Lists all nine constants in declaration order; a new state has to be added here and to
    /// Label, and to IsFinal if it ends the lifecycle.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Assigned, Downloading, Downloaded, Verified, Deferred,
        Installing, Installed, Failed, Cancelled
    };

    /// <summary>
    /// Only installed, failed and cancelled are terminal; deferred counts as not final, and null or
    /// unknown strings return false.
    /// </summary>
    public static bool IsFinal(string state) => state is Installed or Failed or Cancelled;

    /// <summary>Etichetta italiana di uno stato per l'interfaccia utente.</summary>
    public static string Label(string state) => state switch
    {
        Assigned => "Disponibile",
        Downloading => "In scaricamento",
        Downloaded => "Scaricato (da verificare)",
        Verified => "Verificato",
        Deferred => "Rinviato",
        Installing => "Installazione in corso",
        Installed => "Installato",
        Failed => "Non riuscito",
        Cancelled => "Annullato",
        _ => state
    };
}

/// <summary>
/// Release esposta all'amministrazione.
/// </summary>
public sealed record UpdateReleaseDto(
    string Version,
    string Channel,
    string? PublishedAt,
    string? Commit,
    string? Notes,
    string FileName,
    long SizeBytes,
    string Sha256,
    bool Verified,
    string? KeyId,
    string Status,
    string? ImportedAt,
    string? ImportedBy,
    int SchemaVersion,
    string MinServerVersion,
    string MinClientVersion,
    string MinGatewayVersion,
    string MinExtensionVersion,
    bool CompatibleWithServer,
    string? CompatibilityNote);
