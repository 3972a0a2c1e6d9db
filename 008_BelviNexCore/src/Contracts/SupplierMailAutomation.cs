/*
 * Immutable records holding supplier mailbox settings, a request to change them, and the counts
 * from one mailbox check.
 */
namespace BelviNex.Core.Contracts;

public sealed record SupplierMailSettings(string Address,
    string Folder,bool Enabled,bool HasCredential,
    string LastCheck,string LastResult,long Revision);
/// <summary>
/// This request carries the app password itself, while the settings record exposes only the
/// HasCredential flag.
/// </summary>
public sealed record SupplierMailSettingsRequest(string Address,
    string Folder,bool Enabled,string AppPassword,
    bool ClearCredential,long ExpectedRevision);
public sealed record SupplierMailCheckResult(int Imported,
    int AlreadyPresent,int Failed,string Message);
