using CydeLix.Engines.Cleaner.Rules;

namespace CydeLix.Engines.Cleaner.Analysis;

/// <summary>
/// One found file or folder, still in engine terms: a real path, a byte count, and the reasoning behind it. The wire shape is produced
/// by <see cref="ToDto"/>, where the category id is stamped.
/// </summary>
public sealed class AnalyzedItem
{
    public required string Path { get; init; }
    public CleanItemKind Kind { get; init; }
    public long SizeBytes { get; init; }
    public DateTime? ModifiedUtc { get; init; }
    public int Confidence { get; init; }
    public string Reason { get; init; } = "";
    public bool Quarantinable { get; init; }

    /// <summary>Root of the drive <see cref="Path"/> is on, for the drive picker and its count; empty when it could not be resolved.</summary>
    public string DriveRoot { get; init; } = "";

    /// <summary>
    /// How many files this item stands for. Always 1 for a file; for a directory that was reported as a whole, the files beneath it.
    /// </summary>
    public long UnitCount { get; init; } = 1;

    /// <summary>
    /// Stable id in the form <c>categoryIndex-itemIndex</c> (see <see cref="AnalysisSession.ItemId"/>); the caller resolves it through
    /// <see cref="AnalysisSession.TryGetItem"/> instead of putting a path into a request.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// The rule's age window for this item. Null means the rule has no age limit.
    /// </summary>
    public double? MinAgeDays { get; init; }

    /// <summary>
    /// Whether removing this item needs administrator rights.
    /// </summary>
    public bool NeedsElevation { get; init; }

    /// <summary>Builds the wire shape of this item for the given category.</summary>
    public CleanItem ToDto(string categoryId) => new()
    {
        Id = Id,
        CategoryId = categoryId,
        Path = Path,
        Kind = Kind,
        SizeBytes = SizeBytes,
        ModifiedUtc = ModifiedUtc,
        Confidence = Confidence,
        Reason = Reason,
        Quarantinable = Quarantinable,
    };
}

/// <summary>
/// One rule's contribution to a session: the rule itself, its partial result, and a running cap so a pathological rule cannot retain
/// millions of item records.
/// </summary>
public sealed class CategoryState
{
    public CategoryState(CleanRule rule, int index, int cap)
    {
        Rule = rule;
        Index = index;
        Cap = cap;
    }

    public CleanRule Rule { get; }
    public int Index { get; }
    public int Cap { get; }

    /// <summary>Short reason the category was skipped (not installed, wrong platform); null when it ran.</summary>
    public string? SkippedReason { get; set; }

    /// <summary>True when cleaning this category needs administrator rights.</summary>
    public bool RequiresElevation { get; set; }

    public List<AnalyzedItem> Items { get; } = [];
    public long TotalBytes;
    public long TotalCount;

    /// <summary>True once <see cref="Cap"/> was reached and at least one item was dropped.</summary>
    public bool Truncated;

    public int AccessDeniedDirs;
    public int Errors;

    /// <summary>Running-process names that would lock files in this category.</summary>
    public List<string> RunningLockers { get; } = [];

    /// <summary>
    /// Roots under which folders emptied by this category may be pruned afterwards.
    /// </summary>
    public List<string> PruneRoots { get; } = [];

    /// <summary>
    /// Whether this category's measurement finished.
    /// </summary>
    public bool Done;

    /// <summary>
    /// Adds an item, tallying the total even past <see cref="Cap"/> so the UI can say "shown 999 of 12,403" rather than silently understating.
    /// </summary>
    public void Add(AnalyzedItem item)
    {
        TotalBytes += item.SizeBytes;
        // UnitCount is tallied instead of 1, so a directory reported as a whole adds all of its
        // files to the count.
        TotalCount += item.UnitCount;

        // Totals keep growing after the cap; only the stored list is capped, so the totals can
        // exceed what Items holds.
        if (Items.Count < Cap)
            Items.Add(item);
        else
            Truncated = true;
    }

