using System.Diagnostics;

namespace CydeLix.Engines.Startup;

/// <summary>Reads the program out of a Run value, a shortcut target or a service's image path.</summary>
internal static class CommandLine
{
    /// <summary>
    /// The executable a command line starts: the quoted part when it opens with a quote, else
    /// everything up to ".exe" (unquoted paths with spaces are common in Run values), else the
    /// first word. Environment variables are expanded first.
    /// </summary>
    public static string? ExecutablePath(string? command)
    {
        var text = Environment.ExpandEnvironmentVariables(command ?? "").Trim();
        if (text.Length == 0) return null;
        if (text[0] == '"')
        {
            var end = text.IndexOf('"', 1);
            var quoted = (end > 0 ? text[1..end] : text[1..]).Trim();
            return quoted.Length > 0 ? quoted : null;
        }
        var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exe > 0) return text[..(exe + 4)];
        var space = text.IndexOf(' ');
        return space > 0 ? text[..space] : text;
    }

    /// <summary>The file's company name, or null when the file cannot be read.</summary>
    public static string? Publisher(string? path)
    {
        try
        {
            if (path is null || !Path.IsPathRooted(path) || !File.Exists(path)) return null;
            var company = FileVersionInfo.GetVersionInfo(path).CompanyName?.Trim();
            return string.IsNullOrEmpty(company) ? null : company;
        }
        catch { return null; }
    }
}
