/*
 * Keeps the app's saved settings in a single JSON object mirrored to a file, and keeps the login
 * token separately in a user-sealed file. Prefs loads the file once, serves clones of values under
 * a lock, and rewrites the whole file on every Set through a temporary file. DeviceId and ApiBase
 * are built on those calls, and DeviceKey derives a hashed machine identifier. TokenStore reads
 * and decrypts its file on first access and keeps the result in memory.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Dratafen.App.Host
{
    // The settings saved between runs, as one JSON file. The login
    // token keeps to itself, DPAPI-sealed to this Windows account
    // (TokenStore).
    public sealed class Prefs
    {
        private readonly string _path = Paths.File("prefs.json");
        private readonly object _gate = new object();
        private JsonObject _data;

        public Prefs()
        {
            // A missing, unreadable or non-object file leaves _data null, which becomes an empty
            // object below.
            try { _data = JsonNode.Parse(File.ReadAllText(_path)) as JsonObject; }
            catch { }
            _data ??= new JsonObject();
        }

        public JsonNode Get(string key)
        {
            // A clone is returned so callers cannot change the stored tree, and the value can be
            // attached elsewhere.
            lock (_gate) return _data[key]?.DeepClone();
        }

        public string GetString(string key)
        {
            // Non-string values such as numbers give null, not their text.
            lock (_gate)
                return _data[key] is JsonValue v && v.TryGetValue<string>(out var s)
                    ? s : null;
        }

        public void Set(string key, JsonNode value)
        {
            lock (_gate)
            {
                // A null value deletes the key instead of storing JSON null.
                if (value == null) _data.Remove(key);
                else _data[key] = value.DeepClone();
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, _data.ToJsonString(new JsonSerializerOptions
                { WriteIndented = false }));
                // The full file is written beside it and then moved over it, so the file is
                // replaced in one step rather than left half-written.
                File.Move(tmp, _path, true);
            }
        }

        // Made once, then kept.
        public string DeviceId
        {
            get
            {
                // Under the gate, so two first reads make and save one id.
                lock (_gate)
                {
                    // The lock is reentrant, so GetString and Set can take it again inside.
                    var v = GetString("device_id");
                    if (string.IsNullOrEmpty(v))
                        Set("device_id", v = Guid.NewGuid().ToString());
                    return v;
                }
            }
        }

        // The environment's address first, then the saved one, else the
        // default service.
        public string ApiBase
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("DRATAFEN_API_BASE");
                // A non-empty variable wins even over a saved value; trailing '/' characters are
                // trimmed either way.
                var saved = env is { Length: > 0 } ? env : GetString("api_base");
                if (string.IsNullOrEmpty(saved)) return "https://api.subtitle-service.example/v1";
                return saved.TrimEnd('/');
            }
        }

        // Stable per machine, hashed.
        public static string DeviceKey()
        {
            var guid = "";
            try
            {
                // The 64-bit registry view is used so a 32-bit process reads the same key.
                using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                guid = k?.GetValue("MachineGuid") as string ?? "";
            }
            catch { }
            if (guid.Length == 0) guid = Environment.MachineName;
            // SHA-256 yields 32 bytes, so the key is 64 lowercase hex characters.
            return Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes("dratafen-pc-trial|" + guid)))
                .ToLowerInvariant();
        }
    }

    // The login token, sealed by Windows to the current user
    // (DPAPI) so another account on the PC cannot read it.
    public static class TokenStore
    {
        private static readonly string PathFile = Paths.File("session.bin");
        /// <summary>
        /// The same entropy bytes are needed to unseal what Protect sealed.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DRATAFEN-for-PC");
        private static string _cached;
        private static bool _loaded;

        public static string Token
        {
            get
            {
                // The file is read at most once; a failed decrypt caches null and is not retried.
                if (_loaded) return _cached;
                _loaded = true;
                try
                {
                    if (File.Exists(PathFile))
                        _cached = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                            File.ReadAllBytes(PathFile), Entropy,
                            DataProtectionScope.CurrentUser));
                }
                catch { _cached = null; }
                return _cached;
            }
            set
            {
                _cached = value;
                _loaded = true;
                try
                {
                    // Null deletes the stored file; write errors are only logged, so the in-memory
                    // token can differ from the file.
                    if (value == null)
                    {
                        if (File.Exists(PathFile)) File.Delete(PathFile);
                    }
                    else
                        File.WriteAllBytes(PathFile, ProtectedData.Protect(
                            Encoding.UTF8.GetBytes(value), Entropy,
                            DataProtectionScope.CurrentUser));
                }
                catch (Exception ex) { AppLog.Line("token store: " + ex.Message); }
            }
        }
    }
}
