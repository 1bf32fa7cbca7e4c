namespace Dratafen.Remote;

/// <summary>
/// One line of human text per stream state, shared by every place that shows it.
/// </summary>
public static class StreamStateText
{
    /// <summary>
    /// Connecting and Ended both check for "in use" so a busy console reads as busy, not as a plain
    /// failure.
    /// </summary>
    public static string Line(StreamState s, bool hasConsole) => s.Kind switch
    {
        StreamStateKind.Idle => hasConsole ? "جاهز للاتصال بالبلايستيشن" : "اربط البلايستيشن أول من الإعدادات",
        StreamStateKind.Connecting => s.Reason != null && s.Reason.ToLowerInvariant().Contains("in use")
            ? "البلايستيشن مشغول ببرنامج ثاني. اقفله وجرب مرة ثانية"
            : "جاري الاتصال بالبلايستيشن…",
        StreamStateKind.Connected => "متصل",
        StreamStateKind.NeedsLoginPin => "البلايستيشن يطلب رمز الدخول",
        StreamStateKind.CantDisplay => "السوني يمنع بث هذا المحتوى (تطبيق فيديو محمي). افتح لعبة",
        StreamStateKind.Ended => s.Reason != null && s.Reason.ToLowerInvariant().Contains("in use")
            ? "البلايستيشن مشغول بجلسة ثانية. سكّرها وحاول مرة ثانية"
            : "انقطع الاتصال" + (s.Reason != null ? " (" + s.Reason + ")" : "") + ". تأكد إن البلايستيشن شغال وعلى نفس الواي فاي",
        StreamStateKind.NotStarted => s.Reason ?? "",
        StreamStateKind.Reconnecting => $"انقطع الاتصال ({s.Reason}). نحاول مرة ثانية (المحاولة {s.Attempt})…",
        _ => ""
    };

    /// <summary>
    /// The states a player should see rather than silence over.
    /// </summary>
    public static bool IsProblem(StreamState s) =>
        s.Kind is StreamStateKind.CantDisplay or StreamStateKind.Ended or StreamStateKind.NotStarted;
}
