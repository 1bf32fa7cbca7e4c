using System.Collections.Generic;
using System.Diagnostics;
using Dratafen.Engine;

namespace Dratafen.Engine;

/// <summary>
/// Owns the on-TV state and the "one line on TV at a time" rule. A new original line
/// opens a box for itself. A line still untranslated when the next one arrives is kept
/// as superseded rather than shown. Its translation is shown only if it is still fresh
/// and nothing else is on screen, or if late lines are enabled and it qualifies as late.
/// A line already on TV is cleared once the confirmed-keep delay has passed.
/// </summary>
public sealed class CaptionSender
{
    public readonly CaptionGateTimings T;

    private string? _boxId;
    public Line? Current { get; private set; }
    private readonly List<Line> _superseded = new();
    /// <summary>Retained for inspection only.</summary>
    public IReadOnlyList<Line> Superseded => _superseded;
    public Line? OnTv { get; private set; }

    /// <summary>
    /// When set, a superseded line records the moment it was superseded. Its translation
    /// may still be shown if it arrives within the late-accept window.
    /// </summary>
    public bool ShowLateLines { get; set; } = false;

    /// <summary>Debug counter: superseded lines whose translation was shown through the late path.</summary>
    public int LateShownCount { get; private set; } = 0;

    private long _lastSendMs = -1;
    private long _boxSentAt = -1;
    private long _previousClearAt = -1;

    public CaptionSender(CaptionGateTimings? t = null)
    {
        T = t ?? CaptionGateTimings.Ps;
    }

    /// <summary>
    /// A superseded line can still be shown when all of the following hold:
    /// late lines are enabled, it arrived inside the late-accept window, the current line
    /// has no translation yet, and nothing newer already holds the screen.
    /// </summary>
    private bool IsLate(Line s, long at)
    {
        if (!ShowLateLines) return false;
        // A supersede that was never stamped is never late-acceptable.
        if (s.SupersededAt < 0) return false;
        if (at - s.SupersededAt > T.LateAcceptMs) return false;
        if (Current?.Arabic != null) return false;
        if (OnTv != null && OnTv.AcceptedAt >= s.AcceptedAt) return false;
        return true;
    }

    /// <summary>
    /// A new original line supersedes the untranslated current one, opens a box, and
    /// schedules the clear of whatever is still on TV.
    /// </summary>
    public List<Cmd> Accepted(string id, string text, long at)
    {
        var cmds = new List<Cmd>();
        // Only a line with no translation yet is kept; a translated current line is already on TV
        // or was replaced there, so it is simply dropped.
        if (Current != null && Current.Arabic == null)
        {
            // The stamp is taken only with late lines on, so IsLate can never accept a line that
            // was superseded while the option was off.
            var superseded = ShowLateLines ? Current with { SupersededAt = at } : Current;
            _superseded.Add(superseded);
            while (_superseded.Count > T.FastShortKeep) _superseded.RemoveAt(0);
        }
        Current = new Line(id, text, at);
        cmds.Add(new Cmd.BoxCmd(id));
        _boxSentAt = at;
        _boxId = id;
        // A line still on screen gives way after the confirmed-keep delay.
        if (OnTv != null)
            _previousClearAt = at + T.ConfirmedKeepMs;
        return cmds;
    }

    public List<Cmd> Translated(string id, string arabic, bool provisional, long at)
    {
        if (Current != null && Current.Id == id)
        {
            var cur = Current with { Arabic = arabic, Provisional = provisional, ShownAt = at };
            Current = cur;
            OnTv = cur;
            _boxId = null;
            // A fresh translation replaces the screen directly, so any pending clear of the old
            // line is cancelled.
            _previousClearAt = -1;
            _lastSendMs = at;
            return new() { new Cmd.Show(id, arabic, provisional) };
        }

        int idx = _superseded.FindIndex(x => x.Id == id);
        if (idx >= 0)
        {
            var s = _superseded[idx];
            _superseded.RemoveAt(idx);
            // Age is measured from acceptance, not from supersede time, so a line superseded
            // quickly can still be too old.
            bool tooOld = at - s.AcceptedAt > T.FastShortMaxAgeMs;
            bool onScreen = OnTv != null;
            if (tooOld || onScreen)
            {
                // A stale or blocked translation is discarded: it was already removed from the
                // superseded list, so a repeat for the same id shows nothing.
                if (!IsLate(s, at)) return new();
                LateShownCount++;
            }
            var late = s with { Arabic = arabic, Provisional = provisional, ShownAt = at };
            OnTv = late;
            _lastSendMs = at;
            return new() { new Cmd.Show(id, arabic, provisional) };
        }

        // id not in either table: nothing to show.
        return new();
    }

    public List<Cmd> Gone(long at)
    {
        var cmds = new List<Cmd>();
        if (OnTv != null) cmds.Add(new Cmd.Clear(OnTv.Id));
        // The box is cleared separately only when it belongs to a line other than the one on TV,
        // so one id never gets two clears.
        if (_boxId is { } bid && OnTv?.Id != bid) cmds.Add(new Cmd.Clear(bid));
        OnTv = null; Current = null; _superseded.Clear(); _boxId = null; _boxSentAt = -1; _previousClearAt = -1;
        return cmds;
    }

    public List<Cmd> Tick(long now)
    {
        var cmds = new List<Cmd>();
        // An opened box with no translation is withdrawn after EmptyBoxMs; Translated nulls the
        // box id, so a shown line never hits this.
        if (_boxId is { } bid && _boxSentAt >= 0 && now - _boxSentAt >= T.EmptyBoxMs)
        {
            cmds.Add(new Cmd.Clear(bid)); _boxId = null; _boxSentAt = -1;
        }
        if (_previousClearAt >= 0 && now >= _previousClearAt)
        {
            // If the current line got its translation, OnTv is already that line and the pending
            // clear stays set but does nothing.
            if (OnTv is { } onTv && Current?.Arabic == null)
            {
                cmds.Add(new Cmd.Clear(onTv.Id));
                OnTv = null;
                _previousClearAt = -1;
            }
        }
        // While something is on TV, a Keep is sent every ResendEveryMs after the last Show or
        // Keep.
        if (OnTv is { } onTv2 && _lastSendMs >= 0 && now - _lastSendMs >= T.ResendEveryMs)
        {
            cmds.Add(new Cmd.Keep(onTv2.Id));
            _lastSendMs = now;
        }
        return cmds;
    }

    /// <summary>
    /// Gone ignores its time argument, so zero is only a placeholder.
    /// </summary>
    public List<Cmd> Reset() => Gone(0);

    public sealed record Line(string Id, string Text, long AcceptedAt)
    {
        public string? Arabic { get; init; }
        public bool Provisional { get; init; }
        public long ShownAt { get; init; } = -1;
        public long SupersededAt { get; init; } = -1;
    }

    public abstract record Cmd
    {
        public sealed record BoxCmd(string Id) : Cmd;
        public sealed record Show(string Id, string Text, bool Provisional) : Cmd;
        public sealed record Keep(string Id) : Cmd;
        public sealed record Clear(string Id) : Cmd;
    }
}
