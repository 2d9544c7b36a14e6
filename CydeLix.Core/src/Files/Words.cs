namespace CydeLix.Core.Files;

/// <summary>Shared user-facing text bits, so UI strings match the backend's plural/number style.</summary>
public static class Words
{
    /// <summary>"N thing"/"N things" with grouping separated count (used for duplicate groups etc.).</summary>
    public static string Count(long n, string noun, string? plural = null)
        => $"{n:N0} {(n == 1 ? noun : plural ?? noun + "s")}";
}
