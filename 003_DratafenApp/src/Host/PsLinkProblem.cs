using Dratafen.Remote;

namespace Dratafen.App.Host;

/// <summary>Why a pairing failed, read off the native registration's own log lines, and what the page is told.</summary>
public static class PsLinkProblem
{
    public enum Kind { Unknown, Unreachable, Refused, Busy }

    /// <summary>The first line of the attempt that one of ConsoleTargetRule's classifiers knows decides.</summary>
    public static Kind FromRegistLog(string[] coreLines)
    {
        foreach (var line in coreLines)
        {
            if (ConsoleTargetRule.Unreachable(line)) return Kind.Unreachable;
            if (ConsoleTargetRule.RefusedPairing(line)) return Kind.Refused;
            if (ConsoleTargetRule.ConsoleBusy(line)) return Kind.Busy;
        }
        return Kind.Unknown;
    }

    public static BridgeError Error(Kind kind) => kind switch
    {
        Kind.Unreachable => new BridgeError("not_reachable", "ما قدرنا نوصل للبلايستيشن. تأكد إنه شغّال وعلى نفس الشبكة وجرّب مرة ثانية"),
        Kind.Refused => new BridgeError("refused", "البلايستيشن رفض الربط. تأكد من الرقم اللي على شاشته وجرّب مرة ثانية"),
        Kind.Busy => new BridgeError("busy", "البلايستيشن مشغول بجهاز ثاني. سكّر التشغيل عن بعد فيه وجرّب مرة ثانية"),
        _ => new BridgeError("pair_failed", "ما اكتمل الربط مع البلايستيشن. جرّب مرة ثانية"),
    };
}
