using CydeLix.Core.Logging;

namespace CydeLix.Core.Safety;

/// <summary>One item in the reversible quarantine.</summary>
public sealed record QuarantineItem
{
    public required string Id { get; init; }
    public required string OriginalPath { get; init; }
    public long SizeBytes { get; init; }
    public DateTime QuarantinedUtc { get; init; }
    /// <summary>
    /// ExpiresUtc is stored as its own value rather than recomputed from the retention setting, so
    /// changing the setting leaves existing items unaffected.
    /// </summary>
    public DateTime ExpiresUtc { get; init; }
    public QuarantineSource Source { get; init; }
    /// <summary>
    /// Null when no category is recorded (only Cleaner items carry one).
    /// </summary>
    public string? CategoryId { get; init; }
    public bool IsDirectory { get; init; }
    public bool Restorable { get; init; } = true;
}
