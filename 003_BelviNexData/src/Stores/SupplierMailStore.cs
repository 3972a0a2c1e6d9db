/*
 * Keeps the single Gmail mailbox configuration in row id 1 of supplier_mail_settings, and keeps a
 * table of message keys that have already been processed. Get and Save are for administrators
 * only. Save validates the address, label and app password, encrypts the password with the secret
 * box, and raises a revision number so that concurrent edits are detected. Connection returns the
 * public settings together with the decrypted password. Seen, Received and Result record which
 * messages were handled and the outcome of the last check.
 */
using System.Text.RegularExpressions;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

public sealed class SupplierMailStore(SqliteDatabase db, IClock clock, SecretBox secrets)
{
    /// <summary>
    /// The admin flag is checked first, so a non-admin fails with ForbiddenException before the
    /// permission check runs.
    /// </summary>
    public static void Admin(Principal p) { if (!p.IsAdmin) throw new ForbiddenException("Collegamento email riservato all’amministratore."); p.Require(Permission.OperatorsManage); }
    public SupplierMailSettings Get(Principal p) { Admin(p); return Public(Read()); }
    public SupplierMailSettings Save(SupplierMailSettingsRequest request, Principal p, Actor actor)
    {
        Admin(p);
        var address = request.Address.Trim().ToLowerInvariant();
        var folder = request.Folder.Trim();
        if (!Regex.IsMatch(address, @"^[a-z0-9._%+\-]+@gmail\.com$") || address.Length > 254) throw new ValidationException("Indicare una casella Gmail valida.");
        // INBOX and the system folders are rejected so that only a dedicated label is read.
        if (folder.Length is < 1 or > 100 || folder.Any(char.IsControl) || folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase) || folder.StartsWith("[Gmail]", StringComparison.OrdinalIgnoreCase) || folder.StartsWith("[Google Mail]", StringComparison.OrdinalIgnoreCase)) throw new ValidationException("Usare un’etichetta dedicata ai listini, non la posta in arrivo o le cartelle di sistema.");
        // Spaces are stripped, so a password pasted as four groups of four letters becomes 16
        // letters. A null or empty value keeps the stored credential.
        var password = request.AppPassword?.Replace(" ", "").Trim();
        if (!string.IsNullOrEmpty(password) && !Regex.IsMatch(password, "^[a-zA-Z]{16}$")) throw new ValidationException("Inserire la password per app Google di 16 lettere.");
        db.InTransaction((c, t) =>
        {
            var current = c.QuerySingle<Row>("SELECT * FROM supplier_mail_settings WHERE id=1", transaction: t);
            // The caller must send the revision it last read. A stale revision aborts the whole
            // transaction.
            if (current.Revision != request.ExpectedRevision) throw new ConcurrencyException("Configurazione email modificata: ricaricare.");
            var cipher = current.CredentialCipher;
            var nonce = current.CredentialNonce;
            // Changing the address drops the old credential, because that credential belonged to a
            // different mailbox.
            if (request.ClearCredential || current.Address != address) { cipher = null; nonce = null; }
            if (!string.IsNullOrEmpty(password)) { var encrypted = secrets.Encrypt(password); cipher = encrypted.Item1; nonce = encrypted.Item2; }
            // This check runs after the clearing and replacing steps above, so enabling needs a
            // credential that survives them.
            if (request.Enabled && (cipher is null || nonce is null)) throw new ValidationException("Collegare la casella prima di attivare la ricezione.");
            // last_check and last_result are reset so that no status from the previous
            // configuration is shown.
            c.Execute("UPDATE supplier_mail_settings SET address=@address,folder=@folder,enabled=@Enabled,credential_cipher=@cipher,credential_nonce=@nonce,revision=revision+1,last_check=NULL,last_result=NULL WHERE id=1", new { address, folder, request.Enabled, cipher, nonce }, t);
            // The audit entry records only whether a credential exists, never the password or its
            // cipher.
            StoreHelpers.Audit(c, t, actor, Iso.Now(clock), "configure", "supplier_mail", 1, null, new { address, folder, request.Enabled, credential = cipher is not null });
        });
        return Get(p);
    }
    /// <summary>
    /// The password is null when either the cipher or the nonce is missing.
    /// </summary>
    public (SupplierMailSettings Settings, string? Password) Connection() { var row = Read(); return (Public(row), row.CredentialCipher is null || row.CredentialNonce is null ? null : secrets.Decrypt(row.CredentialCipher, row.CredentialNonce)); }
    public bool Seen(string key) => db.Read(c => c.ExecuteScalar<long>("SELECT COUNT(*) FROM supplier_mail_receipts WHERE message_key=@key", new { key }) > 0);
    /// <summary>
    /// With INSERT OR IGNORE, SQLite skips the row instead of failing when it would break a
    /// uniqueness constraint.
    /// </summary>
    public void Received(string key, int count) => db.Read(c => c.Execute("INSERT OR IGNORE INTO supplier_mail_receipts(message_key,received_at,imports_count) VALUES(@key,@now,@count)", new { key, now = Iso.Now(clock), count }));
    public void Result(string text) => db.Read(c => c.Execute("UPDATE supplier_mail_settings SET last_check=@now,last_result=@text WHERE id=1", new { now = Iso.Now(clock), text }));
    private Row Read() => db.Read(c => c.QuerySingle<Row>("SELECT * FROM supplier_mail_settings WHERE id=1"));
    /// <summary>
    /// Only whether a credential is stored is exposed, never its bytes.
    /// </summary>
    private static SupplierMailSettings Public(Row r) => new(r.Address, r.Folder, r.Enabled, r.CredentialCipher is not null, r.LastCheck, r.LastResult, r.Revision);
    private sealed class Row { public string Address { get; set; } = ""; public string Folder { get; set; } = ""; public bool Enabled { get; set; } public byte[]? CredentialCipher { get; set; } public byte[]? CredentialNonce { get; set; } public long Revision { get; set; } public string? LastCheck { get; set; } public string? LastResult { get; set; } }
}
