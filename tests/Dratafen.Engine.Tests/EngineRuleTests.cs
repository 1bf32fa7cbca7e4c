/*
 * Unit tests of single engine rules. They use the test server, overlay sink and frame and OCR
 * fakes from the play test helpers, plus a few rules called directly. These cover payment refusal,
 * box encoding and clamping, the on-device gate, subtitle area shaping, pixel measurements, setup
 * log scrubbing, junk and negation checks, whole-string regex matching and glyph regions.
 */
using System.Text.Json.Nodes;
using Dratafen.Engine;
using Xunit;

namespace Dratafen.Engine.Tests;

/// <summary>The rules the play job rests on.</summary>
public class EngineRuleTests
{
    [Fact]
    public void PlayLeaseRefusedWithPaymentRequiredStopsTheRun()
    {
        // Only /play/start is forced to answer 402; every other path gets the test server's normal
        // answer.
        var server = new TestServer { Override = p => p == "/play/start" ? new ApiResult(402, "{\"error\":\"payment_required\"}") : null };
        var errors = new List<string>();
        using var engine = new TranslationEngine(server, new MemoryStore(), new TestTv(), new SystemClock());
        engine.Error += e => { lock (errors) errors.Add(e); };
        engine.Start("game", Box.Default, new TestFrames(), new TestOcr());
        Assert.True(Wait.Until(() => !engine.Running));
        // payment_required must be reported exactly once, with no other error.
        lock (errors) Assert.Equal(["payment_required"], errors);
    }

    [Fact]
    public void BoxReadsAndWritesOnlyItsFourFractions()
    {
        var json = ApiJson.Encode(new Game { Id = "g", Box = new Box(0.2, 0.7, 0.6, 0.25) });
        var box = JsonNode.Parse(json)!["box"]!.AsObject();
        // The encoded box holds only the four fractions, in this order, and no derived field such
        // as Cx.
        Assert.Equal(["x", "y", "w", "h"], box.Select(p => p.Key));
        var back = ApiJson.Decode<Game>(json)!.Box;
        Assert.Equal(new Box(0.2, 0.7, 0.6, 0.25), back);
        // Cx is the centre: 0.2 + 0.6 / 2 = 0.5.
        Assert.Equal(0.5, back.Cx, 6);
        // Y 1.2 with H 0 becomes H 0.02 and Y 0.98, so it ends at 1. X 0.7 with W 0.5 is pulled
        // back to 0.5 so the box ends at 1.
        Assert.Equal(new Box(0.5, 0.98, 0.5, 0.02), new Box(0.7, 1.2, 0.5, 0.0).Clamped());
    }

    [Fact]
    public void QuickGateLeavesLinesToTheServerWhileBusyOrSlow()
    {
        var gate = new QuickGate();
        Assert.Equal(QuickGate.Why.Ask, gate.Take());
        // While the first request is still out, a second Take is refused as Busy.
        Assert.Equal(QuickGate.Why.Busy, gate.Take());
        gate.Done(200);
        Assert.Equal(QuickGate.Why.Ask, gate.Take());
        // Done(2500) and then Done(3000) for a fallback take leave the gate Slow, so Take refuses
        // with Slow.
        gate.Done(2500);
        gate.TakeForFallback();
        gate.Done(3000);
        Assert.True(gate.Slow);
        Assert.Equal(QuickGate.Why.Slow, gate.Take());
        // QuickGate.Keep fast answers of 100 ms each are enough to clear Slow.
        for (var i = 0; i < QuickGate.Keep; i++) { gate.TakeForFallback(); gate.Done(100); }
        Assert.False(gate.Slow);
    }

    [Fact]
    public void OverlayAreaDropsSliversAndDrawsAOneRowBlockAsOneLine()
    {
        var text = new Box(0.2, 0.80, 0.6, 0.05);
        // Height 0.01 is what makes this box a sliver that is dropped, leaving one line.
        var sliver = new Box(0.3, 0.85, 0.2, 0.01);
        var area = TextArea.Of([text, sliver])!.Value;
        Assert.Equal(2, area.Lines);

        var kept = SubtitlePlace.WithoutSlivers(area);
        Assert.Equal([text], kept.Rects!);
        Assert.Equal(1, kept.Lines);

        // The two rects span 0.80–0.83 and 0.82–0.85, so they overlap and count as one row, drawn
        // as the area's whole box.
        var squashed = new TextArea(0.2, 0.8, 0.6, 0.05, 2, [new Box(0.2, 0.8, 0.6, 0.03), new Box(0.2, 0.82, 0.6, 0.03)], 0.04);
        var one = SubtitlePlace.OneLine(squashed)!.Value;
        Assert.Equal(1, one.Lines);
        Assert.Equal([squashed.Box], one.Rects!);
        // These rects span 0.70–0.74 and 0.76–0.80 with a gap between them, so the area stays two
        // lines and comes back unchanged.
        var two = new TextArea(0.2, 0.7, 0.6, 0.1, 2, [new Box(0.2, 0.7, 0.6, 0.04), new Box(0.2, 0.76, 0.6, 0.04)], 0.04);
        Assert.Equal(two, SubtitlePlace.OneLine(two));
        // A zero-width area gives null.
        Assert.Null(SubtitlePlace.OneLine(new TextArea(0.2, 0.8, 0, 0.05, 1)));
    }

