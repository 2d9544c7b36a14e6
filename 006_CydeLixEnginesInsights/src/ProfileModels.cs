using System.Text.Json;

namespace CydeLix.Engines.Insights;

public enum ProfileStepKind
{
    Cleanup,
    StartupConsolidate,
    AppUninstall,
    AppReset,
    DriverUpdate,
    ServicesPreset,
    RestorePoint,
    HealthCheck,
    VirusScan,
    Repair,
    Recommendations,
}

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

public enum ScheduleFrequency
{
    Daily,
    Weekly,
    Monthly,
    OnIdle,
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
