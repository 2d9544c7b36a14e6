
namespace CydeLix.Engines.Tuning.Copilot.Understanding;

/// <summary>
/// A single ask, fully resolved: its intent, the entities it refers to, the original text, and how confidently we deem it
/// understood. A calm, honest thing — never a bare guess, always carrying the raw text and the next-best readings.
/// </summary>
public sealed record Ask
{
    /// <summary>Id of the matched intent.</summary>
    public required string IntentId { get; init; }

    /// <summary>The resolved intent itself.</summary>
    public IntentDef Intent { get; init; } = null!;

    /// <summary>Extracted entities (versions, channels, switch kind) — only the slots relevant to this ask are set.</summary>
    public required Entities Entities { get; init; }

    /// <summary>The original phrase, as typed (post-correction, where applicable).</summary>
    public required string Text { get; init; }

    /// <summary>The normalized form (lowercased, NFKD-stripped, canonical whitespace/punct collapse).</summary>
    public required string Normalized { get; init; }

    /// <summary>Confidence in [0, 1] — higher is more certain.</summary>
    public double Confidence { get; init; }

    /// <summary>Runner-up confidence (0 when there is none).</summary>
    public double Margin { get; init; }

    /// <summary>For low-confidence Tier-3 or explicit <c>clarify</c>: the other candidate intents offered, best-first.</summary>
    public IReadOnlyList<IntentCandidate> ClarifyOptions { get; init; } = Array.Empty<IntentCandidate>();

    /// <summary>All ranked candidates (intent id + confidence), best-first — for transparency/debugging.</summary>
    public IReadOnlyList<IntentCandidate> Ranked { get; init; } = Array.Empty<IntentCandidate>();

    /// <summary>True when a follow-up like "explain" / "details" / "why" wants the previous answer's rationale.</summary>
    public bool WantsDetail { get; init; }

    /// <summary>True when this utterance was a follow-up that resolved against the conversation context.</summary>
    public bool IsFollowUp { get; init; }

    /// <summary>When the engine followed a context edge (pronoun / follow-up), the prior intent id it inherited from. Otherwise <c>null</c>.</summary>
    public string? ResolvedVia { get; init; }

    /// <summary>Typo corrections applied, as (original → corrected) pairs for the transparent “did you mean…?” preface. Empty otherwise.</summary>
    public IReadOnlyList<(string Original, string Corrected)> Corrections { get; init; } = Array.Empty<(string, string)>();

    /// <summary>The answer mode the user chose (the in-chat control / hotkey) — or <see cref="AskMode.Normal"/> for a plain turn.</summary>
    public AskMode Mode { get; init; } = AskMode.Normal;

    /// <summary>The user asked a real yes/no question (the “is it recommended?” shape) — lead the answer with Yes/No/Partial.</summary>
    public bool IsYesNo { get; init; }

    /// <summary>The user gave a plain imperative command (“do it / run this / proceed / go ahead”), not just “yes”.</summary>
    public bool IsImperative { get; init; }

    /// <summary>The user asked how to do it / what the steps are (“how do I …”) — prepend the matching distilled steps on a question.</summary>
    public bool WantsSteps { get; init; }

    /// <summary>The verified facts this intent is allowed to speak from (the answer's rulebook). Never guessed.</summary>
    public FactNeeds Needs => Intent?.Needs ?? FactNeeds.None;

    /// <summary>True when this ask is a clarification prompt (never a real intent).</summary>
    public bool IsClarify => IntentId == "clarify";

    /// <summary>True when this ask is the honest fallback (no plausible intent matched).</summary>
    public bool IsFallback => IntentId == "fallback";
}
