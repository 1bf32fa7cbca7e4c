/*
 * Decides whether normalized on-screen text is garbled or is not dialogue. Garbled first runs
 * GarbledToken, which checks each word's characters: digits mixed with letters, the letters after
 * an inner apostrophe, punctuation between letters, and unlisted two-letter words. If no token
 * fails, GarbledWords scores the word tokens from Reading.WordTokens against the lexicons and
 * consonant-shape rules. GarbledLenient runs the same steps without the two-letter rule. SoundTag
 * and TitleLine separately flag bracketed cues and credit or rights lines. All lexicons are static
 * sets that the code only reads.
 */
namespace Dratafen.Engine;


/// <summary>Heuristics that reject garbled or non-dialogue on-screen text.</summary>
public static class GarbageRules
{
    // ---- numeric contracts ----
    public const int MixedMinLetters = 2;
    /// <summary>
    /// An unknown token of this length or more with no vowel (y counts as one) marks the line
    /// garbled, e.g. "bcdf".
    /// </summary>
    public const int NoVowelUnknownMinLetters = 4;
    /// <summary>
    /// Unknown tokens shorter than this never enter the known ratio; longer ones count against it
    /// unless they carry an allowed ending.
    /// </summary>
    public const int LongUnknownMinLetters = 8;
    public const int StrictMinWords = 2;
    /// <summary>
    /// With 3 scored tokens, 2 known gives 0.667 and passes, while 1 known gives 0.333 and is
    /// garbled.
    /// </summary>
    public const double StrictMinKnownRatio = 0.6;
    /// <summary>
    /// A bracketed line is a sound tag only up to this many words, so "[door slams]" qualifies.
    /// </summary>
    public const int SoundTagMaxWords = 3;

