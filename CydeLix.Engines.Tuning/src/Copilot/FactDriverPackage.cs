namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>One third-party driver package in the Windows driver store (pnputil view).</summary>
public sealed record FactDriverPackage(
    string PublishedName = "",
    string OriginalName = "",
    string Provider = "",
    string ClassName = "",
    string? Version = null,
    long SizeBytes = 0,
    bool InUse = false,
    bool Superseded = false,
    bool Protected = false);
