using System.Security.Cryptography;
using System.Text;

namespace BelviNex.Core.Security;

/// <summary>Random secrets and their hashes: only the SHA-256 of a token is ever stored.</summary>
public static class Tokens
{
    /// <summary>A hex token of the given number of random bytes (32 bytes give 64 characters).</summary>
    public static string NewToken(int bytes = 32) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

    public static string Sha256Hex(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>A six-digit code that the operator reads out to the administrator.</summary>
    public static string NewPairingCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
}
