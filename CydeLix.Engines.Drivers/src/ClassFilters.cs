using System.Text.RegularExpressions;
using CydeLix.Core.Logging;
using Microsoft.Win32;

namespace CydeLix.Engines.Drivers;

/// <summary>
/// Reads and repairs UpperFilters / LowerFilters — the lists Windows starts in front of or
/// behind a device driver at boot. A single value here can stop a device from working, so
/// both halves (reading and restoring) live in one place where the value names and key
/// escaping cannot drift apart.
/// </summary>
internal static class ClassFilters
{
    private const string ClassKey = @"SYSTEM\CurrentControlSet\Control\Class";
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

    public static List<DriverRules.ClassFilterInput> Read()
    {
        var result = new List<DriverRules.ClassFilterInput>();
        using var classes = Registry.LocalMachine.OpenSubKey(ClassKey);
        if (classes is null) return result;

        // Each class is read on its own, so one unreadable key is logged and skipped without
        // ending the scan.
        foreach (var name in classes.GetSubKeyNames())
        {
            try
            {
                using var key = classes.OpenSubKey(name);
                if (key is null) continue;
                // Only multi-string values are read; a filter value of any other type counts as
                // empty.
                var upper = key.GetValue("UpperFilters") as string[] ?? Array.Empty<string>();
                var lower = key.GetValue("LowerFilters") as string[] ?? Array.Empty<string>();
                // Classes without filters are left out, so the result only holds candidates.
                if (upper.Length == 0 && lower.Length == 0) continue;
                // The display name falls back from Class, to the key's default value, to the GUID
                // key name itself.
                var cls = key.GetValue("Class") as string ?? key.GetValue("") as string ?? name;
                result.Add(new DriverRules.ClassFilterInput(name, cls, upper, lower));
            }
            catch (Exception ex)
            { Log.Debug($"Class {name} unreadable: {ex.Message}"); }
        }
        return result;
    }

    /// <summary>
    /// True when something is registered as this service. For a service that lived inside a
    /// driver package this is the tell: the receipt removes it, so it reads as "missing"
    /// even though a driver is left behind and nothing else wants the filter.
    /// </summary>
    public static bool ServiceExists(string name)
    {
        // Empty names or names with path separators are never looked up, because they could reach
        // a different key. They count as existing, so nothing is removed because of them.
        if (string.IsNullOrWhiteSpace(name) || name.Contains('\\') || name.Contains('/'))
            return true;                              // unreadable → treated as "still wanted"
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey($@"{ServicesKey}\{name}");
            // Only the key's presence is checked; its contents are not read.
            return key is not null;
        }
        catch { return true; }
    }

    /// <summary>
    /// The filters a live scan believes are broken: stale, and staying that way.
    /// </summary>
    public static List<ClassFilterIssue> Issues() =>
        DriverRules.DetectFilterIssues(Read(), ServiceExists);

    /// <summary>
    /// Class keys are GUIDs in braces, such as {4d36e967-e325-11ce-bfc1-08002be10318}; this is the
    /// check to run before a name goes into a key path.
    /// </summary>
    public static bool IsClassGuid(string? s) =>
        s is not null && Regex.IsMatch(s, @"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$");

    /// <summary>
    /// Removes one filter and reports which value it was in, so the change can be undone.
    /// </summary>
    public static (bool Changed, string[]? Previous) Remove(string classGuid, FilterKind kind, string filter)
    {
        var valueName = kind == FilterKind.Upper ? "UpperFilters" : "LowerFilters";
        using var key = Registry.LocalMachine.OpenSubKey($@"{ClassKey}\{classGuid}", writable: true)
                        ?? throw new KeyNotFoundException("The device class was not found.");
        // A missing or non-multi-string value is reported as unchanged, with no snapshot to undo.
        if (key.GetValue(valueName) is not string[] current) return (false, null);

        // Every case-insensitive duplicate of the filter is removed, not just the first one.
        var remaining = current.Where(x => !string.Equals(x, filter, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (remaining.Length == current.Length) return (false, current);
        // An empty list is deleted rather than written as an empty multi-string.
        if (remaining.Length == 0) key.DeleteValue(valueName, throwOnMissingValue: false);
        else key.SetValue(valueName, remaining, RegistryValueKind.MultiString);
        // The returned snapshot is the full list as it was before, which Restore needs to find the
        // original position.
        return (true, current);
    }

    /// <summary>
    /// Puts a filter back where it was, and only if something has not already returned.
    /// </summary>
    public static void Restore(string classGuid, FilterKind kind, string[] previous, string filter)
    {
        var valueName = kind == FilterKind.Upper ? "UpperFilters" : "LowerFilters";
        using var key = Registry.LocalMachine.OpenSubKey($@"{ClassKey}\{classGuid}", writable: true)
                        ?? throw new KeyNotFoundException("The device class was not found.");
        var current = key.GetValue(valueName) as string[];
        var restored = ReinsertFilter(current, previous, filter);
        // ReinsertFilter returns the same array when there is nothing to do, so this reference
        // check skips the write.
        if (restored == current) return;
        if (restored.Length == 0) key.DeleteValue(valueName, throwOnMissingValue: false);
        else key.SetValue(valueName, restored, RegistryValueKind.MultiString);
    }

    /// <summary>
    /// Rebuilds a filter value at its original position. <paramref name="previous"/> is a
    /// snapshot: re-appending the filter instead would silently drop everything that changed
    /// since, turning an unintended write into a second unintended write.
    /// </summary>
    internal static string[] ReinsertFilter(string[]? current, string[]? previous, string filter)
    {
        current ??= Array.Empty<string>();
        // If the filter is already present, or there is no snapshot, the current value is kept as
        // it is, so restoring twice never adds a duplicate.
        if (previous is null || current.Any(x => string.Equals(x, filter, StringComparison.OrdinalIgnoreCase)))
            return current;

        var index = Array.FindIndex(previous, x => string.Equals(x, filter, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return current;

        var list = current.ToList();
        // The index is capped at the list length; for example, index 3 into a list of 2 appends at
        // the end.
        list.Insert(Math.Min(index, list.Count), previous[index]);
        return list.ToArray();
    }
}
