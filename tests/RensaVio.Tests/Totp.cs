/*
 * Computes the six-digit time-based code that an authenticator app shows for a base32 secret at a
 * given UTC time, so tests can pass the code step.
 */
using System.Security.Cryptography;

namespace RensaVio.Tests;

/// <summary>RFC 6238 codes, as an authenticator app computes them for the seed's 2FA user.</summary>
public static class Totp
{
    public static string Code(string base32Secret, DateTime utc)
    {
        var key = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (char c in base32Secret.TrimEnd('='))
        {
            // Each character adds 5 bits; once 8 are buffered the top 8 become a key byte, so two
            // characters give one byte with 2 bits left.
            buffer = buffer << 5 | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(char.ToUpperInvariant(c));
            bits += 5;
            if (bits >= 8) { key.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }
        // Counts 30-second steps since 1970; for example, 65 seconds gives step 2, sent as 8
        // big-endian bytes.
        long step = (long)(utc - new DateTime(1970, 1, 1)).TotalSeconds / 30;
        var counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        using var hmac = new HMACSHA1(key.ToArray());
        var hash = hmac.ComputeHash(counter);
        // The low nibble of the last hash byte picks 4 bytes; with the top bit masked, the last
        // six decimals are kept and zero-padded, so 42 becomes "000042".
        int offset = hash[^1] & 0x0F;
        int value = (hash[offset] & 0x7F) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3];
        return (value % 1_000_000).ToString("D6");
    }
}
