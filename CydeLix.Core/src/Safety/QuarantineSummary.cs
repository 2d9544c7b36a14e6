namespace CydeLix.Core.Safety;

/// <summary>A collection of quarantined items.</summary>
public sealed record QuarantineSummary(
    IReadOnlyList<QuarantineItem> Items,
    long                          TotalBytes,
    int                           Count,
    string                        VaultPath);
