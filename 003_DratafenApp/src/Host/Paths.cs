namespace Dratafen.App.Host;

/// <summary>Where things live: the shared data folder and the app's own folder.</summary>
public static class Paths
{
    public static readonly string Data;
    static Paths()
    {
        var env = Environment.GetEnvironmentVariable("DRATAFEN_DATA_DIR");
        // A non-empty DRATAFEN_DATA_DIR replaces "DRATAFEN" under local application data. It is read once,
        // when the class is first used.
        Data = (env is { Length: > 0 }) ? env : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRATAFEN");
    }
    /// <summary>
    /// Both helpers create the folder on every call, so the returned path's folder exists.
    /// </summary>
    public static string File(string name) { Directory.CreateDirectory(Data); return Path.Combine(Data, name); }
    public static string Dir(string name) { string d = Path.Combine(Data, name); Directory.CreateDirectory(d); return d; }

    /// <summary>The app's own folder.</summary>
    public static string AppDir => AppContext.BaseDirectory;
    public static string Version { get { var v = typeof(Paths).Assembly.GetName().Version; return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}"; } }
}
