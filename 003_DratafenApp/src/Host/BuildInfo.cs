using System;
using System.IO;

namespace Dratafen.App.Host
{
    /// <summary>
    /// The build id the log carries, read from build.txt beside the app; "dev" when there is none.
    /// </summary>
    public static class BuildInfo
    {
        private static string ReadCommit()
        {
            // Any read failure falls back to "dev", so this static field never throws on load.
            try { var p = Path.Combine(Paths.AppDir, "build.txt"); return File.Exists(p) ? File.ReadAllText(p).Trim() : "dev"; }
            catch { return "dev"; }
        }
        /// <summary>
        /// Read once, when the class is first touched.
        /// </summary>
        public static readonly string Commit = ReadCommit();
    }
}
