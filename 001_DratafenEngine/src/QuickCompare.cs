using System.Collections.Generic;
using System.Linq;

namespace Dratafen.Engine;

/// <summary>
/// How one quick line was produced, and how long it took.
/// </summary>
public sealed record QuickLineResult(QuickLineResult.Kind Source, long Ms, string Why = "") {
    /// <summary>
    /// DeepseekFailed lines come with a time but never add one to either list; only Apple and
    /// Deepseek times are kept.
    /// </summary>
    public enum Kind { Apple, Deepseek, Memory, DeepseekFailed, Server }
}

/// <summary>
/// Keeps recent quick-line times from Apple and DeepSeek so the two can be compared.
/// </summary>
public sealed class QuickCompare {
    /// <summary>
    /// Each list keeps at most this many recent times, so the medians follow recent behaviour
    /// instead of the whole session.
    /// </summary>
    public const int Keep = 400;
    /// <summary>The last line finished, in whatever way; <c>null</c> until the first one.</summary>
    public QuickLineResult? Last { get; private set; }

    /// <summary>Only Apple and DeepSeek lines store a time.</summary>
    public void Add(QuickLineResult r) {
        // Last is set before the filter below, so Memory and failed lines still show up in
        // LastLine.
        Last = r;
        if (r.Source == QuickLineResult.Kind.Apple) {
            Push(AppleMs, r.Ms);
        } else if (r.Source == QuickLineResult.Kind.Deepseek) {
            Push(DeepseekMs, r.Ms);
        }
    }

    private static void Push(List<long> a, long v) {
        // A negative time is dropped, though the line still becomes Last.
        if (v < 0) return;
        a.Add(v);
        // The oldest times are cut from the front, so the list always holds the newest Keep
        // entries.
        if (a.Count > Keep) a.RemoveRange(0, a.Count - Keep);
    }

    public List<long> AppleMs { get; } = new();
    public List<long> DeepseekMs { get; } = new();

    /// <summary>The median — no average, because a single slow line moves it.</summary>
    public static long? Median(IReadOnlyList<long> a) {
        if (a.Count == 0) return null;
        var s = a.OrderBy(x => x).ToList();
        // For an even count the two middle values are averaged with integer division, so 100 and
        // 103 give 101.
        return s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2;
    }

    public long? AppleMedian => Median(AppleMs);
    public long? DeepseekMedian => Median(DeepseekMs);

    public static string Seconds(long ms) => Str.F(ms / 1000.0, 2);

    /// <summary>
    /// Any Kind not matched above, such as DeepseekFailed, falls to the last arm, which shows no
    /// time.
    /// </summary>
    public string? LastLine => Last switch {
        null => null,
        { Source: QuickLineResult.Kind.Apple } r => "آخر جملة: " + Seconds(r.Ms) + " ث · Apple",
        { Source: QuickLineResult.Kind.Deepseek } r => "آخر جملة: " + Seconds(r.Ms) + " ث · DeepSeek",
        { Source: QuickLineResult.Kind.Memory } r => "آخر جملة: " + Seconds(r.Ms) + " ث · من الذاكرة",
        { } r => "آخر جملة: DeepSeek ما رد" + (r.Why.Length == 0 ? "" : " (" + r.Why + ")"),
    };

    public string Medians {
        get {
            static string M(long? v) => v is { } t ? Seconds(t) + " ث" : "—";
            return "الوسيط: Apple " + M(AppleMedian) + " · DeepSeek " + M(DeepseekMedian);
        }
    }
}
