namespace CydeLix.Engines.Cleaner.Analysis;

/// <summary>
/// One category's share of a cleaning.
/// <para>
/// Carries the whole <see cref="CategoryState"/> together with the checked items, so the
/// executor needs nothing else. <see cref="WholeCategory"/> marks a category that was
/// selected as a whole rather than item by item.
/// </para>
/// </summary>
public sealed class SelectedCategory
{
    public required CategoryState Category { get; init; }
    public required List<AnalyzedItem> Items { get; init; }
    public bool WholeCategory { get; init; }

    /// <summary>
    /// Recomputed on every read from the mutable item list.
    /// </summary>
    public long Bytes => Items.Sum(i => i.SizeBytes);
    public long Count => Items.Sum(i => i.UnitCount);
}

/// <summary>The executable half of the selection, grouped by category.</summary>
public sealed class ResolvedSelection
{
    public required IReadOnlyList<SelectedCategory> Categories { get; init; }

    public long Bytes => Categories.Sum(c => c.Bytes);
    public long Count => Categories.Sum(c => c.Count);
    /// <summary>
    /// Counts entries, whereas Count sums UnitCount; they differ when one item stands for several
    /// units.
    /// </summary>
    public int ItemCount => Categories.Sum(c => c.Items.Count);
    public IEnumerable<AnalyzedItem> Items => Categories.SelectMany(c => c.Items);
    /// <summary>
    /// A single item needing elevation makes the whole selection require it.
    /// </summary>
    public bool RequiresElevation => Categories.Any(c => c.Items.Any(i => i.NeedsElevation));
}