    [Fact]
    public void LineLookAndDrawingMeasureTheLettersOffThePixels()
    {
        // 200×16 dark strip with bright 12-pixel strokes from row 2 to 14, every 6 columns.
        const int w = 200, h = 16;
        var px = new int[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                px[y * w + x] = y >= 2 && y < 14 && x % 6 < 2 ? unchecked((int)0xFFF0F0F0) : unchecked((int)0xFF101010);

        var look = LineLook.Measure(px, w, 0, 0, w, h)!.Value;
        Assert.True(look.Lum > 200 && look.Con > 180, look.ToString());
        // A strip 3 pixels wide gives no measurement.
        Assert.Null(LineLook.Measure(px, w, 0, 0, 3, h));

        // Scale 2.0 and base 800: the 12 stroke rows become 24, and the bottom row 14 maps to 800
        // + 28 = 828.
        var draw = LineDraw.Profile(px, w, 0, 0, w, h, 2.0, 800)!;
        Assert.Equal(24, LineDraw.Peak(draw.Both));        // 12 rows at double size
        Assert.Equal(draw.Both[24], draw.Light[24]);       // bright strokes only
        Assert.Equal(800 + 14 * 2, draw.Base[24]);         // they end on strip row 14
    }

    [Fact]
    public void SetupLogKeepsTheNewestLinesAndScrubsTheExport()
    {
        var sink = new List<string>();
        // Keeps only the newest 2 lines for export, while the sink gets every line unscrubbed.
        var log = new SetupLog(null, 2) { Sink = new ListLog(sink) };
        log.Add("engine", "first");
        log.Add("pack", "sync from https://host/pack?token=abc");
        log.Add("tv", "mail me at someone@example.com");

        var text = log.Export("header");
        Assert.StartsWith("header\n", text);
        Assert.DoesNotContain("first", text);
        Assert.Contains("[pack] sync from https://host/pack", text);
        // The export drops the query string of the URL and the email address.
        Assert.DoesNotContain("abc", text);
        Assert.DoesNotContain("someone@example.com", text);
        Assert.Equal(["[engine] first", "[pack] sync from https://host/pack?token=abc", "[tv] mail me at someone@example.com"], sink);
    }

    [Fact]
    public void MixedCaseNoiseIsJunkButNamesAreNot()
    {
        // Randomly mixed case counts as junk; a capital inside a name, or text in all capitals,
        // does not.
        Assert.True(SubtitleQueueRules.IsJunk("tHe fLoOr iS lAvA"));
        Assert.False(SubtitleQueueRules.IsJunk("Meet me at McDonald tonight"));
        Assert.False(SubtitleQueueRules.IsJunk("WHERE ARE YOU GOING?"));
        Assert.Equal(Reading.Reject.Junk, Reading.Check("tHe fLoOr iS lAvA"));
    }

    [Fact]
    public void CachedLineWithACapitalisedNegationIsNotTheSameLine()
    {
        // A capitalised negation word at the start still counts as a flip against the same line
        // without it.
        Assert.True(Fuzzy.NegationFlip("Never say that", "say that"));
        Assert.True(Fuzzy.NegationFlip("Don't stop", "do stop"));
    }

    [Fact]
    public void WholeMatchTakesTheLongerWayToTheEnd()
    {
        // The whole string must match, so "a|ab" goes on to the "ab" branch and "ab" does not
        // match "abc".
        Assert.True(new Re("a|ab").Matches("ab"));
        // The lazy ?? group is still taken when only that reaches the end: the whole match is "ab"
        // and the group is "b".
        Assert.Equal(["ab", "b"], new Re("a(b)??").Entire("ab"));
        Assert.False(new Re("ab").Matches("abc"));
    }

    [Fact]
    public void ButtonSymbolInkIsSplitIntoItsRegions()
    {
        const int w = 12, h = 5;
        var ink = new bool[w * h];
        ink[1 * w + 1] = ink[1 * w + 3] = true;       // two dots one pixel apart: one region once dilated
        ink[3 * w + 9] = true;
        var (labels, sizes, boxes) = PadGlyph.Components(PadGlyph.Dilate(ink, w, h), w, h);
        // Three entries, which with the two regions means label 0 has a size entry too.
        Assert.Equal(3, sizes.Count);
        // Dilation widens the dots at (1,1) and (3,1) by a pixel on each side, so they join into
        // one region with box (0,0)–(4,2).
        Assert.Equal((0, 0, 4, 2), boxes[1]);
        // The lone dot at (9,3) grows to (8,2)–(10,4).
        Assert.Equal((8, 2, 10, 4), boxes[2]);
        Assert.Equal(labels[1 * w + 1], labels[1 * w + 3]);
    }

    /// <summary>
    /// Collects Setup lines so the test can compare them, and drops Speed lines.
    /// </summary>
    sealed class ListLog(List<string> lines) : ILog
    {
        public void Setup(string line) => lines.Add(line);
        public void Speed(string line) { }
    }
}
