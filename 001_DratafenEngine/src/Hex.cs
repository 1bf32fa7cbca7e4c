/*
 * Turns bytes into lowercase hexadecimal and back, and hashes UTF-8 text to a SHA-256 hex digest.
 * Decode accepts either letter case and returns null for odd-length or non-hex input.
 */
namespace Dratafen.Engine;

using System.Security.Cryptography;
using System.Text;

/// <summary>Hex encode/decode.</summary>
public static class Hex
{
    private const string Digits = "0123456789abcdef";
    public static string Encode(byte[] b)
    {
        var sb = new StringBuilder(b.Length * 2);
        // High nibble first: 0xA7 becomes "a7".
        foreach (byte x in b) { sb.Append(Digits[x >> 4]); sb.Append(Digits[x & 15]); }
        return sb.ToString();
    }

    public static byte[] Decode(string s)
    {
        static int Val(byte c) => c switch
        {
            >= (byte)'0' and <= (byte)'9' => c - '0',
            >= (byte)'a' and <= (byte)'f' => c - 'a' + 10,
            >= (byte)'A' and <= (byte)'F' => c - 'A' + 10,
            _ => -1,
        };
        // Any non-ASCII character becomes bytes that Val rejects, so it yields null; an empty
        // string yields an empty array.
        byte[] b = Encoding.UTF8.GetBytes(s);
        if (b.Length % 2 != 0) return null;
        var o = new byte[b.Length / 2];
        for (int i = 0; i < b.Length; i += 2)
        {
            int hi = Val(b[i]), lo = Val(b[i + 1]);
            if (hi < 0 || lo < 0) return null;
            o[i / 2] = (byte)((hi << 4) | lo);
        }
        return o;
    }

    /// <summary>
    /// Always 64 lowercase hex characters.
    /// </summary>
    public static string Sha256Hex(string text) => Encode(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
