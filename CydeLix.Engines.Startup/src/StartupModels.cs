namespace CydeLix.Engines.Startup;

/// <summary>An optimization suggestion attached to a startup item.</summary>
public sealed record StartupSuggestion(SuggestionAction Action, string Reason, int Confidence);

/// <summary>A startup entry.</summary>
public sealed record StartupItem
{
    /// <summary>Unique identifier.</summary>
    public required string Id { get; init; }
    /// <summary>Display name.</summary>
    public required string Name { get; init; }
    /// <summary>Command or target.</summary>
    public required string Command { get; init; }
    /// <summary>Associated path.</summary>
    public string? Path { get; init; }
    /// <summary>Where the entry is stored.</summary>
    public required StartupLocation Location { get; init; }
    /// <summary>Scope.</summary>
    public required StartupScope Scope { get; init; }
    /// <summary>True when enabled.</summary>
    public bool Enabled { get; init; }
    /// <summary>Publisher / vendor.</summary>
    public string? Publisher { get; init; }
    /// <summary>Startup impact.</summary>
    public ImpactLevel Impact { get; init; } = ImpactLevel.Unknown;
    /// <summary>Measured impact score.</summary>
    public int ImpactScore { get; init; }
    /// <summary>Boot CPU time in ms.</summary>
    public long? CpuTimeMs { get; init; }
    /// <summary>Disk bytes.</summary>
    public long? DiskBytes { get; init; }
    /// <summary>Optimization suggestion.</summary>
    public StartupSuggestion? Suggestion { get; init; }
    /// <summary>True when this entry can be toggled safely.</summary>
    public bool CanToggle { get; init; }
}

/// <summary>Toggle request.</summary>
public sealed record SetEnabledRequest(string Id, bool Enabled);