    // ---- lexicons ----
    private static readonly Re MixedOk = new(@"^[0-9]+(?:st|nd|rd|th|s|k|d|x|mm|am|pm)$");
    private static readonly HashSet<string> InnerPunctOk = new() { "'", "-", "&" };
    public static readonly HashSet<string> ExtraKnown = new()
    {
        "cmon","outta","gonna","wanna","gotta","kinda","sorta","lemme","gimme","dunno",
        "gotcha","yeah","yep","yup","nope","nah","okay","aight","huh","heh","whoa","woah",
        "ugh","argh","aargh","oof","welp","hey","hiya","alright","ain","yall","mmhmm","uhhuh",
        "uhoh","ooh","aah","yikes","yay","damn","dammit","damnit","shit","fuck","fucking",
        "fucker","bullshit","asshole","bastard","bitch","goddamn","motherfucker",
        "motherfucking","crap","hell","jeez","geez","dude","bro","buddy","pal","mate",
        "madam","mister","sidekick","anyways",
        "darling","cops","cop","thief","thieves","gangster","gangsters","mafia","cartel",
        "heist","robbery","chopper","grenade","grenades","bullets","checkpoint","medic",
        "cocaine","wounded","ironic","authenticate","genuine","phony","apologies",
        "inscribed","motto","elizabethan","negotiate","authenticity","artifact","artifacts",
        "ruins","expedition","cipher","pirate","pirates","sailors","treasure","relic",
        "relics","dagger","temple","tomb","tombs","sword","swords","armor","rifle","rifles",
        "shotgun","sniper","snipers","ammo","reload","reloading","mission","quest","boss",
        "bosses","loot","zombie","zombies","infected","clickers","runners","stalkers",
        "bloaters","fireflies","firefly","immunity","vaccine","quarantine","survivor",
        "survivors","soldier","soldiers","commander","captain","sergeant","lieutenant",
        "agent","agents","assassin","assassins","kingdom","empire","dragon","dragons",
        "wizard","wizards","witch","witches","monster","monsters","demon","demons",
        "spaceship","starship","galaxy","alien","aliens","robot","robots","android",
        "androids","hacker","hackers","helicopter","marina","yacht","motorcycle",
        "dealership","superman","batman","unbelievable","wrongdoing","congratulations",
        "unfortunately","comedian","comedians",
        "nate","nathan","drake","sully","sullivan","elena","chloe","cutter","nadine",
        "talbot","victor","sam","samuel","rafe","ellie","joel","tess","tommy","marlene",
        "abby","dina","jesse","lev","yara","owen","manny","mel","nora","riley","bill",
        "henry","lucia","jason","boobie","roxy","brian","leonida","vercetti","franklin",
        "trevor","michael","lamar","carl","niko","roman","kratos","atreus","mimir","aloy",
        "geralt","ciri","yennefer","mario","luigi","zelda","cloud","leon","jill","chris",
        "claire","arthur","dutch","john","micah","sadie","ezio","altair","connor","kassandra",
        "alexios","eivor","joker","gordon","alyx","master","chief","cortana","snake","ocelot",
        "raiden","miller","kaz","ada","sora","link","ganon","samus",
    };
    /// <summary>
    /// The letter run after an inner apostrophe must be one of these, e.g. "t" in "can't" or
    /// "clock" in "o'clock".
    /// </summary>
    public static readonly HashSet<string> ApostropheTails = new()
    {
        "s","ll","d","re","ve","m","t","em","mon","know","clock","am","all","er",
        "til","you","ya","n","roll","cause","bout","round",
    };
    /// <summary>
    /// A two-letter, all-letter token that holds a vowel passes the two-letter rule only if it
    /// appears here.
    /// </summary>
    public static readonly HashSet<string> ShortWords = new()
    {
        "ah","ai","al","am","an","as","at","aw","ax","ay","be","bo","by","cd","cj","dj",
        "do","dr","ed","eh","em","er","ex","fx","go","ha","he","hi","hm","ho","hq","id",
        "if","ii","in","is","it","iv","ix","jj","jo","jr","ko","la","lo","ma","mc","me",
        "mj","mm","mo","mp","mr","ms","my","no","of","oh","ok","on","or","ow","ox","pa",
        "pc","pd","pi","pm","ps","re","so","sr","st","tj","to","tv","ty","uh","uk","um",
        "un","up","us","vi","vs","we","xi","ya","ye","yo",
    };
    /// <summary>
    /// A leading run of two or more consonants must equal one of these as a whole; vowels and y end
    /// the run.
    /// </summary>
    public static readonly HashSet<string> Onsets = new()
    {
        "bj","bl","br","ch","chr","cl","cr","dm","dr","dv","dw","fl","fr","gl","gn","gr",
        "kh","kl","kn","kr","kv","ph","phr","pl","pr","ps","pt","rh","sc","sch","schl",
        "schm","schn","schw","scr","sh","shr","sk","sl","sm","sn","sp","spl","spr","sq",
        "st","str","sv","sw","sz","th","thr","tr","ts","tw","vl","vr","wh","wr","zb","zh",
    };
    /// <summary>
    /// Only the last two letters of a trailing consonant run are checked, e.g. "strengths" checks
    /// "hs".
    /// </summary>
    public static readonly HashSet<string> Coda2 = new()
    {
        "bb","bs","bt","ch","ck","cs","ct","dd","ds","ff","fs","ft","gg","gh","gm","gn","gs",
        "ht","hs","hm","kn","ks","lb","ld","lf","lk","ll","lm","lp","ls","lt","lv","mb","mm",
        "mn","mp","ms","nc","nd","ng","nk","nn","ns","nt","ph","pp","ps","pt","rb","rc","rd",
        "rf","rg","rk","rl","rm","rn","rp","rr","rs","rt","rv","sc","sh","sk","sm","sp","ss",
        "st","th","tt","ts","tz","wl","wn","ws","xt","zz",
    };
    /// <summary>
    /// An ending counts only when at least 3 characters come before it, e.g. "xyzology" (8 minus 5
    /// leaves 3).
    /// </summary>
    public static readonly string[] LongUnknownOkEndings =
    {
        "ian","ians","ist","ists","ism","ness","ment","ments","tion","tions","sion","sions",
        "ful","less","able","ible","ous","ive","ity","ities","ally","ish","hood","ship","ance",
        "ence","ancy","ency","ical","ically","ator","ators","ology",
    };
    private static readonly HashSet<string> NoVowelAllow = new()
    {
        "hmm","hmmm","mm","mmm","mhm","shh","shhh","psst","pst","tsk","brr","grr","zzz",
        "pfft","hmph",
    };
    public static readonly string[] TitleWords =
    {
        "remastered","entertainment","trademark","copyright","rights reserved","all rights",
        "sony","playstation",
    };
    /// <summary>
    /// Merges the dialogue lexicon with the allowed vowel-less interjections into one lookup used
    /// by KnownPlus.
    /// </summary>
    private static readonly HashSet<string> Extra = new HashSet<string>(ExtraKnown).Union(NoVowelAllow).ToHashSet();
    /// <summary>
    /// Vowel-less forms that count as known words: stretched hums, shushes, growls, buzzing, "tsk",
    /// a few acronyms and two-letter-plus-"pd" forms.
    /// </summary>
    private static readonly Re NoVowelOk = new(
        @"^(?:h?m{2,}h?|m?h+m+|s+h+|p?s{2,}t|b+r+|g+r+|z+|pf+t|t?sk(?:tsk)*|hmph|[a-z]?[a-z]pd|cctv|tbd|dlc|rpg|fps)$");
    /// <summary>
    /// Matches a whole line wrapped in (), [], {} or &lt;&gt;, starting with a letter and holding
    /// only letters, apostrophes, spaces and hyphens, with an optional trailing period.
    /// </summary>
    private static readonly Re SoundTagRe = new(@"^[(\[{<][a-z][a-z' -]*[)\]}>]\.?$");
    /// <summary>
    /// Flags ©, ® or ™, any title word on word boundaries, or a 19xx/20xx year followed by a dash
    /// and an optional year, e.g. "2013-2014" or "2019 - 20".
    /// </summary>
    private static readonly Re TitlePattern = new(
        "[©®™]|\\b(?:" + string.Join("|", TitleWords) + @")\b|\b(?:19|20)[0-9]{2}\s*-\s*(?:(?:19|20)?[0-9]{2})?(?![0-9])");

