/*
 * Arbitrates inference slots between dialogue requests, which are counted and may overlap, and at
 * most one box request. Dialogue waits behind a guaranteed box or a reservation. A box blocked by
 * dialogue starts a starvation clock, and after StarveMs it reserves the next gap, so its next
 * start is guaranteed. Completing a box clears the clock.
 */
namespace Dratafen.Engine;

/// <summary>TV モードの AI 用推論スロット。dialogue と box の相互排他と、box の飢餓防止を管理する。</summary>
public sealed class VisionTurns {
    public const long DefaultStarveMs = 1000;

    public long StarveMs { get; }
    public int DialogueInFlight { get; private set; }
    public bool BoxInFlight { get; private set; }
    public bool BoxGuaranteed { get; private set; }
    public bool Reserved { get; private set; }
    /// <summary>dialogue に先着されて飢餓加算し始めた時刻。</summary>
    public long? PassedSince { get; private set; }

    public VisionTurns(long starveMs = DefaultStarveMs) { StarveMs = starveMs; }

    /// <summary>
    /// For example, with PassedSince=1000 and StarveMs=1000, this is starving from now=2000.
    /// </summary>
    public bool Starving(long now) => PassedSince is { } since && now - since >= StarveMs;

    public enum DialogueStart { Go, GoCancellingBox, Wait }

    public DialogueStart DialogueBegin(long now) {
        // This parses as (BoxInFlight && BoxGuaranteed) || Reserved, so a yielding box does not
        // block dialogue; instead the caller is told to cancel it.
        if (BoxInFlight && BoxGuaranteed || Reserved) return DialogueStart.Wait;
        DialogueInFlight++;
        return BoxInFlight ? DialogueStart.GoCancellingBox : DialogueStart.Go;
    }

    public void DialogueForce(long now) { DialogueInFlight++; }
    /// <summary>
    /// Floors at zero so an unmatched end cannot make the count negative.
    /// </summary>
    public void DialogueEnd(long now) { DialogueInFlight = Math.Max(0, DialogueInFlight - 1); }

    public enum BoxStart { No, Yielding, WaitForGap, Guaranteed }

    public BoxStart BoxBegin(long now) {
        if (BoxInFlight) return BoxStart.No;
        if (DialogueInFlight == 0) {
            BoxInFlight = true;
            BoxGuaranteed = Starving(now) || Reserved;
            Reserved = false;
            return BoxGuaranteed ? BoxStart.Guaranteed : BoxStart.Yielding;
        }
        if (Starving(now)) { Reserved = true; return BoxStart.WaitForGap; }
        PassedSince ??= now; // 先着された最初の時刻から飢餓を数える
        return BoxStart.No;
    }

    public void BoxEnd(long now, bool completed) {
        BoxInFlight = false;
        BoxGuaranteed = false;
        if (completed) PassedSince = null;
        else PassedSince ??= now;
    }

    /// <summary>Box が動いておらず予約もないとき、飢餓時計を消す。</summary>
    public void BoxIdle() { if (!BoxInFlight && !Reserved) PassedSince = null; }
    public void BoxGaveUp(long now) { Reserved = false; }
}
