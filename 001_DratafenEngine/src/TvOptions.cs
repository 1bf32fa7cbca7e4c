// Pure decisions for the trial and playback controls, testable without a window.

using System.Globalization;

namespace Dratafen.Engine;

/// The trial, free of ticks: from the server's response fields, how much of the trial
/// is left and whether it has ended.
public static class TrialClock
{
    /// Whole seconds only; the fractional form has its own pattern.
    private static readonly Re InternetDateTime =
        new(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(Z|[+-]\d{2}:?\d{2})$");
    /// <summary>
    /// Whole-second stamps have no fractional part, so the two patterns are disjoint and either may
    /// match.
    /// </summary>
    private static readonly Re InternetDateTimeFractional =
        new(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}\.\d+(Z|[+-]\d{2}:?\d{2})$");

    public static bool IsClock(Entitlement? e) => e?.TrialKind == "clock";

    /// The trial's end, or null when the field is absent or not an internet date-time.
    /// Parsed with InvariantCulture so the result does not depend on the machine.
    public static DateTimeOffset? EndsAt(Entitlement? e)
    {
        string? s = e?.TrialEndsAt; if (s == null) return null;
        if (!InternetDateTime.Matches(s) && !InternetDateTimeFractional.Matches(s)) return null;
        // A trailing Z becomes +00:00 so the offset is explicit for TryParse; for example
        // 2000-01-01T00:00:00Z parses with offset zero.
        string norm = s.EndsWith('Z') ? s[..^1] + "+00:00" : s;
        return DateTimeOffset.TryParse(norm, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset d) ? d : null;
    }

    public static int SecondsLeft(Entitlement? e, DateTimeOffset now)
    {
        if (e == null) return 0;
        // With no parseable end time the server's own seconds count is used, floored at 0.
        if (EndsAt(e) is not { } end) return Math.Max(0, e.TrialSecondsLeft);
        // The cast truncates toward zero, so 9.7 s left gives 9, and a past end gives 0.
        return Math.Max(0, (int)(end - now).TotalSeconds);
    }

    public static bool Running(Entitlement? e, DateTimeOffset now)
        => e != null && IsClock(e) && e.Status == "trial" && SecondsLeft(e, now) > 0;

    /// <summary>
    /// An active subscription never counts as an ended trial, even with no seconds left.
    /// </summary>
    public static bool Ended(Entitlement? e, DateTimeOffset now)
        => e != null && IsClock(e) && e.Status != "active"
           && (e.Status == "expired" || SecondsLeft(e, now) <= 0);

    /// The trial window's length in whole hours, 12 when the server gave none.
    public static int Hours(Entitlement? e)
    {
        int? total = e?.TrialTotalSeconds;
        if (total is not > 0) return 12;
        // Hours are rounded and at least 1, so 43200 s gives 12 and 600 s gives 1.
        return Math.Max(1, (int)Num.Rounded(total.Value / 3600d));
    }

    /// The welcome card is due on the first view of a running trial.
    public static bool WelcomeDue(Entitlement? e, bool seen, DateTimeOffset now)
        => !seen && Running(e, now);
}

/// The server's answer when another device of the account is playing: a 409 with
/// playing_elsewhere, or the live connection closed with 4409.
public static class PlayLease
{
    public const string Elsewhere = "playing_elsewhere";
    public const int LiveClose = 4409;
    /// A 409 whose error is playing_elsewhere.
    public static bool IsElsewhere(int http, string? error)
        => http == 409 && error == Elsewhere;
}

/// Whether the trial still needs claiming, and which notice explains a missing window.
public static class TrialGate
{
    /// The trial is still to be claimed when it is unchecked, or when it is not eligible
    /// for a reason that a retry may change.
    public static bool NeedsClaim(Entitlement? e)
        => e is { } ent && ent.Status != "active"
           && (ent.TrialState == "unchecked"
               || ent.TrialState == "not_eligible" && RetryReasons.Contains(ent.TrialReason ?? ""));

    /// Which notice explains why there is no trial window.
    public static TrialNotice Notice(Entitlement? e, bool claimFailed)
    {
        if (e == null || e.Status == "active") return TrialNotice.None;
        return e.TrialState switch
        {
            "not_eligible" =>
                IneligibleReasons.Contains(e.TrialReason ?? "") ? TrialNotice.Ineligible : TrialNotice.Delete,
            "unchecked" => TrialNotice.Unverified,
            _ => TrialNotice.None,
        };
    }

    /// The reasons that give no trial window on this device.
    public static readonly System.Collections.Generic.HashSet<string> IneligibleReasons = ["device_used", "disposable_email"];
    /// The reasons for which a later claim may still succeed.
    public static readonly System.Collections.Generic.HashSet<string> RetryReasons = ["no_proof", "proof_failed"];
}
