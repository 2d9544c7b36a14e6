/*
 * Immutable records describing debloat catalogs, disk volumes, game boost sessions, shader caches
 * and restore point status. Every property is init-only, and non-nullable strings and lists
 * default to empty or fixed words, so a record built without values never holds null there.
 * Nullable members are the only ones that can be left unset.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydeLix.Engines.Insights;

public sealed record DebloatCategory
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public IReadOnlyList<DebloatItem> Items { get; init; } = Array.Empty<DebloatItem>();
}

/// <summary>
/// Categories nests each DebloatCategory, which in turn holds its own DebloatItem list.
/// </summary>
public sealed record DebloatCatalog
{
    public IReadOnlyList<DebloatCategory> Categories { get; init; } = Array.Empty<DebloatCategory>();
    public bool IsElevated { get; init; }
}

public sealed record VolumeInfo
{
    public string Letter { get; init; } = "";
    public string Label { get; init; } = "";
    /// <summary>
    /// Falls back to "unknown" unless a kind is set.
    /// </summary>
    public string Kind { get; init; } = "unknown";
    public long TotalBytes { get; init; }
    public long FreeBytes { get; init; }
    public bool TrimSupported { get; init; }
    /// <summary>
    /// Nullable, so null is a third state distinct from false, unlike TrimSupported.
    /// </summary>
    public bool? TrimEnabled { get; init; }
    public double? FragmentationPercent { get; init; }
    public DateTime? LastOptimizedUtc { get; init; }
    public string Recommendation { get; init; } = "none";
}

public sealed record GameProfile
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public bool BuiltIn { get; init; }
}

/// <summary>
/// A default instance is inactive with no session, profile or actions.
/// </summary>
public sealed record BoostState
{
    public bool Active { get; init; }
    public string? SessionId { get; init; }
    public string? ProfileId { get; init; }
    public IReadOnlyList<string> Actions { get; init; } = Array.Empty<string>();
    public long FreedMemoryBytes { get; init; }
}

public sealed record ShaderCache
{
    public string Id { get; init; } = "";
    /// <summary>
    /// Falls back to "other" unless a vendor is set.
    /// </summary>
    public string Vendor { get; init; } = "other";
    public string Name { get; init; } = "";
    public long Bytes { get; init; }
    public long FileCount { get; init; }
}

public sealed record RestorePointStatusDto
{
    public bool Enabled { get; init; }
    public bool IsElevated { get; init; }
    public bool CanCreate { get; init; }
    /// <summary>
    /// Null leaves the time unset, separate from any real date.
    /// </summary>
    public DateTime? LastCreatedUtc { get; init; }
    public string? Reason { get; init; }
}
