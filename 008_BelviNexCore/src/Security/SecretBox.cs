/*
 * SecretBox seals short strings with AES-GCM under one 32-byte key. Encrypt returns the ciphertext
 * with the authentication tag appended, plus a fresh random nonce that the caller must store
 * beside it. Decrypt splits the tag off the end and fails unless the key, nonce, blob and fixed
 * associated label all match those used to encrypt.
 */
using System.Security.Cryptography;
using System.Text;

namespace BelviNex.Core.Security;

/// <summary>
/// Cifratura di un segreto (es. PIN del registratore) con AES‑256‑GCM
/// e chiave a 32 byte.
/// </summary>
public sealed class SecretBox
{
    private static readonly byte[] AssociatedData = Encoding.UTF8.GetBytes("elravia-repair-secret");
    private readonly byte[] _key;

    public SecretBox(byte[] key, string keyId)
    {
        if (key.Length != 32) throw new ArgumentException("La chiave deve essere di 32 byte.", nameof(key));
        _key = key;
        KeyId = keyId;
    }

    public string KeyId { get; }

    public static SecretBox FromBase64(string base64Key, string keyId)
    {
        return new SecretBox(Convert.FromBase64String(base64Key.Trim()), keyId);
    }

    public static string NewKeyBase64()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    public (byte[] Blob, byte[] Nonce) Encrypt(string plaintext)
    {
        // A new random 12-byte nonce on every call keeps nonces from repeating under the same key.
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var plainBytes = Encoding.UTF8.GetBytes(plaintext);
        var cipherBytes = new byte[plainBytes.Length];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];

        using var gcm = new AesGcm(_key, tag.Length);
        gcm.Encrypt(nonce, plainBytes, cipherBytes, tag, AssociatedData);

        var blob = new byte[cipherBytes.Length + tag.Length];
        Buffer.BlockCopy(cipherBytes, 0, blob, 0, cipherBytes.Length);
        Buffer.BlockCopy(tag, 0, blob, cipherBytes.Length, tag.Length);
        return (blob, nonce);
    }

    public string Decrypt(byte[] cipherTextWithTag, byte[] nonce)
    {
        // Anything shorter than the 16-byte tag cannot hold a tag and is refused before
        // decryption.
        if (cipherTextWithTag.Length < AesGcm.TagByteSizes.MaxSize)
            throw new CryptographicException("Dato cifrato troncato.");

        var cipherBytes = cipherTextWithTag.AsSpan(0, cipherTextWithTag.Length - AesGcm.TagByteSizes.MaxSize);
        var tag = cipherTextWithTag.AsSpan(cipherTextWithTag.Length - AesGcm.TagByteSizes.MaxSize);
        var plainBytes = new byte[cipherBytes.Length];

        using var gcm = new AesGcm(_key, tag.Length);
        // A wrong key or nonce, or an altered blob, makes this throw a CryptographicException
        // instead of returning text.
        gcm.Decrypt(nonce, cipherBytes, tag, plainBytes, AssociatedData);
        return Encoding.UTF8.GetString(plainBytes);
    }
}
