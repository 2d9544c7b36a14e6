using System.Linq;
using System.Text;

namespace CydeLix.Engines.Tuning.Copilot;
public sealed record Bullets(
    IReadOnlyList<string> Items,
    int Priority = 60, bool Ordered = false, int MinItems = 2, bool Required = false) : Block(Priority, Required)
{
    public string? Title { get; init; }

    public override string Render()
    {
        var sb = new StringBuilder();
        // A blank line after the title so Markdown doesn't merge it into the first item.
        if (!string.IsNullOrWhiteSpace(Title)) sb.Append(Title!.Trim()).Append("\n\n");
        for (var i = 0; i < Items.Count; i++)
        {
            if (i > 0) sb.Append('\n');
            // Ordered numbering is recomputed on each render, so a shrunk list still counts from 1
            // without gaps.
            sb.Append(Ordered ? $"{i + 1}. " : "- ").Append(Items[i].Trim());
        }
        return sb.ToString();
    }

    /// <summary>
    /// The title counts toward the budget but is never dropped by Shrink.
    /// </summary>
    public override int Words => Items.Sum(Composer.CountWords) + Composer.CountWords(Title ?? "");

    // Bullets shrink by dropping the LAST item (pass the most important first) —
    // down to MinItems, after which they're dropped whole.
    public override Block? Shrink() => Items.Count <= MinItems
        ? null
        : this with { Items = Items.Take(Items.Count - 1).ToList() };
}
