using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace CydeLix.Engines.Tuning.Copilot.Understanding;

/// <summary>
/// Build-time-equivalent compiler turning mini-language intent phrases
/// into C# regexes. Slots compile to non-capturing alternations.
/// </summary>
public static class PhraseCompiler
{
    /// <summary>
    /// Keyed by the raw template, or by "kw:" plus the keyword for Keyword(), so the two key spaces
    /// never collide. Concurrent GetOrAdd may run Build twice for one key, but only one regex is
    /// kept.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> Cache = new(StringComparer.Ordinal);

    /// <summary>Compile a full DSL phrase template into a word-bounded, case-insensitive regex
    /// (anchors ^ and $, [optional], {slot} groups).</summary>
    public static Regex Compile(string template)
        => Cache.GetOrAdd(template, Build);

    // ----- DSL phrase → regex -------------------------------------------------

    private static Regex Build(string template)
    {
        // Split into atoms at top level, tracking group depth.
        var parts = new List<(string RegexPart, bool Optional)>();
        bool anchorStart = false, anchorEnd = false;

        foreach (var raw in SplitTopLevel(template))
        {
            var tok = raw;
            if (tok == "^") { anchorStart = true; continue; }
            if (tok == "$") { anchorEnd = true; continue; }
            // A token may carry a start/end anchor glued to it: "^[tell…]" is one atom.
            if (tok.StartsWith("^")) { anchorStart = true; tok = tok[1..]; }
            // A trailing "\$" is an escaped literal dollar and stays in the token; only a bare
            // trailing "$" anchors the end.
            if (tok.EndsWith("$") && !tok.EndsWith("\\$")) { anchorEnd = true; tok = tok[..^1]; }
            if (tok.Length == 0) continue;
            // Only a token wrapped whole in brackets is an optional atom; a bracket inside a
            // token, as in "gpu[s]", is left for Literal to handle.
            if (tok.StartsWith("[") && tok.EndsWith("]"))
                parts.Add((Optional(tok[1..^1]), true));
            else
                parts.Add((Inner(tok), false));
        }

        var sb = new StringBuilder();
        // Without a start anchor, a lookbehind forces a word boundary so "gpu" does not match
        // inside "egpu"; with an anchor, leading whitespace is allowed.
        sb.Append(anchorStart ? @"^\s*" : @"(?<![\w])");

        bool first = true;
        foreach (var (body, opt) in parts)
        {
            // Optional atoms carry their own separator inside the optional group, so a missing
            // optional leaves no dangling \s+ to match.
            if (opt)
            {
                // Optionals eat adjacent separators either way:
                //   leading   [taskbar ] ≡ (taskbar\s+)?cleaner
                //   inner/trail   gpu [scheduling] ≡ gpu(\s+scheduling)?
                sb.Append(first ? $@"(?:{body}\s+)?" : $@"(?:\s+{body})?");
            }
            else
            {
                if (!first) sb.Append(@"\s+");
                sb.Append(body);
            }
            // "first" stays true until a required atom is placed, so optionals before it all use
            // the leading form (body\s+)? and the first required atom gets no separator.
            if (!opt) first = false;
        }

        // Mirrors the start: the end anchor allows trailing whitespace, otherwise a lookahead
        // stops the match from ending mid-word.
        sb.Append(anchorEnd ? @"\s*$" : @"(?![\w])");
        // Every phrase is matched case-insensitively with culture-invariant casing, so results do
        // not change with the user's locale.
        return new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>Split a phrase into top-level atoms, respecting (...), [...] and {...}.</summary>
    private static IEnumerable<string> SplitTopLevel(string template)
    {
        int depth = 0;
        var cur = new StringBuilder();
        foreach (char c in template)
        {
            // Depth only counts nesting; mismatched brackets may push it negative, and then spaces
            // inside are kept instead of splitting.
            if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') depth--;

            // Only spaces at depth 0 split atoms, so "(disk cleanup|cleaner)" and "[my pc]" stay
            // whole. Runs of spaces yield no empty atoms.
            if (c == ' ' && depth == 0)
            {
                if (cur.Length > 0) { yield return cur.ToString(); cur.Clear(); }
            }
            else cur.Append(c);
        }
        if (cur.Length > 0) yield return cur.ToString();
    }

    /// <summary>
    /// A bare alternation inside an optional, as in "[a|b]", is wrapped in parens so the "|" is
    /// scoped to the group and not to the whole regex.
    /// </summary>
    private static string Optional(string inner)
        => inner.Contains('|') && !inner.StartsWith("(") ? Inner("(" + inner + ")") : Inner(inner);

    // ----- Single inner token → fragment -------------------------------------

    // Slot name → non-capturing regex alternation.
    private static readonly Dictionary<string, string> Slots = new(StringComparer.Ordinal)
    {
        // Drive targets for "analyze/open space on my <x> drive".
        ["drive"]    = @"(?:[a-z]:|(?:the\s+|my\s+)?(?:[a-z]|system|windows|boot|main|primary|os|ssd|hdd|nvme|external|usb|hard)\s+(?:drive|disk|partition|volume)|drive\s+[a-z]|my\s+(?:ssd|hdd|nvme)|hard\s+(?:drive|disk))",
        // Process names: letter-initial, dotted (svchost.exe), not a pure verb/function word.
        // Process names: one or two general words (dotted / underscored / CamelCase /
        // short tokens allowed) but never a function word. This is what lets
        // "restart discord", "kill game bar" and "stop discord" extract.
        ["process"]  = @"(?!(?:using|eating|hogging|taking|the|my|a|an|is|are|it|this|that|there|in|on|up|so|much|running|open|doing|going|for|to|with|all|some|any|your|our|his|her|its|not|no|yes|and|or|but|of|at|by|from|about|into|over|under|now|here|what|why|how|when|who|which|do|does|did|can|could|should|would|will|have|has|had|be|been|being|get|got|make|made|use|used|see|know|think|want|need|like|just|only|very|really|too|also|still|even|ever|never|always|again|meaning|point|way|reason|best|good|bad|new|old|wrong|right|thing|things|one|ones|stuff|vault|quarantine|junk|cache|caches|checkup|analysis|scan|tier|tiers|restore|boost|profile|profiles|shader|shaders|undo|journal|log|logs|bin|first|second|third|last|top|bottom|number|step|memory|ram|cpu|gpu|disk|drive|space|startup|manager|monitor|jalvarex|windows|defender|missing|rest|gap|other|remaining|percent)\b)[a-z][\w.\-]{1,40}(?:\s+(?!(?:is|are|using|eating|hogging|taking|running|open|safe|a|the|my|of|to|for|in|on)\b)[a-z][\w.\-]{1,20}){0,2}",
        // Sizes: "50MB", "50 mb", "1.5 GB", "100 KB".
        ["size"]     = @"\d+(?:[.,]\d+)?\s*(?:tb|gb|mb|kb)",
        ["n"]        = @"\d{1,3}",
        ["any"]      = @".{0,40}?",
        ["w"]        = @"[\w.\-]+",
        // Resource names: maps to performance.hog with topic in the description.
        ["resource"] = @"(?:cpu|processor|memory|ram|disk|drive|gpu|graphics\s+card|video\s+card|vram|network)",
        // Folder references for file-find intents.
        ["folder"]   = @"(?:downloads?|desktop|pictures|photos|images|documents|docs|videos|movies|music|appdata|roaming|program\s+files|windowsapps|onedrive|temp|temporary\s+files)(?:\s+folder)?",
        // Time phrases for "older than 60 days".
        ["time"]     = @"(?:\d+\s+(?:days?|weeks?|months?|years?)|a\s+(?:day|week|month|year)|last\s+(?:week|month|year)|yesterday|today)",
        // App page names.
        ["page"]     = @"(?:dashboard|processes|drives|analyzer|space\s+analyzer|treemap|sunburst|cleaner|duplicates|hunter|large\s+and\s+old|large\s+&\s+old|startup|services|services\s+and\s+tasks|services\s+&\s+tasks|debloat|gaming|optimize|ssd\s+and\s+hdd|ssd\s+&\s+hdd|profiles|reports|vault|vault\s+and\s+undo|vault\s+&\s+undo|copilot|settings)",
        // Named game for "tweak for <game>" / "clear cache for <game>".
        ["game"]     = @"(?:valorant|fortnite|minecraft|warzone|apex|csgo|cs2|overwatch|roblox|league|league\s+of\s+legends|gta|elden\s+ring|cyberpunk|rust|dota|pubg|destiny|starfield|baldur|helldivers|tarkov|rocket\s+league|call\s+of\s+duty|cod)",
        // Cleanup category names for scoped cache/temp/log tips.
        ["category"] = @"(?:browser\s+caches?|chrome\s+cache|edge\s+cache|firefox\s+cache|temp\s+files|temporary\s+files|temp|recycle\s+bin|recycling\s+bin|thumbnails?|thumbnail\s+cache|icon\s+cache|windows\s+update\s+(?:cache|downloads|files)|update\s+cache|delivery\s+optimization|windows\.old|windows\s+old|previous\s+windows\s+installation|logs?|log\s+files|crash\s+dumps?|memory\s+dumps?|minidumps?|error\s+reports?|shader\s+caches?|shaders|installers?|old\s+installers|leftover\s+installers|orphaned\s+(?:folders|entries|programs)|leftovers|prefetch|component\s+store|winsxs|discord\s+cache|spotify\s+cache|teams\s+cache|dev\s+caches|developer\s+caches|package\s+caches|npm\s+cache|npm|pip\s+cache|pip|nuget\s+cache|nuget|node_modules|cookies|browsing\s+history|browser\s+history|pagefile|page\s+file|pagefile\.sys|hiberfil|hiberfil\.sys|hibernation\s+file|windowsapps|system32|program\s+files|downloads|desktop|pictures|documents|videos|music|appdata)",
    };

    private static string Inner(string token)
    {
        // Slot
        if (token.StartsWith("{") && token.EndsWith("}") && token.IndexOf('}') == token.Length - 1)
        {
            string name = token[1..^1];
            // Resolution order for {x}: a named slot, else the literal word —
            // never a catch-all any-regex, which would greedily swallow every
            // remaining token and produce nonsense matches.
            if (Slots.TryGetValue(name, out var dsl)) return dsl;
            // An unknown slot name compiles to the escaped literal word, so "{foo}" matches only
            // "foo".
            return Regex.Escape(name);
        }
        // Group (a|b|c)
        if (token.StartsWith("("))
        {
            int close = MatchingParen(token, 0);
            // With unbalanced parens, fall back to the last ')' so a malformed group still
            // compiles and the call does not throw.
            if (close < 0) close = token.LastIndexOf(')');
            string suffix = close >= 0 && close < token.Length - 1 ? token[(close + 1)..] : "";
            // A single *, ? or + after the group is applied as a quantifier to it. Any other
            // trailing text, as in "(re)start", makes Literal handle the whole token character by
            // character.
            bool suffixed = suffix.Length == 1 && !(suffix == "*" || suffix == "?" || suffix == "+") || suffix.Length > 1;
            if (suffixed) return Literal(token); // handled char-wise by Literal()
            // Empty alternatives are dropped, so "(a||b)" becomes (?:a|b) and never an empty
            // branch that matches everything.
            var alts = SplitAlternatives(close > 0 ? token[1..close] : token.Trim('(', ')'))
                .Select(Literal).Where(a => a.Length > 0);
            return "(?:" + string.Join("|", alts) + ")" + suffix;
        }
        return Literal(token);
    }

    private static IEnumerable<string> SplitAlternatives(string body)
    {
        int depth = 0;
        var cur = new StringBuilder();
        foreach (char c in body)
        {
            if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') depth--;
            // Only "|" at depth 0 splits, so in "a(b|c)|d" the inner bar stays inside its
            // alternative.
            if (c == '|' && depth == 0) { yield return cur.ToString(); cur.Clear(); }
            else cur.Append(c);
        }
        // Always yields the last part, even when it is empty; callers drop empty ones.
        yield return cur.ToString();
    }

    /// <summary>Literal text: spaces/underscores → \s+, regex meta chars escaped, inline groups/optionals honored.</summary>
    private static string Literal(string text)
    {
        var sb = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c == '{')
            {
                int close = text.IndexOf('}', i);
                // A '{' with no closing '}' falls through and is escaped as a literal character.
                if (close > i) { sb.Append(Inner(text[i..(close + 1)])); i = close + 1; continue; }
            }
            if (c == '(')
            {
                // Find matching ')' by counting nesting — "(a(b)|c)" must close
                // at the final paren, not the inner one.
                int close = MatchingParen(text, i);
                if (close > i)
                {
                    // Only one quantifier character after ')' is taken; the group with its
                    // quantifier goes back through Inner.
                    bool quant = close + 1 < text.Length && (text[close + 1] is '*' or '+' or '?');
                    string suffix = quant ? text[(close + 1)].ToString() : "";
                    sb.Append(Inner(text[i..(close + 1)] + suffix));
                    i = close + 1 + suffix.Length;
                    continue;
                }
            }
            if (c == '[')
            {
                int close = text.IndexOf(']', i);
                // An inline optional takes its leading whitespace inside itself, e.g. "gpu[
                // scheduling]" gives gpu(?:\s*\s+scheduling)?.
                if (close > i) { sb.Append($@"(?:\s*{Inner(text[(i + 1)..close])})?"); i = close + 1; continue; }
            }
            if (c == ' ' || c == '_')
            {
                // Collapse a contiguous run of space/underscore into one separator
                // (" _ " ≡ single space; "gpu_scheduling" has a lone underscore run).
                while (i < text.Length && (text[i] == ' ' || text[i] == '_')) i++;
                sb.Append(@"\s+");
                continue;
            }
            // A backslash escapes the next character literally. A trailing lone backslash is
            // escaped as itself by the line below.
            if (c == '\\' && i + 1 < text.Length) { sb.Append(Regex.Escape(text[i + 1].ToString())); i += 2; continue; }
            sb.Append(Regex.Escape(c.ToString()));
            i++;
        }
        return sb.ToString();
    }

    private static int MatchingParen(string s, int open)
    {
        int depth = 0;
        for (int i = open; i < s.Length; i++)
        {
            if (s[i] == '(') depth++;
            else if (s[i] == ')') { depth--; if (depth == 0) return i; }
        }
        return -1;
    }

    /// <summary>Keyword:weight → word-bounded regex.</summary>
    public static (Regex Regex, double Weight) Keyword(string entry)
    {
        // LastIndexOf lets the word contain colons; only the final ":number" is read as the
        // weight. For "drive c:1.5" the weight is 1.5.
        int colon = entry.LastIndexOf(':');
        double weight = 1.0;
        string word = entry;
        // colon > 0 means an entry that starts with ':' is taken as a word with weight 1.0.
        // Parsing uses the invariant culture, so "1.5" means 1.5 in every locale.
        if (colon > 0 && double.TryParse(entry[(colon + 1)..], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double w))
        {
            weight = w;
            word = entry[..colon];
        }
        // The key leaves out the weight, so entries with the same word and different weights share
        // one regex.
        string key = "kw:" + word;
        var re = Cache.GetOrAdd(key, _ =>
        {
            string body = word.Contains('(') || word.Contains('|')
                ? Literal(word)
                : Literal(word.Trim());
            // Bare nouns absorb simple plural "s"/"es" ("cache"→"caches",
            // "vault"→"vaults") since intent vocab is singular-first.
            if (!word.Contains('(') && !word.Contains('|') && word.Length > 0 && char.IsLetter(word[^1])) body += "(?:s|es)?";
            return new Regex(@"(?<![\w])" + body + @"(?![\w])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        });
        return (re, weight);
    }
}
