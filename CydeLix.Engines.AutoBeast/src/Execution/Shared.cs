/*
 * Carries the options for one vault move pass and the counters it fills in, which are later turned
 * into a step outcome.
 */
using System.Collections.Generic;
using CydeLix.Core.Files;
using CydeLix.Core.Jobs;
using CydeLix.Core.Safety;

namespace CydeLix.Engines.AutoBeast.Execution;

internal sealed record VaultOptions(bool AllowPermanentDelete, bool PruneEmptyDirs, string[]? Allow,
    IReadOnlyList<string>? Roots);

// Attempt counters for one MoveToVault pass.
internal sealed class VaultTally
{
    public int Ok;
    public int Failed;
    public long Bytes;
    public bool Quarantined;
    public bool Cancelled;
    public readonly List<JobError> Errors = new();

    /// <summary>
    /// A cancelled pass is always Partial. Otherwise Ok 2 with Failed 1 gives Partial, and Ok 0
    /// with Failed 3 gives Failed.
    /// </summary>
    public StepOutcome Outcome =>
        Cancelled ? StepOutcome.Partial
        : Failed == 0 ? StepOutcome.Success
        : (Ok > 0 ? StepOutcome.Partial : StepOutcome.Failed);
}
