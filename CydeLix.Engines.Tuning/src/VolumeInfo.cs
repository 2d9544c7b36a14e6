using System;

namespace CydeLix.Engines.Tuning;

/// <summary>Volume info. TotalBytes/FreeBytes are total/free bytes.</summary>
public sealed record VolumeInfo
{
    /// <summary>Letter, e.g. C:.</summary>
    public required string Letter { get; init; }

    /// <summary>Volume label.</summary>
    public string Label { get; init; } = "";

    /// <summary>Drive type.</summary>
    public DriveKind Kind { get; init; } = DriveKind.Unknown;

    /// <summary>Total bytes.</summary>
    public long TotalBytes { get; init; }

    /// <summary>Free bytes.</summary>
    public long FreeBytes { get; init; }

    /// <summary>TRIM supported.</summary>
    public bool TrimSupported { get; init; }

    /// <summary>TRIM enabled on OS: true/false/null when unknown.</summary>
    public bool? TrimEnabled { get; init; }

    /// <summary>Fragmentation percent, null when unknown.</summary>
    public double? FragmentationPercent { get; init; }

    /// <summary>Last optimization time UTC, null when unknown.</summary>
    public DateTime? LastOptimizedUtc { get; init; }

    /// <summary>Write amplification hint text, null when none.</summary>
    public string? WriteAmplificationHint { get; init; }

    /// <summary>Recommended optimization.</summary>
    public OptimizeRecommendation Recommendation { get; init; } = OptimizeRecommendation.None;

    /// <summary>Health score 0..100.</summary>
    public double? HealthPercent { get; init; }
}
