namespace CydeLix.Core.Settings;

public static class LaunchMode
{
    /// <summary>Whether the UI shell should start hidden: the user's preference, or a "-minimized" argument; an analyze argument always shows it.</summary>
    public static bool StartedHidden(AppSettings settings) => StartedHidden(settings, Environment.GetCommandLineArgs());

    public static bool StartedHidden(AppSettings settings, IReadOnlyList<string> args)
    {
        bool startHidden = settings.StartMinimized;
        foreach (var arg in args)
        {
            // Leading dashes and slashes are stripped, so "--minimized", "/minimized" and
            // "minimized" all match.
            var trimmed = arg.TrimStart('-', '/');
            // An analyze argument takes precedence over "-minimized".
            if (trimmed.Equals("analyze", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("analyze=", StringComparison.OrdinalIgnoreCase))
                return false;
            // Only turns hiding on; no argument can override a StartMinimized preference except an
            // analyze argument.
            if (trimmed.Equals("minimized", StringComparison.OrdinalIgnoreCase)) startHidden = true;
        }
        return startHidden;
    }
}