    /// <summary>
    /// Size-weighted average: a 2 GB file that is safe to remove says more about whether the category is safe than twenty 50 KB files do.
    /// Unweighted means the summary can show "Safe" next to a category whose one real item is "Dangerous".
    /// </summary>
    public int WeightedConfidence()
    {
        // An empty category scores 0 instead of dividing by a zero total weight.
        if (Items.Count == 0)
            return 0;

        double weightedSum = 0;
        double totalWeight = 0;
        foreach (var item in Items)
        {
            // The weight is at least 1, so zero-byte items still count and totalWeight is never 0.
            // For example, 2 GB at 90 plus 20 × 50 KB at 10 comes out at about 90.
            var weight = Math.Max(1L, item.SizeBytes);
            weightedSum += (double)item.Confidence * weight;
            totalWeight += weight;
        }

        // Only stored items are averaged, so items dropped past the cap have no effect on
        // confidence.
        return (int)Math.Round(weightedSum / totalWeight);
    }
}

/// <summary>
/// The live, in-memory state of one analysis: cancellation token, per-category progress, and the final results once complete. Partial
/// results stay readable while the session is still <see cref="AnalysisStatus.Running"/> so a caller can watch progress.
/// </summary>
public sealed class AnalysisSession
{
    public AnalysisSession(string id, IReadOnlyList<CleanRule> rules, int capPerCategory, bool measureCommands)
    {
        Id = id;
        StartedUtc = DateTime.UtcNow;
        MeasureCommands = measureCommands;
        // The category index is the rule's position in the list. Item ids depend on it, so the
        // rule order must not change within a session.
        Categories = rules.Select((r, i) => new CategoryState(r, i, capPerCategory)).ToArray();
    }

    public string Id { get; }
    public DateTime StartedUtc { get; }
    public DateTime? CompletedUtc { get; set; }
    public bool MeasureCommands { get; }
    public bool Background { get; set; }

    /// <summary>
    /// This is volatile because callers poll it from other threads while the analysis task writes
    /// to it.
    /// </summary>
    public volatile AnalysisStatus Status;

    public CancellationTokenSource Cts { get; } = new();

    public IReadOnlyList<CategoryState> Categories { get; }

    public Task? Task { get; set; }
    public string? Error { get; set; }
    public CleanResults? Results { get; set; }

    /// <summary>True once the session is no longer running.</summary>
    public bool IsFinished => Status != AnalysisStatus.Running;

    /// <summary>
    /// Running progress counters.
    /// </summary>
    public long ItemsFound;
    public long BytesFound;
    public int CategoriesDone;

    /// <summary>The category currently being analysed, for the progress bar and activity feed.</summary>
    public volatile string CurrentCategoryId = "";

    public int Dirty;

    /// <summary>Locates one analysed item by the id <see cref="AnalyzedItem.Id"/> carries, <c>categoryIndex-itemIndex</c>.</summary>
    public bool TryGetItem(string itemId, out CategoryState category, out AnalyzedItem item)
    {
        category = null!;
        item = null!;

        if (string.IsNullOrEmpty(itemId))
            return false;

        var dash = itemId.IndexOf('-');
        // A dash at position 0 is rejected; a negative part like "1--2" parses but fails the range
        // checks below.
        if (dash <= 0 || !int.TryParse(itemId.AsSpan(0, dash), out var categoryIndex) || !int.TryParse(itemId.AsSpan(dash + 1), out var itemIndex))
            return false;

        if (categoryIndex < 0 || categoryIndex >= Categories.Count)
            return false;

        var candidateCategory = Categories[categoryIndex];
        // Items beyond the cap were never stored, so their indexes fall outside this range and do
        // not resolve.
        if (itemIndex < 0 || itemIndex >= candidateCategory.Items.Count)
            return false;

        var candidateItem = candidateCategory.Items[itemIndex];

        // Only a match when the stored item really carries this id.
        if (!string.Equals(candidateItem.Id, itemId, StringComparison.Ordinal))
            return false;

        category = candidateCategory;
        item = candidateItem;
        return true;
    }

    /// <summary>Builds the stable id for an item as it is stored.</summary>
    public static string ItemId(int categoryIndex, int itemIndex) => $"{categoryIndex}-{itemIndex}";

    /// <summary>The working result for one category, or null when the id is unknown.</summary>
    public CategoryState? FindCategory(string categoryId) => Categories.FirstOrDefault(c => string.Equals(c.Rule.Id, categoryId, StringComparison.OrdinalIgnoreCase));
}
