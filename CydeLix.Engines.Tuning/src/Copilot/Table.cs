using System.Text;

namespace CydeLix.Engines.Tuning.Copilot;
// A GFM table — turns a reading's several parallel facts (drive: temp, used,
// free) into one block, which reads better than a per-fact bullet list.
public sealed record Table(
    IReadOnlyList<string> Header, IReadOnlyList<IReadOnlyList<string>> Rows, int Priority = 55) : Block(Priority)
{
    public override string Render()
    {
        var b = new StringBuilder();
        // Cells are joined as given; a '|' inside a cell would break the column count.
        b.Append("| ").Append(string.Join(" | ", Header)).Append(" |\n");
        b.Append("| ").Append(string.Join(" | ", Header.Select(_ => "---"))).Append(" |");
        foreach (var row in Rows) b.Append("\n| ").Append(string.Join(" | ", row)).Append(" |");
        return b.ToString();
    }

    /// <summary>
    /// Separator row and pipes are not counted as words.
    /// </summary>
    public override int Words => Rows.Sum(r => r.Sum(Composer.CountWords)) + Header.Sum(Composer.CountWords);

    /// <summary>
    /// Always keeps at least two rows, then gives null so the table goes whole; drops from the end,
    /// so put the key rows first.
    /// </summary>
    public override Block? Shrink() => Rows.Count <= 2
        ? null
        : this with { Rows = Rows.Take(Rows.Count - 1).ToList() };
}
