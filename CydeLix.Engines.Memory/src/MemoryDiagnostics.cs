/*
 * Immutable records that hold one memory diagnostics snapshot: whether the process was elevated,
 * the last memory test outcome, event and crash lists, and minidump files with their size and UTC
 * time.
 */
namespace CydeLix.Engines.Memory;

public sealed record MemoryTestResult(DateTime Utc, bool Passed, string Summary);

public sealed record MemoryDiagnostics
{
    public bool IsElevated { get; init; }
    public MemoryTestResult? LastMemoryTest { get; init; }
    /// <summary>
    /// Each list defaults to an empty array, so an initializer that leaves it out gives readers an
    /// empty list, not null.
    /// </summary>
    public IReadOnlyList<SystemEvent> WheaEvents { get; init; } = Array.Empty<SystemEvent>();
    public int WheaMemoryErrors { get; init; }
    public IReadOnlyList<SystemEvent> LowMemoryEvents { get; init; } = Array.Empty<SystemEvent>();
    public IReadOnlyList<BugCheckInfo> BugChecks { get; init; } = Array.Empty<BugCheckInfo>();
    public IReadOnlyList<MinidumpInfo> Minidumps { get; init; } = Array.Empty<MinidumpInfo>();
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

public sealed record MinidumpInfo(string Path, long SizeBytes, DateTime Utc);
