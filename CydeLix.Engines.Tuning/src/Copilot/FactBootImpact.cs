/*
 * Records group boot-delay items under an availability flag and a reason.
 */
using System;

namespace CydeLix.Engines.Tuning.Copilot
{
    /// <summary>
    /// When Utc is omitted it defaults to DateTime.MinValue.
    /// </summary>
    public sealed record FactBootImpactItem(string Name = "", string File = null, double DelayMs = 0, DateTime Utc = new());

    public sealed record FactBootImpact(bool Available = false, string Reason = null, FactBootImpactItem[] Items = null);
}
