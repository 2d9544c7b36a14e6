using System.Globalization;
using CydeLix.Core.Settings;

namespace CydeLix.App.Host;

/// <summary>
/// The window's own background for each theme: what shows before the page paints and behind it
/// while it loads, so it matches the page's background.
/// </summary>
internal static class ThemePalette
{
    public const string Dark = "#070B14";
    public const string Light = "#F5F7FB";
    public const string Black = "#000000";

    public static string BackgroundHex(ThemeMode mode, bool systemUsesLight) => mode switch
    {
        ThemeMode.Light => Light,
        ThemeMode.Oled or ThemeMode.HighContrast => Black,
        ThemeMode.System => systemUsesLight ? Light : Dark,
        _ => Dark,
    };

    /// <summary>"#RRGGBB" as bytes; anything else gives the dark background.</summary>
    public static (byte R, byte G, byte B) ToRgb(string hex)
    {
        var s = hex.TrimStart('#');
        if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            return ToRgb(Dark);
        return ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }
}
