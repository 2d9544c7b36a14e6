using System.Text.RegularExpressions;

namespace CydeLix.Engines.Tuning.Copilot.Understanding;

/// <summary>
/// Phrase + keyword engine over the Intents corpus. Scores every intent
/// against normalized text and picks the best, deterministically.
///
///   score = 3 × matched phrases (regex)          capped at 2 → max 6
///         + Σ matched keyword weights
///         − Σ matched negative weights
///         + 1.5 × entity boosts (applies only if base score ≥ 1)
///         × 0.5 if a required entity is missing
/// </summary>
public sealed partial class IntentScorer
{
    public const double PhraseWeight = 3.0;
    public const int MaxPhrasesCounted = 2; // 6 max
    public const double EntityBoost = 1.5;
    public const double ClarifyMargin = 0.15;

    private readonly IReadOnlyList<IntentDef> _intents;
    /// <summary>
    /// Keyed by intent Id, so when two intents share an Id the later one's compiled patterns
    /// replace the earlier's.
    /// </summary>
    private readonly Dictionary<string, (Regex[] Phrases, (Regex Re, double W)[] Keywords, (Regex Re, double W)[] Negatives)> _compiled
        = new(StringComparer.Ordinal);

    public IntentScorer(IReadOnlyList<IntentDef>? intents = null)
    {
        _intents = intents ?? Intents.All;
        foreach (var i in _intents)
            _compiled[i.Id] = (
                i.Phrases.Select(PhraseCompiler.Compile).ToArray(),
                i.Keywords.Select(PhraseCompiler.Keyword).ToArray(),
                i.Negatives.Select(PhraseCompiler.Keyword).ToArray());
    }

    public IReadOnlyList<IntentDef> Intents_ => _intents;

    /// <summary>Base score + entity adjustments for one intent.</summary>
    public IntentCandidate Score(IntentDef intent, string text, Entities entities)
    {
        var (phrases, keywords, negatives) = _compiled[intent.Id];
        var matched = new List<string>();

        int phraseHits = 0;
        foreach (var re in phrases)
        {
            if (re.IsMatch(text))
            {
                phraseHits++;
                // Labels are capped at 6 here, but phraseHits stops at MaxPhrasesCounted before
                // that.
                if (matched.Count < 6) matched.Add("phrase");
                // Stop at the cap: at most 2 × 3 = 6 points come from phrases.
                if (phraseHits >= MaxPhrasesCounted) break;
            }
        }
        double score = phraseHits * PhraseWeight;

        foreach (var (re, w) in keywords)
        {
            // Long keyword patterns are logged as "kw" to keep the matched list short.
            if (re.IsMatch(text)) { score += w; matched.Add(re.ToString().Length > 30 ? "kw" : re.ToString()); }
        }
        foreach (var (re, w) in negatives)
        {
            if (re.IsMatch(text)) score -= w;
        }

        // Boosts are gated on the score before any boost, so entities alone cannot lift an intent
        // with no text evidence.
        double baseScore = score;
        foreach (var b in intent.EntityBoosts)
        {
            if (baseScore >= 1.0 && Has(entities, b)) score += EntityBoost;
        }
        foreach (var r in intent.RequiredEntities)
        {
            // Each missing required entity halves the score; two missing entities leave a quarter.
            if (!Has(entities, r)) score *= 0.5;
        }

        // Negatives can push the score below zero, so it is clamped to 0; Rank then drops the
        // intent.
        return new IntentCandidate(intent, Math.Round(Math.Max(0, score), 3), matched);
    }

    /// <summary>All intents with base score > 0, best first. Deterministic tie-break:
    /// Score desc, Family=="knowledge" last (a concrete skill beats conceptual prose
    /// at equal score), Manifest.IntentDefs declaration order.</summary>
    public IReadOnlyList<IntentCandidate> Rank(string text, Entities entities) =>
        _intents.Select(i => Score(i, text, entities))
                .Where(c => c.Score > 0)
                .OrderByDescending(c => c.Score)
                .ThenBy(c => c.Intent.Family == "knowledge" ? 1 : 0)
                .ToList();