    /// <summary>ASCII consonant BY SHAPE, not a lexicon.</summary>
    private static bool IsConsonant(string c) => c.Length == 1 && "bcdfghjklmnpqrstvwxz".Contains(c[0]);
    private static bool IsLetter(string c) => c != null && TextUtil.IsAsciiLower(c);
    /// <summary>
    /// y counts as a vowel here, so "hymn" has one.
    /// </summary>
    private static bool HasVowel(string s) => Str.Chars(s).Any(c => c.Length == 1 && "aeiouy".Contains(c[0]));
    /// <summary>Parentheticals, narration markers or titles to surface but not count.</summary>
    public static bool SoundTag(string normalized, IReadOnlyList<string> words) =>
        SoundTagRe.Matches(normalized) && words.Count <= SoundTagMaxWords;
    /// <summary>Credit list or rights title rather than dialogue.</summary>
    public static bool TitleLine(string normalized) => TitlePattern.Contains(normalized);

    /// <summary>
    /// Tries the direct lookups first, then the stem in both lexicons; a null stem means the token
    /// is unknown.
    /// </summary>
    private static bool KnownPlus(string token)
    {
        if (Reading.Known(token) || Extra.Contains(token)) return true;
        string s = Reading.Stem(token);
        return s != null && (Extra.Contains(s) || Reading.EnglishWords.Contains(s));
    }

    // ---------------- consonant-cluster shape ----------------
    public static bool BadShape(string word)
    {
        // A leading run of 2+ consonants must match Onsets exactly: "xkcd" fails, "spring" passes
        // via "spr".
        string[] ch = Str.Chars(word);
        int lead = 0;
        while (lead < ch.Length && IsConsonant(ch[lead])) lead++;
        if (lead >= 2 && !Onsets.Contains(string.Concat(ch[..lead])))
            return true;
        // tail stays 0 for an all-consonant word, so such words skip the coda check and face only
        // the onset test.
        int tail = ch.Length;
        while (tail > 0 && IsConsonant(ch[tail - 1])) tail--;
        return tail > 0 && ch.Length - tail >= 2 && !Coda2.Contains(string.Concat(ch[^2..]));
    }

    // ---------------- garbled detection ----------------
    static readonly Re EdgeTrim = new("^[^a-z0-9]+|[^a-z0-9]+$");
    /// <summary>
    /// Reads the possibly empty run of letters at the start of the text after an apostrophe.
    /// </summary>
    static readonly Re LetterRun = new("^[a-z]*");

