using System.Text.Json;

namespace CydeLix.Engines.Insights;

public sealed record ProfileStep
{
    public string Id { get; init; } = "";
    public ProfileStepKind Kind { get; init; }
    public string Label { get; init; } = "";
    /// <summary>
    /// Kept as raw JSON because each step kind takes its own option shape; null means the step has
    /// no options.
    /// </summary>
    public JsonElement? Params { get; init; }
    public bool Enabled { get; init; } = true;
}

public sealed record ProfileSchedule
{
    public ScheduleFrequency Frequency { get; init; }
    public string? Time { get; init; }
    /// <summary>
    /// Stays null unless the frequency needs a day; no range check is done here.
    /// </summary>
    public int? DayOfWeek { get; init; }
    public int? DayOfMonth { get; init; }
    public bool Enabled { get; init; } = true;
    public DateTime? LastRunUtc { get; init; }
    public DateTime? NextRunUtc { get; init; }
}

public sealed record EstimatedImpact(long Bytes, double Minutes);

/// <summary>
/// What a profile would do if run now (<c>profiles.preview</c>, and the data of a dry-run job):
/// totals plus one entry per enabled step, in the shape the engines' own previews use.
/// </summary>
public sealed record ImpactPreview
{
    public long Bytes { get; init; }
    public long Count { get; init; }
    /// <summary>One entry per step (CategoryId is the step id); for an engine preview, one per category.</summary>
    public IReadOnlyList<ImpactByCategory> ByCategory { get; init; } = Array.Empty<ImpactByCategory>();
    /// <summary>Steps that could not be previewed, with the reason.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

public sealed record ImpactByCategory(string CategoryId, string Name, long Bytes, long Count);

public sealed record Profile
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string Icon { get; init; } = "sparkles";
    public bool BuiltIn { get; init; }
    /// <summary>
    /// Defaults to an empty array, so Steps is never null when a deserialized profile omits it and
    /// callers can enumerate without a check.
    /// </summary>
    public IReadOnlyList<ProfileStep> Steps { get; init; } = Array.Empty<ProfileStep>();
    public ProfileSchedule? Schedule { get; init; }
    public EstimatedImpact? EstimatedImpact { get; init; }
    public DateTime? LastRunUtc { get; init; }
}

public sealed record ProfileRunRequest
{
    public string Id { get; init; } = "";
    public bool DryRun { get; init; }
    public string? Actor { get; init; }
}

public sealed record ProfileScheduleRequest
{
    public string Id { get; init; } = "";
    /// <summary>
    /// Defaults to a new schedule, so a request without one still carries Daily, enabled, with
    /// every optional field null.
    /// </summary>
    public ProfileSchedule Schedule { get; init; } = new();
}

public sealed record IdRequest(string Id);
