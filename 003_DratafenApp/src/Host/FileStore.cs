/*
 * Stores engine data as one file per key in the "engine" data folder, both as whole strings and as
 * streamed writes. Each key is mapped to a file name by PathOf. Every write goes to a ".tmp" file
 * first and is then moved over the target. Errors are logged and swallowed, and reads give null
 * when the file is missing or cannot be read.
 */
using Dratafen.Engine;

namespace Dratafen.App.Host;

/// <summary>Where the app keeps what the engine keeps: one file per key, in the data folder.</summary>
public sealed class FileStore : IStore, IStreamStore
{
    readonly string _dir = Paths.Dir("engine");
    /// <summary>
    /// The caller owns the returned stream and must dispose it.
    /// </summary>
    public System.IO.Stream OpenRead(string key) { try { var p = PathOf(key); return System.IO.File.Exists(p) ? new System.IO.FileStream(p, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 65536) : null; } catch { return null; } }
    public void Write(string key, Action<System.IO.Stream> write) { try { var p = PathOf(key); using (var s = new System.IO.FileStream(p + ".tmp", System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 65536)) write(s); System.IO.File.Move(p + ".tmp", p, overwrite: true); } catch (Exception e) { AppLog.Line("store " + key + ": " + e.Message); } }
    /// <summary>
    /// Any character that is not a letter, digit, '-', '.' or '_' becomes '_', so "a/b:c" maps to
    /// "a_b_c.txt".
    /// </summary>
    string PathOf(string key) { var safe = new string(key.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray()); return System.IO.Path.Combine(_dir, safe + ".txt"); }
    public string Get(string key) { try { var p = PathOf(key); return System.IO.File.Exists(p) ? System.IO.File.ReadAllText(p) : null; } catch { return null; } }
    public void Set(string key, string value)
    {
        try
        {
            var p = PathOf(key);
            // A null value deletes the file, so a later Get returns null.
            if (value is null) { if (System.IO.File.Exists(p)) System.IO.File.Delete(p); return; }
            System.IO.File.WriteAllText(p + ".tmp", value); System.IO.File.Move(p + ".tmp", p, overwrite: true);
        }
        catch (Exception e) { AppLog.Line("store " + key + ": " + e.Message); }
    }
}

/// <summary>The shared log, in the form the engine expects.</summary>
public sealed class AppLogger : ILog { public void Setup(string line) => AppLog.Line(line); public void Speed(string line) => AppLog.SpeedLine(line); }
