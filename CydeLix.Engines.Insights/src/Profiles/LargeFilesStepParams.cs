namespace CydeLix.Engines.Insights.Profiles;

/// <summary>
/// 1,073,741,824 bytes is 1024³, one GiB; OlderThanDays defaults to 180.
/// </summary>
public sealed record LargeFilesStepParams
{
    /// <summary>Minimum file size in bytes (default 1 GiB).</summary>
    public long MinBytes { get; init; } = 1_073_741_824L;

    /// <summary>Minimum age in days (default 180).</summary>
    public int OlderThanDays { get; init; } = 180;

    public IReadOnlyList<string>? Roots { get; init; }

    /// <summary>
    /// Defaults to 50, which looks like a cap on listed files.
    /// </summary>
    public int Limit { get; init; } = 50;
}
