namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>Windows Superfetch / SysMain service state.</summary>
/// <param name="Status">Service status; "unknown" when not determined.</param>
/// <param name="StartType">Service start type, when known.</param>
public sealed record FactSysMain(
    string Status = "unknown",
    string? StartType = null);
