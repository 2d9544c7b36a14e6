using System;

namespace CydeLix.Engines.Tuning.Copilot.Understanding
{
    /// <summary>
    /// One classifiable user intent. Pure data.
    /// </summary>
    public sealed class IntentDef
    {
        /// <summary>Stable snake_case identifier.</summary>
        public required string Id { get; init; }

        /// <summary>
        /// Family the intent belongs to, e.g.
        ///   system_state | maintenance_clean | cleanup | optimize | scan
        /// </summary>
        public required string Family { get; init; }

        /// <summary>
        /// Facts / live state this intent depends on.
        /// </summary>
        public FactNeeds Needs { get; init; }

        /// <summary>Label shown when asking the user to clarify.</summary>
        public required string ClarifyLabel { get; init; }

        /// <summary>Example utterance shown when asking the user to clarify.</summary>
        public required string ClarifyExample { get; init; }

        /// <summary>Whole-utterance phrases.</summary>
        public string[] Phrases { get; init; } = Array.Empty<string>();

        /// <summary>Substrings that must appear in the utterance.</summary>
        public string[] Keywords { get; init; } = Array.Empty<string>();

        /// <summary>Substrings that veto this intent.</summary>
        public string[] Negatives { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Entity types that raise confidence when present.
        ///   app | tweak:&lt;cat&gt; | amount | action | service | device | window | port
        /// </summary>
        public string[] EntityBoosts { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Entity types that must be filled for this intent.
        /// </summary>
        public string[] RequiredEntities { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Intent ids this intent takes priority over.
        /// </summary>
        public string[] Overrides { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Minimum score to win. Defaults to 2.
        /// </summary>
        public double Threshold { get; init; } = 2;
    }
}
