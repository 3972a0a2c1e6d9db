/*
 * Loads or creates the key file behind a SecretBox. A new file holds a random base64 key and an id
 * 'k' plus 8 lowercase hex characters, stored as prefix;id;content. The content is plain or
 * Windows DPAPI-protected. Reading also accepts bare text, which gets a fixed id chosen by its
 * prefix.
 */
using System.Security.Cryptography;
using BelviNex.Core.Security;

namespace BelviNex.Server.Services;

public static class SecretsKey
{
    /// <summary>
    /// With portable set, a new key is stored in plain text and an existing file is never
    /// rewritten.
    /// </summary>
    public static SecretBox Load(string path,bool portable=false)
    {
        if(!File.Exists(path))
        {
            var key=SecretBox.NewKeyBase64();
            var keyId="k"+Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
            // Il file porta anche l’identificativo della chiave.
            var file="elravia-key;"+keyId+";"+(portable?key:Protect(key));
            File.WriteAllText(path,file);return new(Convert.FromBase64String(key),keyId);
        }
        var text=File.ReadAllText(path).Trim();
        string id,content;
        // Exactly three ';' parts are required; anything else takes the bare-text path.
        if(text.StartsWith("elravia-key;",StringComparison.Ordinal)&&text.Split(';') is [_,var foundId,var foundContent])
        {id=foundId;content=foundContent;}
        else
        {
            // File precedenti al kid: un testo nudo, una chiave per installazione.
            // Il prefisso residuo distingue il formato vecchio del server (DPAPI)
            // da quello della stazione (testo in chiaro).
            id=text.StartsWith("dpapi:",StringComparison.Ordinal)?"srv-1":"dev-1";
            content=text;
        }
        var keyBase64=Unprotect(content);
        // On Windows, a non-portable unprotected key, bare or prefixed, is rewritten once in the
        // three-part form with DPAPI.
        if(!portable&&OperatingSystem.IsWindows()&&!content.StartsWith("dpapi:",StringComparison.Ordinal))File.WriteAllText(path,"elravia-key;"+id+";"+Protect(keyBase64));
        return new(Convert.FromBase64String(keyBase64),id);
    }
    private static string Protect(string keyBase64)
    {
        // On other systems the key is stored in plain base64.
        if(!OperatingSystem.IsWindows())return keyBase64;
        // LocalMachine scope ties the protected key to this machine rather than to one user.
        var encrypted=ProtectedData.Protect(Convert.FromBase64String(keyBase64),null,DataProtectionScope.LocalMachine);
        return "dpapi:"+Convert.ToBase64String(encrypted);
    }
    private static string Unprotect(string content)
    {
        if(!content.StartsWith("dpapi:",StringComparison.Ordinal))return content;
        if(!OperatingSystem.IsWindows())throw new InvalidOperationException("La chiave è protetta con DPAPI di Windows e non può essere letta su questo sistema.");
        // [6..] drops the 6-character "dpapi:" prefix before decoding.
        var raw=ProtectedData.Unprotect(Convert.FromBase64String(content[6..]),null,DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(raw);
    }
}
