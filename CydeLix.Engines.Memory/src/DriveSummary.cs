using System;

namespace CydeLix.Engines.Memory;

/// <summary>Lightweight disk inventory (letter, label, free / total space, kind) with the system drive flagged.</summary>
public sealed record DriveSummary(string Drive, string? Label, long FreeBytes, long TotalBytes, DriveKind Kind, bool IsSystem);
