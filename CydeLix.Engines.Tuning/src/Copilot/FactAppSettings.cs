namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>A fact: the app's current settings.</summary>
public sealed record FactAppSettings(
    bool? EfficiencyMode = null,
    string? ExperienceLevel = null,
    bool? MinimizeToTray = null,
    bool? StartWithWindows = null,
    string? SafetyTier = null);
