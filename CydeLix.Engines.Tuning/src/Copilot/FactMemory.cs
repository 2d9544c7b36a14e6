using System;
using System.Collections.Generic;

namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>
/// A single point in the user's trend history.
/// </summary>
public sealed record FactTrendPoint(
    DateTime Utc = default,
    Dictionary<string, long>? FreeBytesByDrive = null,
    long? JunkBytes = null,
    double? HealthScore = null);

/// <summary>Rolled-up trend summary.</summary>
public sealed record FactTrends(
    FactTrendPoint[]? Points = null,
    long TotalReclaimedBytes = 0,
    int Sessions = 0);

/// <summary>
/// One trait of the machine's profile.
/// </summary>
public sealed record FactDnaTrait(
    string Id = "",
    string Label = "",
    double Value = 0,
    string Description = "");

/// <summary>
/// Machine profile snapshot: three scores plus the traits behind them, stamped with the time it was
/// built. Every member has a default, so an empty record is valid; Traits may be null and callers
/// must treat null as no traits.
/// </summary>
public sealed record FactDna(
    double HealthScore = 0,
    double CleanlinessScore = 0,
    double PerformanceScore = 0,
    FactDnaTrait[]? Traits = null,
    DateTime GeneratedUtc = default);

/// <summary>
/// A recorded action that may be undone.
/// </summary>
public sealed record FactUndo(
    string Id = "",
    string Kind = "",
    string Description = "",
    DateTime CreatedUtc = default,
    bool Reversible = true,
    bool Reverted = false,
    int ItemCount = 0,
    long? Bytes = null);
