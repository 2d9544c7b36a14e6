using System.Collections.Generic;

namespace CydeLix.Engines.Duplicates.Resolve;

/// <summary>
/// What a resolution does with one group: one file to retain, the rest to remove.
/// Produced by <see cref="DuplicateResolver.Plan"/>; the split rule lives there, not here.
/// </summary>
internal sealed record GroupPlan(DuplicateGroup Group, DuplicateFile Keep, IReadOnlyList<DuplicateFile> Remove);
