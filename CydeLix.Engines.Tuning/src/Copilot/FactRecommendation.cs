namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>
/// A piece of advice, not a diagnosis, with an optional suggested action.
/// </summary>
public sealed record FactRecommendation(
    string Id = "", string Title = "", string Description = "",
    string Category = "", int Confidence = 0,
    SuggestedAction Action = null, string LearnedFrom = null,
    bool? Dismissed = null);
