namespace CydeLix.Engines.Safety;

/// <summary>
/// Windows System Restore as <see cref="RestorePointService"/> uses it. The service keeps the
/// rules (caching, polling, reuse window, status); this interface only reaches Windows.
/// </summary>
internal interface ISystemRestoreApi
{
    /// <summary>Every restore point Windows lists, in no particular order.</summary>
    IReadOnlyList<RawRestorePoint> ListRestorePoints();

    /// <summary>Whether System Protection is on; null when that cannot be read.</summary>
    bool? IsProtectionEnabled();

    /// <summary>Asks Windows for a new point; returns the Win32 result code (0 = accepted).</summary>
    uint CreateRestorePoint(string description, uint restorePointType, uint eventType);

    /// <summary>The minimum minutes Windows keeps between two points; null when not set.</summary>
    uint? GetCreationFrequencyMinutes();

    /// <summary>Sets that minimum; null removes the setting, so Windows' default applies.</summary>
    void SetCreationFrequencyMinutes(uint? minutes);
}
