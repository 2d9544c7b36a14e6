using System.Collections.Generic;

namespace CydeLix.Engines.Tuning.Copilot.Understanding
{
    /// <summary>
    /// One intent's classification result. Carries the numeric score plus the
    /// full matched-label list.
    /// </summary>
    /// <param name="Intent">The intent definition this candidate represents.</param>
    /// <param name="Score">Score of the candidate; comparable across candidates.</param>
    /// <param name="Matched">
    /// Stable labels of what matched, e.g. { "phrase:\"open a folder\"", "entity:folder", "keyword:folder" }.
    /// </param>
    public sealed record IntentCandidate(
        IntentDef Intent,
        double Score,
        IReadOnlyList<string> Matched);
}