    /// <summary>Pick the best intent; confidence = min(1, score/6).
    /// Clarify only when the top two candidates conflict and margin &lt; 15%.</summary>
    public Decision Decide(string text, Entities entities)
    {
        var ranked = Rank(text, entities);

        // Very short utterances ("hi", "thanks", "uhh") are smalltalk-only — do not let
        // keyword fragments on incidental words hijack them.
        int tokens = Normalizer.Tokenize(text).Length;
        // With 1–2 tokens an intent needs at least 1.0, with 3–4 at least 1.5, unless its own
        // Threshold is lower; longer text uses only the intent Threshold.
        double shortThreshold = tokens <= 2 ? 1.0 : tokens <= 4 ? EntityBoost : double.MaxValue;

        var confident = ranked.Where(c => c.Score >= Math.Min(c.Intent.Threshold, shortThreshold)).ToList();
        if (confident.Count == 0) return new Decision(null, Array.Empty<IntentCandidate>(), ranked, 0, 0);
        // The reorder runs before best and second are picked, so the promoted skill becomes the
        // one compared.
        confident = PreferFactIntent(confident);

        var best = confident[0];
        // Six points map to full confidence; a score of 4.5 gives 0.75.
        double confidence = Math.Min(1.0, best.Score / 6.0);

        if (confident.Count == 1) return new Decision(best, Array.Empty<IntentCandidate>(), ranked, confidence, 1.0);

        var second = confident[1];
        // Relative margin: scores 5 and 4.4 give 0.12, below 0.15, so the overrides and clarify
        // checks run.
        double margin = best.Score <= 0 ? 0 : (best.Score - second.Score) / best.Score;
        if (margin >= ClarifyMargin) return new Decision(best, Array.Empty<IntentCandidate>(), ranked, confidence, margin);

        // Explicit one-way overrides decide directional conflicts.
        bool bestOverridesSecond = best.Intent.Overrides.Contains(second.Intent.Id);
        bool secondOverridesBest = second.Intent.Overrides.Contains(best.Intent.Id);
        if (bestOverridesSecond && !secondOverridesBest) return new Decision(best, Array.Empty<IntentCandidate>(), ranked, confidence, margin);
        if (secondOverridesBest && !bestOverridesSecond) return new Decision(second, Array.Empty<IntentCandidate>(), ranked, Math.Min(1.0, second.Score / 6.0), margin);
        // When each overrides the other, the higher-ranked candidate wins.
        if (bestOverridesSecond && secondOverridesBest) return new Decision(best, Array.Empty<IntentCandidate>(), ranked, confidence, margin);

        // Conversational siblings produce identical answers, so never prompt between them.
        if (SameAnswer(best.Intent, second.Intent)) return new Decision(best, Array.Empty<IntentCandidate>(), ranked, confidence, margin);

        // Any competitor within 15% of the leader is offered as a clarification option.
        var options = confident.Where(c => c.Score >= best.Score * 0.85).Take(4).ToList();
        // Don't prompt with a contradictory pair either: keep the more specific intent.
        options = options.Where(o => !options.Any(other => other != o
            && other.Intent.Overrides.Contains(o.Intent.Id)
            && !o.Intent.Overrides.Contains(other.Intent.Id))).ToList();
        // Clarification is shown only with two or more options left; otherwise the lone survivor,
        // or best, is returned.
        if (options.Count < 2) return new Decision(options.Count == 1 ? options[0] : best, Array.Empty<IntentCandidate>(), ranked, confidence, margin);
        return new Decision(null, options, ranked, confidence, margin);
    }

    // When a wave guide leads, a non-knowledge intent that overrides it and scores
    // at least 70% of the guide's score is moved to the front. The guide remains,
    // reordered second.
    private static List<IntentCandidate> PreferFactIntent(List<IntentCandidate> confident)
    {
        // Only a wave guide in first place can be displaced.
        if (confident.Count < 2 || !Intents.IsWaveGuide(confident[0].Intent.Id)) return confident;
        var guide = confident[0];
        var skill = confident.Skip(1).FirstOrDefault(c =>
            c.Score >= guide.Score * 0.7
            && c.Intent.Family != "knowledge"
            && c.Intent.Overrides.Contains(guide.Intent.Id));
        if (skill is null) return confident;
        var reordered = new List<IntentCandidate> { skill };
        reordered.AddRange(confident.Where(c => c != skill));
        return reordered;
    }

    // Smalltalk utterances all route to the same friendly reply; overlap is noise,
    // not ambiguity worth a clarifying turn. Meta intents (boot/help/stuck) are
    // short canonical phrasings that often share keywords with longer howtos but
    // carry exact text patterns — never clarify between them either.
    private static bool SameAnswer(IntentDef a, IntentDef b) =>
        (a.Family == "smalltalk" && b.Family == "smalltalk")
        || (a.Family == "meta" || b.Family == "meta");
}
