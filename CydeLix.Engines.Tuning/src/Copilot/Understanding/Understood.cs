namespace CydeLix.Engines.Tuning.Copilot.Understanding;

/// <summary>
/// The result of understanding a user turn — one or more resolved <see cref="Ask"/>s plus the normalized + corrected
/// surface forms. <see cref="Asks"/> is expected to hold at least one element.
/// </summary>
public sealed record Understood(IReadOnlyList<Ask> Asks, string Normalized, string Corrected)
{
    /// <summary>The lead ask — convenience for the common single-intent path.</summary>
    public Ask Primary => Asks[0];

    /// <summary>The preprocessed turn (normalized/corrected/mode/sensitivity/language), when the router ran the front half.</summary>
    public Preprocessed? Pre { get; init; }

    /// <summary>The transparent “did you mean …?” / clarifier preface to show instead of a bare answer, or <c>null</c>.</summary>
    public string? Preface => Pre?.Preface();
}
