/*
 * Runs the live page scripts in headless Chromium against the harness page and checks what they
 * did. Chromium dumps the final DOM to standard output. The harness leaves its results as JSON
 * inside a pre element with id "result", which is cut out, HTML-decoded and parsed. The single
 * test then checks the grabs, replies, shown text and removals recorded there.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

namespace Dratafen.App.Tests;

/// <summary>The main page's live scripts (web/live/source.js and overlay.js) in headless Chromium,
/// with pages/live-harness.html playing the host's side of chrome.webview.</summary>
public class PagesTests
{
    static string Root()
    {
        // Walks up from the test binaries' folder to the first folder that holds Dratafen.sln, and
        // throws if none is found.
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !File.Exists(Path.Combine(d.FullName, "Dratafen.sln"))) d = d.Parent;
        return d?.FullName ?? throw new DirectoryNotFoundException("Dratafen.sln");
    }

    static JsonObject RunHarness()
    {
        // A fresh profile folder for each run, so no browser state carries over. It is deleted
        // afterwards, and a failure to delete is ignored.
        var profile = Directory.CreateTempSubdirectory("dratafen-chromium");
        var harness = new Uri(Path.Combine(Root(), "tests", "Dratafen.App.Tests", "pages", "live-harness.html")).AbsoluteUri;
        // The CHROMIUM environment variable chooses the browser binary; otherwise "chromium" is
        // looked up on the PATH.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("CHROMIUM") ?? "chromium")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        // --virtual-time-budget lets the page's timers run through 5 s of virtual time before
        // --dump-dom prints the page.
        foreach (var a in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
                     "--disable-background-networking", "--disable-component-update", "--disable-sync",
                     "--user-data-dir=" + profile.FullName, "--virtual-time-budget=5000", "--dump-dom", harness })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Standard error is read and discarded so that output there cannot fill the pipe and stall
        // the browser.
        p.ErrorDataReceived += (_, _) => { };
        p.BeginErrorReadLine();
        // Returns once Chromium closes its output; the wait that follows is capped at 60 s.
        var dom = p.StandardOutput.ReadToEnd();
        p.WaitForExit(60_000);
        try { profile.Delete(true); } catch { }
        const string open = "<pre id=\"result\">";
        var at = dom.IndexOf(open, StringComparison.Ordinal);
        Assert.True(at >= 0, "the harness printed no result: " + dom);
        // Takes the text between the opening tag and the first closing pre tag after it.
        var json = dom[(at + open.Length)..dom.IndexOf("</pre>", at, StringComparison.Ordinal)];
        // --dump-dom escapes characters such as < and & in text, so the JSON is HTML-decoded
        // before parsing.
        return JsonNode.Parse(System.Net.WebUtility.HtmlDecode(json))!.AsObject();
    }

    [Fact]
    public void LiveScriptsGrabThePictureAndDrawTheEnginesMessages()
    {
        var r = RunHarness();
        var posted = r["posted"]!.AsArray().Select(n => n!.AsObject()).ToList();

        // A grab before the frames buffer arrived has no picture; after it, the right half at half size, in RGBA.
        Assert.True((bool)posted[0]["none"]!);
        // The second grab is frame id 2, at 50×50 pixels.
        Assert.Equal((2, 50, 50), ((int)posted[1]["id"]!, (int)posted[1]["w"]!, (int)posted[1]["h"]!));
        Assert.Equal([0, 0, 255, 255], r["pixel"]!.AsArray().Select(n => (int)n!));

        // The session's first message is answered with ready, then ping with pong.
        var tv = posted.Where(m => (string?)m["type"] == "tv").Select(m => m["msg"]!.AsObject()).ToList();
        Assert.Equal("ready", (string?)tv[0]["type"]);
        Assert.Contains("keep", tv[0]["features"]!.AsArray().Select(f => (string?)f));
        Assert.Equal(("pong", 42), ((string?)tv[1]["type"], (int)tv[1]["t"]!));
        // The last message the session got back is an error with code unsupported_type.
        Assert.Equal("unsupported_type", (string?)tv[^1]["code"]);

        Assert.Equal("أين المفتاح؟", (string?)r["shown"]);
        Assert.Equal("أين المفاتيح؟", (string?)r["replaced"]);
        Assert.Equal("خريطة", (string?)r["cleared"]);      // clearing a line leaves the second box
        Assert.Equal("", (string?)r["none"]);
        // Exactly one removal must be posted: box2.gone for the box with id "c".
        var gone = Assert.Single(r["gone"]!.AsArray())!["msg"]!;
        Assert.Equal(("box2.gone", "c"), ((string?)gone["type"], (string?)gone["id"]));
    }
}
