namespace CydeLix.Engines.Tuning.Copilot;
// The "### The disk" subhead — labels an action whose detail is split per disk
// below it. Required, so it is never shrunk away.
public sealed record Heading(string Text) : Block(Priority: 100, Required: true)
{
    public override string Render() => "### " + Text.Trim();
    /// <summary>
    /// Counts as zero words, so a heading never pushes a report past its budget.
    /// </summary>
    public override int    Words  => 0;
}
