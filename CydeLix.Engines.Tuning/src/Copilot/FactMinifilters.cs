/*
 * Wraps minifilter records with an availability flag and reason, and Filters defaults to null.
 */
namespace CydeLix.Engines.Tuning.Copilot
{
    public sealed record FactMinifilters(bool Available = false, string Reason = null, FactMinifilter[] Filters = null);
}
