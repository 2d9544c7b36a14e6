using System.Text.Json.Serialization;
using CydeLix.Engines.AutoBeast.Planning;
using CydeLix.Engines.AutoBeast.Scanning;
using CydeLix.Engines.AutoBeast.Store;

// Request and summary records exchanged with the Auto Beast engine. Every
// record uses init-only setters, so an absent optional field keeps its default.

namespace CydeLix.Engines.AutoBeast;

/// <summary>The standing summary the overview panel starts from.</summary>
public sealed record AutoBeastSummary
{
    /// <summary>The map the estimate rests on.</summary>
    public string ScanId { get; init; }

    /// <summary>When that map was fetched, UTC.</summary>
    public DateTime? ScannedUtc { get; init; }

    /// <summary>Every byte the map found, whether or not the rules would act on it.</summary>
    public long ReclaimableBytes { get; init; }

    /// <summary>What the current defaults would actually reclaim.</summary>
    public long GuidedBytes { get; init; }

    /// <summary>The part of <see cref="ReclaimableBytes"/> no rule has a plan for.</summary>
    public long UnaccountedBytes { get; init; }

    /// <summary>How many findings back the estimate.</summary>
    public int Findings { get; init; }

    /// <summary>When an optimisation last completed; null until one has.</summary>
    public DateTime? LastRunUtc { get; init; }
}

/// <summary>Asks the engine to keep the machine reclaimed.</summary>
public sealed record AutoBeastRunRequest
{
    /// <summary>The profile to act under; "" means the default.</summary>
    public string ProfileId { get; init; } = "";

    /// <summary>Who triggered the run; null lets the engine choose.</summary>
    public RunActor? Actor { get; init; }

    /// <summary>Whether the run goes to the background; null leaves it to the engine.</summary>
    public bool? Background { get; init; }
}

/// <summary>Asks for an optimisation run's dry-run preview.</summary>
public sealed record AutoBeastPreviewRequest
{
    /// <summary>The profile to preview under; "" means the default.</summary>
    public string ProfileId { get; init; } = "";
}

/// <summary>Identifies one bloat vector, for requests that need no other argument.</summary>
public sealed record VectorIdRequest
{
    /// <summary>The vector's id.</summary>
    public string VectorId { get; init; } = "";
}

/// <summary>Asks for the stored run history.</summary>
public sealed record HistoryRequest
{
    /// <summary>Caps how many stored runs come back; null sets no cap.</summary>
    public int? Limit { get; init; }
}
