using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Thermal;

/// <summary>
/// Defaults, normalization and partial updates for the alert settings.
/// </summary>
public static class ThermalSettingsTools
{
    /// <summary>
    /// These are also the values used when no settings are saved.
    /// </summary>
    public static ThermalAlertSettings Defaults() => new()
    {
        Enabled = true,
        Curves = ThermalPresets.Balanced(),
        CooldownMinutes = 15,
        Channels = new ThermalChannels { Windows = true, InApp = true, Copilot = false },
        QuietWhileFullscreen = true,
        BackgroundIntervalSec = 15,
        Preset = "balanced",
    };

    public static ThermalAlertSettings Normalize(ThermalAlertSettings s)
    {
        // Curves are normalized before the missing groups are re-added. Groups taken from Balanced
        // are added as they are.
        var curves = ThermalCurves.NormalizeAll(s.Curves);

        // A built-in group missing from the saved curves is re-added from
        // Balanced rather than dropped.
        foreach (var add in ThermalPresets.Balanced()
            .Where(c => !curves.Any(x => string.Equals(x.Target, c.Target, StringComparison.OrdinalIgnoreCase))))
        {
            // Added after normalization, so settings saved with a group missing still detect as
            // Balanced when the rest matches.
            curves.Add(add);
        }

        // Preset is always recomputed from the curves. A stored or patched preset name is never
        // kept as it is.
        return s with
        {
            Curves = curves,
            CooldownMinutes = Math.Clamp(s.CooldownMinutes, 1, 240),
            BackgroundIntervalSec = Math.Clamp(s.BackgroundIntervalSec, 5, 120),
            Channels = s.Channels ?? new ThermalChannels(),
            Preset = ThermalPresets.Detect(curves),
        };
    }

    /// <summary>Apply a partial update. Unset fields keep their current value.</summary>
    public static ThermalAlertSettings Apply(ThermalAlertSettings cur, ThermalAlertSettingsPatch p)
    {
        var s = cur;

        // Values here are not range-checked. Normalize at the end clamps them, for example a
        // cooldown of 0 becomes 1.
        if (p.Enabled is bool e) s = s with { Enabled = e };
        if (p.CooldownMinutes is int cm) s = s with { CooldownMinutes = cm };
        if (p.BackgroundIntervalSec is int bg) s = s with { BackgroundIntervalSec = bg };
        if (p.QuietWhileFullscreen is bool qf) s = s with { QuietWhileFullscreen = qf };

        if (p.Channels is { } ch)
        {
            // Each channel that is not set keeps its current value, so a patch can turn one
            // channel on or off without sending the others.
            s = s with
            {
                Channels = new ThermalChannels
                {
                    Windows = ch.Windows ?? cur.Channels.Windows,
                    InApp = ch.InApp ?? cur.Channels.InApp,
                    Copilot = ch.Copilot ?? cur.Channels.Copilot,
                },
            };
        }

        // Explicit curves win. Otherwise a preset swaps the built-in groups,
        // but any other curves the user may have saved are preserved.
        if (p.Curves is { } curves)
        {
            // Explicit curves replace the whole list, including curves for unknown targets.
            s = s with { Curves = curves };
        }
        else if (ThermalPresets.Curves(p.Preset) is { } preset)
        {
            // Curves whose target is not a known group survive a preset switch. An unknown preset
            // id leaves the curves unchanged.
            var preserved = cur.Curves.Where(c => !ThermalGroups.TryParse(c.Target, out _));
            s = s with { Curves = preset.Concat(preserved).ToList() };
        }

        return Normalize(s);
    }
}
