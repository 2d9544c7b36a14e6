/*
 * Describes one cleaning category for display, with its grouping, risk tier, default selection
 * state, elevation need and optional icon.
 */
namespace CydeLix.Engines.Cleaner;

/// <summary>The UI-safe description of one cleaning category.</summary>
public sealed record CleanCategory
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public CleanGroup Group { get; init; }
    public RiskTier RiskTier { get; init; }
    public bool DefaultEnabled { get; init; }
    public bool RequiresElevation { get; init; }
    public string? Icon { get; init; }
}
