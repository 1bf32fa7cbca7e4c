/*
 * Keeps two timestamped in-memory logs under one lock, app lines and speed lines, for later
 * sending. App lines are also copied to app.log once Start has opened it; lines logged before
 * Start stay in memory only.
 */
using System;
using System.IO;
using System.Text;

namespace Dratafen.App.Host
{
    /// <summary>
    /// App log. Timestamped lines are kept in memory for sending; app lines also go to app.log.
    /// </summary>
    public static class AppLog
    {
        private static readonly object Gate = new();
        private static readonly StringBuilder App = new();
        private static readonly StringBuilder Speed = new();
        private static StreamWriter? _file;

        /// <summary>
        /// Set when the class is first used; the log send reports it as started_at.
        /// </summary>
        public static readonly DateTime StartedAt = DateTime.UtcNow;

        public static void Start()
        {
            try
            {
                var path = Paths.File("app.log");
                // An app.log over about 4 MB becomes app.old.log, replacing any older one, and a
                // fresh file is started.
                if (File.Exists(path) && new FileInfo(path).Length > 4_000_000) File.Move(path, Paths.File("app.old.log"), true);
                _file = new StreamWriter(path, true, Encoding.UTF8) { AutoFlush = true };
            }
            catch { }
            Line($"DRATAFEN for PC {Paths.Version} on {Environment.OSVersion.VersionString}, {Environment.ProcessorCount} cores");
        }

        public static void Line(string text) => Add(App, text, true);

        /// <summary>Speed lines are kept for the sent log only, not written to the file.</summary>
        public static void SpeedLine(string text) => Add(Speed, text, false);

        private static void Add(StringBuilder sb, string text, bool toFile)
        {
            var line = $"{DateTime.Now:HH:mm:ss.fff} {text}";
            lock (Gate)
            {
                sb.AppendLine(line);
                // Past 2,000,000 characters the oldest text is dropped down to 1,500,000, so the
                // trim runs about once per 500,000 new characters rather than on every line.
                if (sb.Length > 2_000_000) sb.Remove(0, sb.Length - 1_500_000);
                if (toFile) { try { _file?.WriteLine(line); } catch { } }
            }
        }

        public static string AppText() { lock (Gate) return App.ToString(); }
        public static string SpeedText() { lock (Gate) return Speed.ToString(); }
    }
}
