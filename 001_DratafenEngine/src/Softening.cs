using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Dratafen.Engine;

/// <summary>
/// Word-level replacement table for Arabic text, loaded from an embedded
/// JSON resource: single words are swapped by their forms, and a phrase
/// head followed by a known tail is swapped as a whole.
///
/// Words are compared by a folded key (marks dropped, letter variants
/// folded); everything outside a replaced word is copied through as is.
/// Unknown word → left alone. A replacement replaces the WHOLE run.
/// </summary>
public sealed class Softening
{
    public static Softening Shared => _shared.Value;

    /// <summary>
    /// Built once, on first use of Shared. A missing resource or any load failure yields Empty, on
    /// which Soften returns its input unchanged.
    /// </summary>
    private static readonly Lazy<Softening> _shared = new(() =>
    {
        try
        {
            var asm = typeof(Softening).Assembly;
            using var s = asm.GetManifestResourceStream("Dratafen.Engine.softening-forms.json");
            if (s == null) return Empty;
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return FromJson(ms.ToArray());
        }
        catch (Exception)
        {
            // A broken replacement table becomes the identity, not a crash.
            return Empty;
        }
    });

    /// <summary>
    /// Version 0 with no entries; Soften's zero-forms check makes this the identity.
    /// </summary>
    internal static readonly Softening Empty = new(
        0,
        new Dictionary<string, int[]>(),
        new Dictionary<string, int[]>(),
        new Dictionary<string, int[]>()
    );

    /// <summary>
    /// The trailing space is part of the prefix that is matched against the start of a replacement.
    /// </summary>
    private static readonly int[] Curse = "يلعن ".EnumerateRunes().Select(r => r.Value).ToArray();

    /// <summary>
    /// Built through KeyString so that it compares equal to the folded key of an unchanged word.
    /// </summary>
    private static readonly string Ya = KeyString(new[] { 0x064A, 0x0627 });

    private const int Space = 0x0020;

    public int Version { get; }

    // Keys are folded codepoint strings; values are the codepoints written
    // in place of the matched run.
    private readonly Dictionary<string, int[]> _forms;
    private readonly Dictionary<string, int[]> _phraseHeads;
    private readonly Dictionary<string, int[]> _phrases;

    private Softening(
        int version,
        Dictionary<string, int[]> forms,
        Dictionary<string, int[]> phraseHeads,
        Dictionary<string, int[]> phrases
    )
    {
        Version = version;
        _forms = forms;
        _phraseHeads = phraseHeads;
        _phrases = phrases;
    }

    // --- Loading ---------------------------------------------------------

    public static Softening FromJson(byte[] json)
    {
        // Malformed JSON throws here; when called through Shared, that throw is caught and becomes
        // Empty.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("forms", out var forms) ||
            forms.ValueKind != JsonValueKind.Object)
            throw new FormatException("softening forms");

        // A missing, non-numeric or non-Int32 version becomes 0 rather than failing the load.
        var version = root.TryGetProperty("version", out var v) &&
                      v.ValueKind == JsonValueKind.Number &&
                      v.TryGetInt32(out var vi)
            ? vi
            : 0;

        // Both phrase sections are optional. If they are absent, Scalars returns an empty map and
        // phrase swaps never fire.
        JsonElement? heads = root.TryGetProperty("phrase_heads", out var h) ? h : null;
        JsonElement? phr = root.TryGetProperty("phrases", out var p) ? p : null;
        return new Softening(version, Scalars(forms), Scalars(heads), Scalars(phr));

