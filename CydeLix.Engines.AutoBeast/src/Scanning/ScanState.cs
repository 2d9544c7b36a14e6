namespace CydeLix.Engines.AutoBeast.Scanning;

/// <summary>
/// The lifecycle state of a scan.
/// </summary>
public enum ScanState
{
    Running,
    /// <summary>
    /// Running is the only state that is not final.
    /// </summary>
    Completed,
    Failed,
    Cancelled,
}