    /// <summary>
    /// Returns the first untrimmed token that breaks a character rule, or null when all pass.
    /// </summary>
    public static string GarbledToken(IReadOnlyList<string> words, bool twoLetterRule = true)
    {
        foreach (string token in words)
        {
            // Trimming non-alphanumerics at both ends keeps quotes and sentence punctuation from
            // counting; tokens that trim to nothing are skipped.
            string[] chars = Str.Chars(EdgeTrim.Replace(token, ""));
            if (chars.Length == 0) continue;
            int nLett = chars.Count(TextUtil.IsAsciiLower);
            string w = string.Concat(chars);

            // A token with digits is judged only here: fewer than 2 letters passes ("a1"), "3rd"
            // passes via MixedOk, while "b4x" is returned.
            if (chars.Any(TextUtil.IsAsciiDigit))
            {
                if (nLett < MixedMinLetters || MixedOk.Matches(w)) continue;
                return token;
            }
            // Only inner positions are scanned, so a token needs at least 3 characters for these
            // checks.
            if (chars.Length >= 3)
            {
                for (int i = 1; i < chars.Length - 1; i++)
                {
                    string ch = chars[i];
                    if (ch == "'")
                    {
                        // "it's" yields tail "s" and passes; "it'x" yields "x" and is returned.
                        string tail = LetterRun.Find(string.Concat(chars[(i + 1)..]))?[0] ?? "";
                        if (ApostropheTails.Contains(tail)) continue;
                        return token;
                    }
                    // Any other inner symbol between two letters fails, e.g. "wh@t"; listed inner
                    // marks and digits are allowed.
                    if (!IsLetter(ch) && !TextUtil.IsAsciiDigit(ch) && !InnerPunctOk.Contains(ch)
                        && IsLetter(chars[i - 1]) && IsLetter(chars[i + 1]))
                    {
                        // Dotted initialisms pass when every dot-separated piece is one character,
                        // e.g. "u.s.a" after trimming.
                        if (ch == "." && w.Split('.').All(p => Str.Count(p) == 1)) continue;
                        return token;
                    }
                }
            }
            // "qa" is returned (two letters, a vowel, not listed); "xz" has no vowel and passes
            // here.
            if (twoLetterRule && nLett == 2 && chars.Length == 2 && HasVowel(w) && !ShortWords.Contains(w))
                return token;
        }
        return null;
    }

    public static bool Garbled(string normalized, IReadOnlyList<string> words)
    {
        if (GarbledToken(words) != null) return true;
        return GarbledWords(normalized);
    }
    public static bool GarbledLenient(string normalized, IReadOnlyList<string> words)
    {
        if (GarbledToken(words, twoLetterRule: false) != null) return true;
        return GarbledWords(normalized);
    }

    /// <summary>
    /// Strong signals return at once; otherwise the line is garbled only by a low known ratio.
    /// </summary>
    private static bool GarbledWords(string normalized)
    {
        int known = 0, unknown = 0;
        foreach (string t in Reading.WordTokens(normalized))
        {
            // Known and allowed vowel-less tokens raise the known count and skip the shape checks.
            if (KnownPlus(t) || NoVowelOk.Matches(t)) { known++; continue; }
            if (t.Length >= NoVowelUnknownMinLetters && !HasVowel(t) && !NoVowelOk.Matches(t)) return true;
            if (BadShape(t)) return true;
            // Short unknown tokens that pass the shape checks affect neither count.
            if (t.Length >= LongUnknownMinLetters)
            {
                bool ok = LongUnknownOkEndings.Any(e => t.Length - e.Length >= 3 && t.EndsWith(e, StringComparison.Ordinal));
                if (!ok) unknown++;
            }
        }
        int seen = known + unknown;
        // At least 2 scored tokens are needed; with fewer, the ratio is never applied.
        if (seen >= StrictMinWords) return (double)known / seen < StrictMinKnownRatio;
        return false;
    }

    /// <summary>
    /// Public form of the word-level test GarbledWords uses to count a token as known.
    /// </summary>
    public static bool Known(string token) => KnownPlus(token) || NoVowelOk.Matches(token);
}
