using System;
using System.Collections.Generic;
using System.Linq;

namespace Dratafen.Engine;

/// Log export trimmer: a log over the byte budget keeps its head (a third of the budget) and
/// its tail (the rest), joined by a cut mark.
public static class LogTrim
{
    public const string CutMark = "… (cut: head and tail of the log) …";

    public static string HeadAndTail(string text, int maxBytes)
    {
        // The budget counts UTF-8 bytes, not chars.
        if (System.Text.Encoding.UTF8.GetByteCount(text) <= maxBytes) return text;
        var lines = text.Split('\n');
        // The 2 reserves room for the two newlines around the cut mark. A tiny maxBytes clamps to
        // 0, so head and tail may both come out empty.
        var budget = Math.Max(0, maxBytes - System.Text.Encoding.UTF8.GetByteCount(CutMark) - 2);
        var headBudget = budget / 3;
        var tailBudget = budget - headBudget;
        // Line atoms: never cut mid-line.
        var head = new List<string>();
        var headBytes = 0;
        foreach (var l in lines)
        {
            // Each line costs one extra byte for its newline.
            var n = System.Text.Encoding.UTF8.GetByteCount(l) + 1;
            if (headBytes + n > headBudget) break;
            head.Add(l); headBytes += n;
        }
        var tail = new List<string>();
        var tailBytes = 0;
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            var n = System.Text.Encoding.UTF8.GetByteCount(lines[i]) + 1;
            if (tailBytes + n > tailBudget) break;
            tail.Insert(0, lines[i]); tailBytes += n;
        }
        // If head and tail together reach every line, trimming would duplicate lines, so the text
        // is returned unchanged.
        if (head.Count + tail.Count >= lines.Length) return text;   // no overlap to gain
        return string.Join("\n", head.Append(CutMark).Concat(tail));
    }
}