        static Dictionary<string, int[]> Scalars(JsonElement? k)
        {
            var m = new Dictionary<string, int[]>(StringComparer.Ordinal);
            // Both a null section and a non-object section give an empty map rather than an error.
            if (k == null || k.Value.ValueKind != JsonValueKind.Object) return m;
            foreach (var attr in k.Value.EnumerateObject())
            {
                // Entries whose value is not a string are skipped silently.
                if (attr.Value.ValueKind != JsonValueKind.String) continue;
                // Names are stored codepoint by codepoint without folding, so a table key only
                // matches when it is already written in folded form. If two names give the same
                // string, the later one wins.
                m[KeyString(attr.Name.EnumerateRunes().Select(r => r.Value))] = attr.Value.GetString()!
                    .EnumerateRunes().Select(r => r.Value).ToArray();
            }

            return m;
        }
    }

    /// <summary>
    /// Counts single-word forms only; phrase entries are not included.
    /// </summary>
    public int Count => _forms.Count;

    // --- Keys ------------------------------------------------------------

    // Arabic letters (hamza letters included); kashida is not a letter.
    internal static bool IsLetter(int v)
    {
        return v is >= 0x0620 and <= 0x063F ||
               v is >= 0x0641 and <= 0x064A ||
               v is >= 0x066E and <= 0x066F ||
               v is >= 0x0671 and <= 0x06D3 ||
               v == 0x06D5 ||
               v is >= 0x06EE and <= 0x06EF ||
               v is >= 0x06FA and <= 0x06FC ||
               v == 0x06FF;
    }

    // Combining maddah, hamza above and hamza below.
    internal static bool IsHamzaMark(int v) => v is >= 0x0653 and <= 0x0655;

    // Marks that may sit inside a word: Quranic signs, kashida, harakat,
    // superscript alef, and ZWNJ / ZWJ.
    internal static bool IsIgnorable(int v)
    {
        return v is >= 0x0610 and <= 0x061A || v == 0x0640 ||
               v is >= 0x064B and <= 0x0652 || v is >= 0x0656 and <= 0x065F ||
               v == 0x0670 ||
               v is >= 0x06D6 and <= 0x06DC || v is >= 0x06DF and <= 0x06E4 ||
               v is >= 0x06E7 and <= 0x06E8 || v is >= 0x06EA and <= 0x06ED ||
               v is 0x200C or 0x200D;
    }

    // Anything that belongs to a word run.
    internal static bool InWord(int v) => IsLetter(v) || IsHamzaMark(v) || IsIgnorable(v);

    private static string KeyString(IEnumerable<int> cps)
    {
        var sb = new StringBuilder();
        foreach (var cp in cps) sb.Append(char.ConvertFromUtf32(cp));
        return sb.ToString();
    }

    // Folded base letters: alef wasla → ا; heh doachashmee / heh goal → ه;
    // ئ ى ی → ي; ؤ → و; keheh → ك; ignorable marks dropped.
    internal static string Key(int[] a, int from, int to)
    {
        // Folding never adds codepoints, so to - from is an upper bound on the capacity needed.
        var keep = new List<int>(to - from);
        for (var i = from; i < to; i++)
        {
            var v = a[i];
            // Hamza marks are not ignorable, so they stay in the key and a hamza-marked spelling
            // keys differently from a bare one.
            if (IsIgnorable(v)) continue;
            switch (v)
            {
                case 0x0671:
                    keep.Add(0x0627);
                    break;
                case 0x06BE:
                case 0x06C1:
                    keep.Add(0x0647);
                    break;
                case 0x0626:
                case 0x0649:
                case 0x06CC:
                    keep.Add(0x064A);
                    break;
                case 0x0624:
                    keep.Add(0x0648);
                    break;
                case 0x06A9:
                    keep.Add(0x0643);
                    break;
                default:
                    keep.Add(v);
                    break;
            }
        }

        return KeyString(keep);
    }

    // --- Application -----------------------------------------------------

    public string Soften(string text)
    {
        // An empty table returns the same instance without scanning.
        if (_forms.Count == 0) return text;
        var a = text.EnumerateRunes().Select(r => r.Value).ToArray();
        // Text with no Arabic letter can never match a key, so it is returned untouched.
        if (!a.Any(IsLetter)) return text;

        var scalars = new List<int>(a.Length + 8);
        var changed = false;
        // Where the previous run starts and ends in the output, and its key
        // when it was a word left as is.
        var lastStart = -1;
        var lastEnd = -1;
        var lastKey = "";
        // Whether the previous run was a word, and whether it was replaced.
        var lastWasWord = false;
        var lastReplaced = false;
        var i = 0;
        var n = a.Length;
        while (i < n)
        {
            // Codepoints outside word runs, including spaces and punctuation, are copied through
            // one at a time.
            if (!InWord(a[i]))
            {
                scalars.Add(a[i]);
                i++;
                continue;
            }

            // One maximal word run.
            var w1 = i;
            while (w1 < n && InWord(a[w1])) w1++;
            // A mark-led run is copied but resets the vocative state, so a preceding يا no longer
            // counts as adjacent.
            if (!IsLetter(a[i]))
            {
                // A run opening with a mark — never a word.
                lastStart = scalars.Count;
                for (var idx = i; idx < w1; idx++) scalars.Add(a[idx]);
                lastEnd = scalars.Count;
                lastWasWord = false;
                lastReplaced = false;
                i = w1;
                continue;
            }

            var key = Key(a, i, w1);
            int[]? emit = null;
            var emitEnd = w1;
            // Phrase head + spaces + adjacent tail: the whole phrase is swapped.
            if (_phraseHeads.TryGetValue(key, out var head))
            {
                var k = w1;
                while (k < n && a[k] == Space) k++;
                // At least one space is required, and the tail must start with a letter; a
                // mark-led tail never completes a phrase.
                if (k > w1 && k < n && IsLetter(a[k]))
                {
                    var w2 = k;
                    while (w2 < n && InWord(a[w2])) w2++;
                    // If the tail key is not a known phrase, the head falls back to a single-word
                    // form below, and the tail is processed as its own run.
                    if (_phrases.TryGetValue(Key(a, k, w2), out var phrase))
                    {
                        // The output is head value followed by phrase value. The spaces between
                        // head and tail are consumed and are not re-emitted unless the values
                        // contain them.
                        emit = head.Concat(phrase).ToArray();
                        emitEnd = w2;
                    }
                }
            }

            // A phrase match takes precedence over the head word's own single-word form.
            if (emit == null && _forms.TryGetValue(key, out var rep))
                emit = rep;
            if (emit == null)
            {
                // Unknown word: copied as is.
                lastStart = scalars.Count;
                for (var idx = i; idx < w1; idx++) scalars.Add(a[idx]);
                lastEnd = scalars.Count;
                // The key is recorded only for unchanged words; the vocative check below relies on
                // it.
                lastKey = key;
                lastWasWord = true;
                lastReplaced = false;
                i = w1;
                continue;
            }

            // A replacement opening with the curse drops a vocative يا right
            // before it, together with the spaces in between.
            if (emit.Length >= Curse.Length && emit.AsSpan(0, Curse.Length).SequenceEqual(Curse) &&
                lastWasWord && !lastReplaced && lastKey == Ya && lastEnd < scalars.Count &&
                scalars.Skip(lastEnd).All(x => x == Space))
                scalars.RemoveRange(lastStart, scalars.Count - lastStart);

            lastStart = scalars.Count;
            scalars.AddRange(emit);
            lastEnd = scalars.Count;
            // Clearing the key and setting lastReplaced stop a replaced word from acting as the
            // vocative for the next run.
            lastKey = "";
            lastWasWord = true;
            lastReplaced = true;
            changed = true;
            i = emitEnd;
        }

        // If nothing was replaced, the original string is returned rather than a rebuilt copy.
        if (!changed) return text;
        var sb = new StringBuilder(scalars.Count);
        foreach (var cp in scalars) sb.Append(char.ConvertFromUtf32(cp));
        return sb.ToString();
    }
}
