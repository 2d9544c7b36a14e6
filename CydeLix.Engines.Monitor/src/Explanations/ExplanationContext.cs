using System.Collections.Generic;

namespace CydeLix.Engines.Monitor.Explanations;

/// <summary>
/// Everything <see cref="ProcessExplainer"/> knows about a process: identity from the
/// process list, plus activity and the plain-English verdict from the safety
/// assessment. Built by the caller — the explainer itself touches no OS state.
/// </summary>
public sealed record ExplanationContext
{
    /// <summary>Executable name exactly as Windows reports it (e.g. "explorer.exe").</summary>
    public required string Name { get; init; }

    /// <summary>The code's own description from the file's version resource, if any.</summary>
    public string? Description { get; init; }

    /// <summary>
    /// Publisher name from the version resource; trimmed and stripped of a trailing period before
    /// it is shown after "by".
    /// </summary>
    public string? Company { get; init; }

    /// <summary>Category from the safety assessment — the explainer's fallback.</summary>
    public ProcessCategory Category { get; init; }

    /// <summary>Windows services this process hosts (non-empty only for svchost).</summary>
    public IReadOnlyList<string> HostedServices { get; init; } = System.Array.Empty<string>();

    /// <summary>CPU share over the window the monitor sampled, 0–100; null during warm-up.</summary>
    public double? SustainedCpuPercent { get; init; }

    /// <summary>CPU share in the most recent sample, 0–100. Used only as a fallback.</summary>
    public double CpuPercentNow { get; init; }

    /// <summary>
    /// Compared against HighMemoryBytes; 1.5 GB or more adds a memory sentence unless the process
    /// is protected.
    /// </summary>
    public long MemoryBytes { get; init; }

    /// <summary>
    /// Compared against HighIoBytesPerSec; 20 MB/s or more adds a disk sentence unless the process
    /// is protected.
    /// </summary>
    public double IoBytesPerSec { get; init; }

    /// <summary>GPU engine share 0–100, null when unmeasurable.</summary>
    public double? GpuPercent { get; init; }

    /// <summary>
    /// When true, the suspended sentence replaces any CPU sentence, even for a protected process.
    /// </summary>
    public bool IsSuspended { get; init; }

    /// <summary>"monitor" stopped it from here, "gaming" by the Gaming boost, null by other means.</summary>
    public string? SuspendedBy { get; init; }

    /// <summary>True when the process runs from a game location.</summary>
    public bool IsGamePath { get; init; }

    /// <summary>
    /// True when this process is protected (boost / auto / ignore list).
    /// "Sustained busy" for such a process is expected work, and must not be
    /// explained as app misbehaviour.
    /// </summary>
    public bool IsIgnoreProtected { get; init; }
}
