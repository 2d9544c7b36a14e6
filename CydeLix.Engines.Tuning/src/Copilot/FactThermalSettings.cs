namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>Per-user Thermal Guard configuration.</summary>
/// <param name="Enabled">Master switch. False = guard fully off.</param>
/// <param name="Curves">Threshold profiles.</param>
/// <param name="CooldownMinutes">Minimum minutes between notifications for the same sensor + severity.</param>
/// <param name="Channels">Where each in-app alert is delivered.</param>
/// <param name="QuietWhileFullscreen">Suppress toasts while a fullscreen app/game is in focus.</param>
/// <param name="BackgroundIntervalSec">In-process background check cadence in seconds.</param>
/// <param name="Preset">Active preset key (informational).</param>
public sealed record FactThermalSettings(
    bool Enabled = false,
    FactThermalCurve[]? Curves = null,
    int CooldownMinutes = 0,
    FactThermalChannels? Channels = null,
    bool QuietWhileFullscreen = false,
    int BackgroundIntervalSec = 0,
    string? Preset = null);
