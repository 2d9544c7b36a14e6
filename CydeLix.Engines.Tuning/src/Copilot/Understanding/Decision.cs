namespace CydeLix.Engines.Tuning.Copilot.Understanding;

/// <summary>
/// What the scorer decided for one utterance: a winner, or (Winner null) the candidates to
/// offer in a clarifying question, with every ranked candidate kept for transparency.
/// </summary>
public sealed record Decision(
    IntentCandidate? Winner,
    IReadOnlyList<IntentCandidate> ClarifyOptions,
    IReadOnlyList<IntentCandidate> Ranked,
    double Confidence,
    double Margin)
{
    /// <summary>No winner, but two or more readings close enough to ask which one was meant.</summary>
    public bool IsClarify => Winner is null && ClarifyOptions.Count > 0;
}
