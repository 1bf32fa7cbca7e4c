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
}
