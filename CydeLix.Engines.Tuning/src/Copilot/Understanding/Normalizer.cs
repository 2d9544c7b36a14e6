using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CydeLix.Engines.Tuning.Copilot.Understanding;

/// <summary>Turns messy human typing into something the parser can read.</summary>
public static class Normalizer
{
    // Built once; every regex is culture-invariant and case-insensitive because the input has already been folded to lower case.
    private static Regex Rx(string p) => new(p, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Rules run top to bottom, each on the previous output, so specific forms must come before the
    /// generic suffixes. If "n't" ran first, "won't" would become "wo not" and "can't" "ca not".
    /// </summary>
    private static readonly (Regex Re, string Repl)[] Contractions =
    {
        ( Rx(@"\bwon't\b"), "will not" ),    ( Rx(@"\bcan't\b"), "can not" ),       ( Rx(@"\bcannot\b"), "can not" ),
        ( Rx(@"\bshan't\b"), "shall not" ),  ( Rx(@"\bain't\b"), "is not" ),        ( Rx(@"\blet's\b"), "let us" ),
        ( Rx(@"\bi'm\b"), "i am" ),          ( Rx(@"\bit's\b"), "it is" ),          ( Rx(@"\bthat's\b"), "that is" ),
        ( Rx(@"\bwhat's\b"), "what is" ),    ( Rx(@"\bwhere's\b"), "where is" ),    ( Rx(@"\bwho's\b"), "who is" ),
        ( Rx(@"\bhow's\b"), "how is" ),      ( Rx(@"\bthere's\b"), "there is" ),    ( Rx(@"\bhere's\b"), "here is" ),
        ( Rx(@"\bwhen's\b"), "when is" ),    ( Rx(@"\bhe's\b"), "he is" ),          ( Rx(@"\bshe's\b"), "she is" ),
        ( Rx(@"\bwhy's\b"), "why is" ),      ( Rx(@"\bpc's\b"), "pc is" ),
        ( Rx(@"\bcomputer's\b"), "computer is" ), ( Rx(@"\blaptop's\b"), "laptop is" ), ( Rx(@"\bdrive's\b"), "drive is" ),
        ( Rx(@"n't\b"), " not" ),            ( Rx(@"'re\b"), " are" ),              ( Rx(@"'ve\b"), " have" ),
        ( Rx(@"'ll\b"), " will" ),            ( Rx(@"'d\b"), " would" ),
        // Spoken slang collapsed to their written form so one phrasing covers all of them.
        ( Rx(@"\bgonna\b"), "going to" ),     ( Rx(@"\bwanna\b"), "want to" ),       ( Rx(@"\bgotta\b"), "got to" ),
        ( Rx(@"\bkinda\b"), "kind of" ),      ( Rx(@"\bpls\b|\bplz\b"), "please" ),  ( Rx(@"\bu\b"), "you" ),
        ( Rx(@"\bur\b"), "your" ),            ( Rx(@"\br\b"), "are" ),
        ( Rx(@"\bthx\b|\bty\b|\bthnx\b"), "thanks" ), ( Rx(@"\bidk\b"), "i do not know" ),
        ( Rx(@"\bw/\B"), "with " ),           ( Rx(@"\bb/c\b|\bcuz\b|\bcos\b"), "because" ), ( Rx(@"\btho\b"), "though" ),
        // Contractions typed without the apostrophe.
        ( Rx(@"\bwhats\b"), "what is" ),      ( Rx(@"\bhows\b"), "how is" ),         ( Rx(@"\bwheres\b"), "where is" ),
        ( Rx(@"\bim\b"), "i am" ),            ( Rx(@"\bive\b"), "i have" ),
        ( Rx(@"\bdont\b"), "do not" ),        ( Rx(@"\bcant\b"), "can not" ),        ( Rx(@"\bisnt\b"), "is not" ),
        ( Rx(@"\bdoesnt\b"), "does not" ),    ( Rx(@"\bwont\b"), "will not" ),       ( Rx(@"\bdidnt\b"), "did not" ),
        ( Rx(@"\bwasnt\b"), "was not" ),      ( Rx(@"\bshouldnt\b"), "should not" ), ( Rx(@"\bcouldnt\b"), "could not" ),
        ( Rx(@"\bwouldnt\b"), "would not" ),  ( Rx(@"\bhavent\b"), "have not" ),     ( Rx(@"\barent\b"), "are not" ),
        ( Rx(@"\bthats\b"), "that is" ),      ( Rx(@"'s\b"), "" )                    // generic possessive apostrophe → drop (must run LAST so the specific forms above match first)
    };

    // Splits "256gb" / "50 gigs" into a number and one canonical unit, so every engine sees the same spelling.
    private static readonly Regex UnitGlue = Rx(@"(\d)\s*(tb|gb|mb|kb|gigs?|gigabytes?|megs?|megabytes?|terabytes?|kilobytes?|%|°c|°|c\b)(?=\s|$|[.,;!?])");
    private static readonly Regex Curly = Rx(@"[‘’‚‛]");
    private static readonly Regex DoubleQuotes = Rx("[“”„‟\"]");
    private static readonly Regex Dashes = Rx(@"[–—‒―]");
    /// <summary>
    /// This strips apostrophes too, so it must run after the contraction rules, which need them.
    /// </summary>
    private static readonly Regex Noise = Rx(@"[!?,;()\[\]{}<>*#=+~^|`'\""“”‘’„]");
    // A full stop ENDS a sentence ("check temps. what is up with the pc"), but "50.4" and "co.uk" keep theirs. So a dot only survives when a character follows it.
    private static readonly Regex TrailingDots = Rx(@"(?<=[a-z0-9%])\.(?=\s|$)");
    // A lone colon ("temps: now") is dropped, while a drive letter such as "c:" keeps its colon.
    private static readonly Regex LoneColons = Rx(@"(?<![a-z])\s*:\s*|(?<=[a-z]{2,}):(?=\s|$)");
    private static readonly Regex Spaces = Rx(@"\s+");
    /// <summary>
    /// Not case-insensitive, which is fine because the input is already lower case. It joins three
    /// or more underscore-separated words, e.g. "irql_not_less" → "irqlnotless". It leaves them
    /// alone when a dot, word character or path separator touches either side, so file names and
    /// paths keep their underscores.
    /// </summary>
    private static readonly Regex StopCodeUnderscores = new(@"(?<![\w.])[a-z]+(?:_[a-z]+){2,}(?![\w.\/\\])", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// "helllo" → "hello": any run of three or more of the same letter is cut back to two.
    /// </summary>
    private static readonly Regex Repeats = Rx(@"([a-z])\1{2,}"); // "helllo" / "heeelp" — at least a triple. A DOUBLE letter is ordinary English ("full", "speed", "issue", "apps") and must never be touched.

    /// <summary>Lower-cases, strips punctuation, expands contractions and slang, and separates unit spellings. Input is never trusted: it is clamped and folded first.</summary>
    public static string Normalize(string text)
    {
        // Null, empty and whitespace-only input all give "", never null.
        if (string.IsNullOrWhiteSpace(text)) return "";
        var s = text.Trim();
        // The cap applies after trimming and before NFKC, which can lengthen the text, so the
        // result may slightly exceed 600.
        if (s.Length > 600) s = s[..600];
        s = s.Normalize(NormalizationForm.FormKC).ToLowerInvariant(); // folds full-width digits and ligatures

        // Curly apostrophes become ASCII first so "it’s" matches the contraction rules. Double
        // quotes and dashes become spaces.
        s = Curly.Replace(s, "'"); s = DoubleQuotes.Replace(s, " "); s = Dashes.Replace(s, " ");
        foreach (var (re, rep) in Contractions) s = re.Replace(s, rep);
        // This runs after contractions and before Noise strips punctuation, because the lookahead
        // needs the trailing punctuation. For example "256gb" → "256 gb", "50 gigs" → "50 gb",
        // "40c." → "40 °c.".
        s = UnitGlue.Replace(s, m => m.Groups[1].Value + " " + NormalizeUnit(m.Groups[2].Value));
        s = Noise.Replace(s, " ");
        // This must follow UnitGlue, because "%" is in the lookbehind and "50%." depends on it.
        s = TrailingDots.Replace(s, " ");
        s = LoneColons.Replace(s, " ");
        s = StopCodeUnderscores.Replace(s, m => m.Value.Replace("_", ""));
        // This runs last so the earlier patterns see the original spelling.
        s = Repeats.Replace(s, "$1$1");

        // Every replacement above inserts spaces, so runs are collapsed here to single spaces.
        // That lets Tokenize split on one space.
        return Spaces.Replace(s, " ").Trim();
    }

    /// <summary>Collapses the many spellings of each unit (gigs / megabytes / gb) into one canonical form the rest of the code compares against.</summary>
    private static string NormalizeUnit(string u) => u.ToLowerInvariant() switch
    {
        "gig" or "gigs" or "gigabyte" or "gigabytes" => "gb",
        "meg" or "megs" or "megabyte" or "megabytes" => "mb",
        "terabyte" or "terabytes" => "tb", "kilobyte" or "kilobytes" => "kb",
        "°c" or "c" or "°" => "°c",
        var x => x.ToLowerInvariant()
    };

    /// <summary>Splits normalized text into the tokens the parser works from.</summary>
    public static string[] Tokenize(string normalized) =>
        normalized.Length == 0 ? Array.Empty<string>() : normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The first character must be a digit, so ".5" and "-3" are not numbers. A comma is read as a
    /// decimal point: "1,5" → 1.5.
    /// </summary>
    public static bool IsNumber(string token) =>
        token.Length > 0 && char.IsDigit(token[0]) && double.TryParse(token.Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out _);
    /// <summary>
    /// Exactly a letter plus a colon, e.g. "c:". "c:\" fails the length check.
    /// </summary>
    public static bool IsDriveToken(string token) => token.Length == 2 && char.IsLetter(token[0]) && token[1] == ':';
    public static bool IsPathToken(string token) => token.Contains('\\') || token.Contains('/');
    /// <summary>
    /// "50.4" is a number, not a file, while "co.uk" and "setup.exe" count as files.
    /// </summary>
    public static bool IsFileToken(string token) => token.Contains('.') && !IsNumber(token);
}
