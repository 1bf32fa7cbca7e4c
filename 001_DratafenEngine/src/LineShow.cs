namespace Dratafen.Engine;

/// Where a line came from.
public enum LineSource { CacheExact, CacheFuzzy, Server, ServerCached, LiveUpdate, Fingerprint, Pack, CachePack }

/// The trial notices.
public enum TrialNotice { None, Ineligible, Unverified, Delete }

/// Which translator leads.
public enum QuickMode { Apple, Deepseek }

/// <summary>Spellings of the translator modes, as the notes carry them.</summary>
public static class QuickModeNames
{
    /// <summary>The mode's raw name in lower case.</summary>
    public static string RawValue(this QuickMode m) => m switch
    {
        QuickMode.Apple => "apple",
        _ => "deepseek",
    };
}
