using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dratafen.Remote;

namespace Dratafen.App.Host;

/// <summary>
/// The PlayStation sign-in and pairing kept between runs in the data folder: the 8-byte account id
/// and the paired console. Secrets of the same kind as the login token, so each is DPAPI-sealed to
/// this Windows account the way TokenStore keeps it; null clears.
/// </summary>
public static class PsStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DRATAFEN-for-PC");

    public static byte[]? AccountId
    {
        get => Read("ps-account.bin") is { Length: 8 } id ? id : null;
        set => Write("ps-account.bin", value);
    }

    public static RegisteredConsole? Console
    {
        get
        {
            try { return Read("ps-console.bin") is { } b ? JsonSerializer.Deserialize<RegisteredConsole>(b) : null; }
            catch (JsonException) { return null; }
        }
        set => Write("ps-console.bin", value == null ? null : JsonSerializer.SerializeToUtf8Bytes(value));
    }

    private static byte[]? Read(string name)
    {
        try
        {
            var path = Paths.File(name);
            return File.Exists(path)
                ? ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser)
                : null;
        }
        catch { return null; }
    }

    private static void Write(string name, byte[]? value)
    {
        try
        {
            var path = Paths.File(name);
            if (value == null) { if (File.Exists(path)) File.Delete(path); }
            else File.WriteAllBytes(path, ProtectedData.Protect(value, Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) { AppLog.Line("ps store: " + ex.Message); }
    }
}
