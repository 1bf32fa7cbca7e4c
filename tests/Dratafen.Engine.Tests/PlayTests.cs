using Dratafen.Engine;
using Xunit;

namespace Dratafen.Engine.Tests;

/// <summary>The play job: the engine built and started as the app's PlayHost.EngineRun does it.</summary>
public class PlayTests
{
    [Fact]
    public void ReadLinesAreShownInArabicAndGarbageNeverIs()
    {
        var server = new TestServer();
        server.Arabic["Where did you hide the keys?"] = "أين خبأت المفاتيح؟";
        server.Arabic["We should leave before the storm comes."] = "يجب أن نغادر قبل أن تأتي العاصفة.";
        var frames = new TestFrames();
        var ocr = new TestOcr();
        var tv = new TestTv();
        var shown = new List<CatPipeline.ShownLine>();
        using var engine = new TranslationEngine(server, new MemoryStore(), tv, new SystemClock(), null, null, "1.0", "Windows test PC");
        engine.Shown += l => { lock (shown) shown.Add(l); };
        engine.Start("game", Box.Default, frames, ocr, ocr);

        bool Showing(string ar) => tv.Shows.Any(m => (string?)m["text"] == ar);

        frames.Pattern = 1; ocr.Line = "Where did you hide the keys?";
        Assert.True(Wait.Until(() => Showing("أين خبأت المفاتيح؟")), "the first line never reached the overlay");
        Assert.True(Wait.Until(() => { lock (shown) return shown.Any(l => l.Ar == "أين خبأت المفاتيح؟"); }), "Shown never fired");
        Assert.Contains("POST /play/start", server.Calls);

        frames.Pattern = 2; ocr.Line = "We should leave before the storm comes.";
        Assert.True(Wait.Until(() => Showing("يجب أن نغادر قبل أن تأتي العاصفة.")), "the second line never reached the overlay");

        // Garbled OCR of a texture: the engine must refuse it before the server is asked.
        const string garbled = "~#%& |¦| ¤¤ @@ ^^";
        server.Arabic[garbled] = "هراء";
        frames.Pattern = 3; ocr.Line = garbled;
        Thread.Sleep(2500);
        Assert.False(Showing("هراء"));
        Assert.DoesNotContain(server.Calls, c => c.Contains(garbled));
        engine.Stop();
    }

    [Fact]
    public void SecondBoxShowsTheOnDeviceArabicOfItsCaptionAndNothingWithoutIt()
    {
        var quick = new TestQuick();
        quick.Arabic["Health potion"] = "جرعة الصحة";
        var frames = new TestFrames();
        var z = TestFrames.Zone2;
        // The second box's strip is its zone's columns over its rows.
        var ocr2 = new TestOcr { Rect = TestOcr.Place(z.X, z.Y, TestFrames.CaptionLeft, TestFrames.CaptionTop, TestFrames.CaptionRight, TestFrames.CaptionBottom) };
        var tv = new TestTv();
        var store = new MemoryStore();
        using var engine = new TranslationEngine(new TestServer(), store, tv, new SystemClock(), null, quick, "1.0", "Windows test PC");
        engine.Start("game", Box.Default, frames, new TestOcr(), ocr2);
        Assert.True(Wait.Until(() => engine.Lane != null), "the second box was never set up");

        // Turned on as PlayHost.Apply does it: the game's saved settings, on, with the zone drawn.
        var settings = SecondBoxSettings.Load(store, "game");
        settings.On = true;
        settings.Box = z.Clamped();
        settings.Save(store, "game");
        engine.UpdateSecondBox(settings);

        IEnumerable<string?> Box2Shown() => tv.Sent.Where(m => (string?)m["type"] == "box2.show").Select(m => (string?)m["text"]);
        frames.Pattern2 = 1; ocr2.Line = "Health potion";
        Assert.True(Wait.Until(() => Box2Shown().Contains("جرعة الصحة")), "the caption's Arabic never reached the overlay");

        // A caption the on-device translator has no Arabic for: the English stays, no box is shown.
        frames.Pattern2 = 2; ocr2.Line = "Open the gate before dawn";
        Assert.True(Wait.Until(() => quick.Asked.Contains("Open the gate before dawn")), "the new caption was never read");
        Thread.Sleep(500);
        Assert.Equal(["جرعة الصحة"], Box2Shown().Distinct());
        engine.Stop();
    }
}
