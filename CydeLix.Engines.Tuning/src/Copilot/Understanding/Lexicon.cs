using System.Text.RegularExpressions;
using CydeLix.Engines.Tuning.Copilot.Knowledge;

namespace CydeLix.Engines.Tuning.Copilot.Understanding;

/// <summary>
/// The words the Copilot understands, for spelling correction: the vocabulary is every word its
/// intents and guides are written in, plus the names of the processes running now. A token that
/// is a common English word, a number or short is left alone; anything else close to exactly one
/// known word (one edit for short words, two for long ones) is corrected to it.
/// </summary>
public sealed class Lexicon
{
    private static Lexicon? _default;
    /// <summary>The shared vocabulary, for callers that have no lexicon of their own.</summary>
    public static Lexicon Default => _default ??= new Lexicon();

    private static readonly Regex Word = new(@"[a-z][a-z'\-]{2,}", RegexOptions.Compiled);
    private static HashSet<string>? _vocabulary;
    private volatile string[] _live = [];

    /// <summary>Everything the intents and guides are phrased in (slot names and regex syntax excluded).</summary>
    private static HashSet<string> Vocabulary => _vocabulary ??= Build();

    private static HashSet<string> Build()
    {
        var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void add(string s)
        {
            // {slot} names are regex placeholders, not words a person types.
            var text = Regex.Replace(s.ToLowerInvariant(), @"\{[^}]*\}", " ");
            foreach (Match m in Word.Matches(text)) words.Add(m.Value.Trim('\'', '-'));
        }
        foreach (var i in Intents.All)
        {
            foreach (var p in i.Phrases) add(p);
            foreach (var k in i.Keywords) add(k);
        }
        foreach (var t in Topics.All) add(t.Title);
        return words;
    }

    /// <summary>The running processes' names (normalized, lower case), newest list wins.</summary>
    public IReadOnlyCollection<string> LiveProcesses => _live;

    public void SetLiveProcesses(IEnumerable<string>? names) =>
        _live = (names ?? [])
            .Select(n => Gaming.ProcessGuard.Normalize(n).ToLowerInvariant())
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    public bool Contains(string word) => Vocabulary.Contains(word);

    /// <summary>
    /// The running process a token names: the exact name, or for a token of five letters or more
    /// the one name a single edit away. Null when none, or when the token is an ordinary word.
    /// </summary>
    public string? NearestProcess(string token)
    {
        var t = Gaming.ProcessGuard.Normalize(token).ToLowerInvariant();
        var live = _live;
        if (live.Contains(t)) return t;
        if (t.Length < 5 || IsCommonWord(t) || Vocabulary.Contains(t)) return null;
        var near = live.Where(n => Math.Abs(n.Length - t.Length) <= 1 && Distance(n, t) <= 1).Take(2).ToList();
        return near.Count == 1 ? near[0] : null;
    }

    /// <summary>Corrects every token it can and lists what it changed, as (from, to) pairs.</summary>
    public (string[] Tokens, List<(string From, string To)> Corrections) CorrectAll(IReadOnlyList<string> tokens)
    {
        var result = new string[tokens.Count];
        var corrections = new List<(string From, string To)>();
        for (int i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i];
            var fixedWord = Correct(t);
            result[i] = fixedWord;
            if (!fixedWord.Equals(t, StringComparison.Ordinal)) corrections.Add((t, fixedWord));
        }
        return (result, corrections);
    }

    private string Correct(string token)
    {
        var t = token.ToLowerInvariant();
        if (t.Length < 4 || !t.All(c => c is >= 'a' and <= 'z')) return token;
        if (IsCommonWord(t) || Vocabulary.Contains(t) || _live.Contains(t)) return token;
        int max = t.Length >= 7 ? 2 : 1;
        string? best = null;
        int bestDistance = int.MaxValue;
        bool tie = false;
        foreach (var w in Vocabulary)
        {
            if (Math.Abs(w.Length - t.Length) > max || w[0] != t[0] && max == 1) continue;
            var d = Distance(w, t);
            if (d > max) continue;
            if (d < bestDistance) { best = w; bestDistance = d; tie = false; }
            else if (d == bestDistance && !w.Equals(best, StringComparison.Ordinal)) tie = true;
        }
        // Two equally near words means the typo is ambiguous; guessing would change the question.
        return best is not null && !tie ? best : token;
    }

    /// <summary>Edit distance counting a swap of two neighbours as one edit ("memroy" → "memory").</summary>
    private static int Distance(string a, string b)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
            }
        return d[a.Length, b.Length];
    }

    /// <summary>Everyday English the vocabulary need not contain, so it is never "corrected".</summary>
    public static bool IsCommonWord(string word) => Common.Contains(word);

    private static readonly HashSet<string> Common = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "are", "but", "not", "you", "all", "any", "can", "had", "her", "was", "one", "our",
        "out", "has", "him", "his", "how", "man", "new", "now", "old", "see", "two", "way", "who", "did", "its",
        "let", "put", "say", "she", "too", "use", "why", "yes", "yet", "got", "get", "may", "off", "own", "per",
        "able", "about", "above", "after", "again", "against", "almost", "alone", "along", "already", "also",
        "although", "always", "among", "another", "anybody", "anyone", "anything", "anyway", "around", "asked",
        "away", "back", "because", "been", "before", "being", "below", "best", "better", "between", "both",
        "bring", "came", "cannot", "come", "could", "couldn", "didn", "does", "doesn", "doing", "done", "down",
        "during", "each", "either", "else", "enough", "even", "ever", "every", "everyone", "everything",
        "exactly", "fine", "first", "found", "from", "gave", "give", "given", "goes", "going", "gone", "good",
        "great", "guess", "have", "haven", "having", "hello", "here", "hers", "into", "isn", "just", "keep",
        "kind", "knew", "know", "last", "later", "least", "less", "like", "little", "long", "look", "lots",
        "made", "make", "many", "maybe", "mean", "means", "might", "mine", "more", "most", "much", "must",
        "myself", "need", "needs", "never", "next", "nice", "nothing", "okay", "once", "only", "other",
        "others", "over", "please", "pretty", "quite", "rather", "really", "right", "said", "same", "says",
        "seem", "seems", "should", "shouldn", "show", "since", "some", "someone", "something", "sometimes",
        "soon", "sorry", "still", "such", "sure", "take", "tell", "than", "thank", "thanks", "that", "their",
        "them", "then", "there", "these", "they", "thing", "things", "think", "this", "those", "though",
        "through", "time", "today", "together", "told", "took", "under", "until", "upon", "used", "very",
        "want", "wanted", "wants", "wasn", "well", "went", "were", "what", "whatever", "when", "where",
        "whether", "which", "while", "whole", "whose", "will", "with", "without", "won", "work", "works",
        "would", "wouldn", "yeah", "year", "years", "your", "yours", "yourself", "week", "weeks", "month",
        "months", "days", "hour", "hours", "minute", "minutes", "second", "seconds", "yesterday", "tomorrow",
        "morning", "evening", "night", "hey", "hi", "bye", "cool", "great", "awesome", "weird", "strange",
        "help", "thing", "stuff", "lot", "bit", "try", "tried", "trying", "start", "started", "stop", "stopped",
        "open", "close", "closed", "read", "write", "call", "called", "name", "named", "find", "found",
    };
}
