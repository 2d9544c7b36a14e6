using System.IO;
using Microsoft.Win32;

namespace CydeLix.App.Host;

/// <summary>One value to write under a key HKCU:.</summary>
internal sealed record RegistryValueSpec(string KeyPath, string ValueName, string Value);

/// <summary>A startup entry CydeLix did not write.</summary>
public sealed record ForeignStartupEntry(string Name, string Command, string Scope, string Reason);

/// <summary>The result of looking at the Run values: whether we are armed, and who else is in there.</summary>
internal sealed record StartupProbe(bool Enabled, ForeignStartupEntry? Foreign);

/// <summary>One value out of a registry key, with the hive it lives in.</summary>
internal sealed record RunValue(RegistryRoot Root, string Name, string Command);

/// <summary>The real registry.</summary>
internal sealed class WindowsRegistry : IRegistryAccess
{
    /// <summary>
    /// Every RegistryRoot value other than CurrentUser maps to HKLM.
    /// </summary>
    private static RegistryKey Hive(RegistryRoot root) =>
        root == RegistryRoot.CurrentUser ? Registry.CurrentUser : Registry.LocalMachine;

    public IReadOnlyDictionary<string, string> ReadStrings(RegistryRoot root, string keyPath)
    {
        // Value names compare case-insensitively, matching how the registry treats them.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var key = Hive(root).OpenSubKey(keyPath);
        if (key == null) return result;
        foreach (var name in key.GetValueNames())
        {
            // Not expanding environment names keeps %VAR% text as stored, so command strings
            // compare against what was written.
            if (key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string s)
                result[name] = s;   // some values are DWORDs; those have no argv to remember
        }
        return result;
    }

    public string? ReadString(RegistryRoot root, string keyPath, string? valueName)
    {
        using var key = Hive(root).OpenSubKey(keyPath);
        return key?.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
    }

    public void WriteString(RegistryRoot root, string keyPath, string valueName, string value)
    {
        // CreateSubKey opens the key if it exists and creates any missing parents otherwise.
        using var key = Hive(root).CreateSubKey(keyPath, true)
            ?? throw new InvalidOperationException($"{keyPath} could not be opened.");
        key.SetValue(valueName, value, RegistryValueKind.String);
    }

    public void DeleteValue(RegistryRoot root, string keyPath, string valueName)
    {
        using var key = Hive(root).OpenSubKey(keyPath, true);
        // Passing false makes deleting an absent value or key a no-op instead of an exception.
        key?.DeleteValue(valueName, false);
    }

    public void DeleteKeyTree(RegistryRoot root, string keyPath) =>
        Hive(root).DeleteSubKeyTree(keyPath, false);
}

/// <summary>
/// What this build puts into the user's registry, and the shapes that make an entry ours.
/// Parsing is here, apart from the reads, so it can be tested on any machine.
/// </summary>
internal static class ShellIntegrationSpec
{
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string RunValueName = "CydeLix";
    public const string LegacyRunValueName = "CleanStrike";
    public const string VerbName = "CydeLix";
    public const string MenuText = "Analyze with CydeLix";
    public const string DirectoryKey = @"Software\Classes\Directory\shell\CydeLix";
    public const string DirectoryBackgroundKey = @"Software\Classes\Directory\Background\shell\CydeLix";
    public const string DriveKey = @"Software\Classes\Drive\shell\CydeLix";

    /// <summary>
    /// Same three paths as DirectoryKey, DirectoryBackgroundKey and DriveKey; keep both in step
    /// when one changes.
    /// </summary>
    public static readonly IReadOnlyList<string> ContextMenuKeys = new[]
    {
        @"Software\Classes\Directory\shell\CydeLix",
        @"Software\Classes\Directory\Background\shell\CydeLix",
        @"Software\Classes\Drive\shell\CydeLix",
    };

    /// <summary>
    /// Includes the legacy exe name so entries starting an older build's exe are still reported.
    /// </summary>
    private static readonly string[] OwnExeNames = { "CydeLix.exe", "CleanStrike.exe" };

    /// <summary>"--minimized": autorun starts without showing the window.</summary>
    public static string RunCommand(string exePath) => $"\"{exePath}\" --minimized";

    /// <summary>Explorer shows this next to the verb; the exe's own icon is the recognisable one.</summary>
    public static string IconValue(string exePath) => exePath + ",0";

    public static string AnalyzeCommand(string exePath, string placeholder) =>
        $"\"{exePath}\" --analyze \"{placeholder}\"";

