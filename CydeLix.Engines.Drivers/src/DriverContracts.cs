/*
 * Declares immutable data shapes passed between callers and driver code: requests carry optional,
 * nullable fields, and the two listing results pair an Available flag and optional Reason with a
 * list. No behaviour lives here; every type is a record with value equality.
 */
using System;
using System.Collections.Generic;

namespace CydeLix.Engines.Drivers;

public sealed record EnableVerifierRequest
{
    public string[]? Drivers { get; init; }
    /// <summary>
    /// Nullable flags keep "not supplied" distinct from an explicit false.
    /// </summary>
    public bool? Acknowledge { get; init; }
    public bool? AcknowledgeNoRestorePoint { get; init; }
}

public sealed record InventoryExportRequest
{
    public string? Format { get; init; }
}

public sealed record ExportFileRequest(string? SuggestedName, string? Content, string? Mime);
public sealed record ExportFileResult(string? Path, bool Cancelled);

public sealed record MinifilterInfo(string Name, string? Altitude, int Instances, int Frame);
public sealed record MinifiltersResult
{
    public bool Available { get; init; }
    public string? Reason { get; init; }
    /// <summary>
    /// Defaults to an empty array, so callers can enumerate without a null check when the
    /// initializer omits it.
    /// </summary>
    public IReadOnlyList<MinifilterInfo> Filters { get; init; } = Array.Empty<MinifilterInfo>();
}

public sealed record BootImpactItem(string Name, string File, int DelayMs, DateTime Utc);
public sealed record BootImpactResult
{
    public bool Available { get; init; }
    public string? Reason { get; init; }
    public IReadOnlyList<BootImpactItem> Items { get; init; } = Array.Empty<BootImpactItem>();
}
