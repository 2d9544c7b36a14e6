namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>
/// The driver store packages with their total and superseded sizes.
/// </summary>
public sealed record FactDriverStore(
    bool IsElevated = false,
    FactDriverPackage[]? Packages = null,
    long TotalBytes = 0,
    long SupersededBytes = 0);
