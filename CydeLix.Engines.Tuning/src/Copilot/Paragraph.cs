/*
 * A free-text block: rendered trimmed, its words counted toward the answer's budget.
 */
namespace CydeLix.Engines.Tuning.Copilot;
/// <summary>
/// No Shrink override, so it returns the base null and never gets shorter.
/// </summary>
public sealed record Paragraph(string Text, int Priority = 50, bool Required = false)
    : Block(Priority, Required)
{
    public override string Render() => Text.Trim();
    public override int    Words  => Composer.CountWords(Text);
}
