/*
 * Resolves a selection in two passes over the finished session. First it expands each
 * whole-category id into its filtered items. Then it adds individually chosen item ids, merging
 * both passes into one entry per category index. The same exclusion, confidence and age filters
 * apply in both passes. The result is ordered by category index and drops any category left with
 * no items.
 */
using CydeLix.Core.Rpc;
using CydeLix.Engines.Cleaner.Rules;

namespace CydeLix.Engines.Cleaner.Analysis;

/// <summary>
/// Turns the user's lightweight <see cref="CleanSelection"/> (category/item ids) back into concrete
/// <see cref="AnalyzedItem"/>s held by a finished <see cref="AnalysisSession"/>, applying the
/// model-level filters — confidence and "older than" — so the same rules drive both the impact
/// preview and the executed clean. Unknown ids are ignored rather than trusted; un-cleanable
/// categories are skipped when selected whole.
/// </summary>
public static class SelectionResolver
{
    public static ResolvedSelection Resolve(AnalysisSession session, CleanSelection selection,
        DateTime? nowUtc = null)
    {
        // A null OlderThanDays passes this check; only an explicit negative value is rejected.
        if (selection.OlderThanDays is < 0)
            throw RpcException.InvalidParams("olderThanDays cannot be negative.");

        var minConfidence = selection.MinConfidence ?? 0;
        var days = selection.OlderThanDays ?? 0;
        // For 0 or null days there is no cutoff; 30 days gives a cutoff 30 days before nowUtc,
        // which can be supplied for repeatable results.
        DateTime? cutoff = days > 0 ? (nowUtc ?? DateTime.UtcNow).AddDays(-days) : null;

        // When a cutoff exists, an item with no ModifiedUtc is ineligible; when there is none,
        // every item passes.
        bool Eligible(AnalyzedItem item) =>
            cutoff is { } c && item.ModifiedUtc is { } modified
                ? modified <= c
                : cutoff == null;

        var excluded = new HashSet<string>(selection.ExcludeItemIds ?? Array.Empty<string>(), StringComparer.Ordinal);
        var byCategory = new Dictionary<int, (CategoryState State, List<AnalyzedItem> Items, bool WholeCategory)>();

        foreach (var categoryId in selection.CategoryIds ?? Array.Empty<string>())
        {
            var state = session.FindCategory(categoryId);
            if (state == null || !state.Rule.IsCleanable) continue;
            // A repeated category id reuses its existing list, so items are not collected twice.
            if (!byCategory.ContainsKey(state.Index))
            {
                byCategory[state.Index] = (state, new List<AnalyzedItem>(), true);
            }
            else
            {
                byCategory[state.Index] = (state, byCategory[state.Index].Items, true);
            }

            var list = byCategory[state.Index].Items;
            // Seeding from the list already built makes a duplicate category id add only items
            // missing so far.
            var added = new HashSet<string>(list.Select(i => i.Id), StringComparer.Ordinal);
            foreach (var item in state.Items)
            {
                if (excluded.Contains(item.Id)) continue;
                if (item.Confidence < minConfidence) continue;
                if (!Eligible(item)) continue;
                if (added.Contains(item.Id)) continue;
                list.Add(item);
                added.Add(item.Id);
            }
        }

        foreach (var id in selection.ItemIds ?? Array.Empty<string>())
        {
            if (excluded.Contains(id)) continue;
            // Items named individually join their category's existing entry and keep its
            // WholeCategory flag; otherwise a new entry is created with WholeCategory false.
            if (!session.TryGetItem(id, out var state, out var item)) continue;
            if (item.Confidence < minConfidence) continue;
            if (!Eligible(item)) continue;
            if (!byCategory.TryGetValue(state.Index, out var entry))
            {
                entry = (state, new List<AnalyzedItem>(), false);
                byCategory[state.Index] = entry;
            }
            // Reference equality skips an item already added by the whole-category pass.
            if (!entry.Items.Any(i => ReferenceEquals(i, item))) entry.Items.Add(item);
        }

        // Filtering after projection removes categories whose items were all excluded, below the
        // confidence threshold or too recent.
        var categories = byCategory.Values
            .OrderBy(p => p.State.Index)
            .Select(p => new SelectedCategory { Category = p.State, Items = p.Items, WholeCategory = p.WholeCategory })
            .Where(c => c.Items.Count > 0)
            .ToArray();

        return new ResolvedSelection { Categories = categories };
    }
}