    public static IReadOnlyList<RegistryValueSpec> ContextMenuValues(string exePath)
    {
        // Capacity 9 is three keys times three values each.
        var values = new List<RegistryValueSpec>(9);
        foreach (var (key, subject) in new[]
        {
            (DirectoryKey, "%1"),             // a folder's own path
            (DirectoryBackgroundKey, "%V"),   // the folder being browsed
            (DriveKey, "%1"),                 // the drive's root path
        })
        {
            values.Add(new RegistryValueSpec(key, "MUIVerb", MenuText));
            values.Add(new RegistryValueSpec(key, "Icon", IconValue(exePath)));
            // A null value name writes the key's default value, which Explorer reads as the verb's
            // command.
            values.Add(new RegistryValueSpec(key + @"\command", null!, AnalyzeCommand(exePath, subject)));
        }
        return values;
    }

    /// <summary>
    /// Tells these shapes apart. The Run value the user asked for is exact; an entry under our
    /// name with any other arguments is not ours; and an entry under the legacy name, or one
    /// that starts one of our exes under a different name, is reported as well. Only the
    /// first such entry is reported.
    /// </summary>
    public static StartupProbe Classify(string exePath, IEnumerable<RunValue> values)
    {
        // Exact string match with the written command, ignoring case; any change to RunCommand
        // makes existing entries read as foreign.
        var ours = RunCommand(exePath);
        var armed = false;
        ForeignStartupEntry? foreign = null;

        foreach (var v in values)
        {
            var isOwnName = v.Name.Equals(RunValueName, StringComparison.OrdinalIgnoreCase);
            var isLegacyName = v.Name.Equals(LegacyRunValueName, StringComparison.OrdinalIgnoreCase);
            // Only an HKCU value counts as armed; the same name and command under HKLM is reported
            // as foreign.
            if (v.Root == RegistryRoot.CurrentUser && isOwnName &&
                v.Command.Equals(ours, StringComparison.OrdinalIgnoreCase))
            {
                armed = true;
                continue;
            }
            // Unrelated startup entries are skipped entirely.
            if (!(isOwnName || isLegacyName || StartsOwnExe(v.Command))) continue;
            // ??= keeps the first match in enumeration order; later matches are dropped.
            foreign ??= new ForeignStartupEntry(v.Name, v.Command,
                v.Root == RegistryRoot.CurrentUser ? "user" : "machine",
                Reason(v, exePath, isOwnName, isLegacyName));
        }
        return new StartupProbe(armed, foreign);
    }

    private static string Reason(RunValue v, string exePath, bool isOwnName, bool isLegacyName)
    {
        // Checked first, so an HKLM entry always gets this reason even if it also has the legacy
        // name or another path.
        if (v.Root == RegistryRoot.LocalMachine)
            return "Registered for all users of this PC; CydeLix only ever registers itself for your account.";
        if (isLegacyName)
            return "Left by a previous build (CleanStrike).";
        // Ours by name or exe but pointing elsewhere, e.g. "D:\old\CydeLix.exe" when running
        // from C:, reports that path.
        var program = ProgramOf(v.Command);
        if (program != null && !program.Equals(exePath, StringComparison.OrdinalIgnoreCase))
            return "Points at a different copy: " + program;
        return isOwnName
            ? "Not written by this build (the arguments differ)."
            : "A startup entry that CydeLix did not write.";
    }

    private static bool StartsOwnExe(string command)
    {
        var program = ProgramOf(command);
        // TrimEnd strips trailing spaces from a quoted path such as "C:\x\CydeLix.exe "
        // before the name match.
        return program != null && OwnExeNames.Any(n => n.Equals(Path.GetFileName(program.TrimEnd()), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The executable a command line starts: unquoted up to the first space, or quoted.
    /// A quoted path missing its closing quote yields the rest of the line.
    /// </summary>
    internal static string? ProgramOf(string command)
    {
        var s = command.Trim();
        if (s.Length == 0) return null;
        if (s[0] == '"')
        {
            var close = s.IndexOf('"', 1);
            // close > 1 also rejects an empty quoted path (""), which yields the remainder after
            // the first quote instead.
            return close > 1 ? s.Substring(1, close - 1) : s.Substring(1);
        }
        var space = s.IndexOf(' ');
        // An unquoted path containing spaces is cut at the first one, e.g. C:\Program Files\...
        // yields C:\Program.
        return space <= 0 ? s : s.Substring(0, space);
    }
}
