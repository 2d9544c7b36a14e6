namespace CydeLix.Engines.Startup;

/// <summary>A service recommendation.</summary>
public sealed record ServiceRecommendation(ServiceStartType StartType, string Reason);

/// <summary>A Windows service record.</summary>
public sealed record ServiceInfo
{
    /// <summary>Service name.</summary>
    public required string Name { get; init; }
    /// <summary>Display name.</summary>
    public required string DisplayName { get; init; }
    /// <summary>Description.</summary>
    public string? Description { get; init; }
    /// <summary>Runtime state.</summary>
    public ServiceStatus Status { get; init; } = ServiceStatus.Unknown;
    /// <summary>Startup policy.</summary>
    public ServiceStartType StartType { get; init; } = ServiceStartType.Manual;
    /// <summary>Executable path.</summary>
    public string? Path { get; init; }
    /// <summary>Run-as account.</summary>
    public string? Account { get; init; }
    /// <summary>True when vendor is Microsoft.</summary>
    public bool IsMicrosoft { get; init; }
    /// <summary>Service category.</summary>
    public ServiceCategory Category { get; init; } = ServiceCategory.Other;
    /// <summary>Disable risk tier.</summary>
    public RiskTier SafeToDisable { get; init; } = RiskTier.High;
    /// <summary>Recommendation.</summary>
    public ServiceRecommendation? Recommendation { get; init; }
    /// <summary>Memory used in bytes.</summary>
    public long? MemoryBytes { get; init; }
    /// <summary>OS process id.</summary>
    public int? Pid { get; init; }
    /// <summary>True when the service cannot be disabled.</summary>
    public bool IsProtected { get; init; }
}
