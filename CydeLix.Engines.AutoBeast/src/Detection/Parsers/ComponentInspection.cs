/*
 * Turns the text output of a component store analysis and of a reserved storage query into typed
 * records. ParseAnalyzeComponentStore takes the trimmed, non-blank lines from Lines and splits
 * each at its first colon with SplitLabel. It matches each label by case-insensitive substring and
 * converts the value with ByteParsing.ParseHumanBytes, ParseInt, ParseLocalDate or IsYes.
 * ParseReservedStorageState reads the state from the first line that mentions reserved storage.
 */
using System.Globalization;

namespace CydeLix.Engines.AutoBeast.Detection.Parsers;

public sealed record ComponentStoreFacts(
    long ExplorerReportedBytes,
    long ActualBytes,
    long SharedWithWindowsBytes,
    long BackupsAndDisabledBytes,
    long CacheAndTemporaryBytes,
    DateTime? LastCleanupUtc,
    int PackagesTotal,
    int PackagesReclaimable,
    bool CleanupRecommended);

public sealed record ReservedStorageState(bool Enabled, string Raw);

public static class DismParser
{
    public static ComponentStoreFacts? ParseAnalyzeComponentStore(string output)
    {
        if (string.IsNullOrWhiteSpace(output)) return null;
        long? explorer = null, actual = null, shared = null, backups = null, cache = null;
        DateTime? cleanup = null;
        int packages = 0, reclaimable = 0;
        bool recommended = false;
        // When a label appears on several lines, the last one wins, because each match overwrites
        // the variable.
        foreach (var line in Lines(output))
        {
            if (!SplitLabel(line, out var label, out var value)) continue;
            if (Has(label, "Explorer Reported Size")) explorer = ByteParsing.ParseHumanBytes(value);
            else if (Has(label, "Actual Size of Component Store")) actual = ByteParsing.ParseHumanBytes(value);
            else if (Has(label, "Shared with Windows")) shared = ByteParsing.ParseHumanBytes(value);
            else if (Has(label, "Backups and Disabled Features")) backups = ByteParsing.ParseHumanBytes(value);
            else if (Has(label, "Cache and Temporary Data")) cache = ByteParsing.ParseHumanBytes(value);
            else if (Has(label, "Date of Last Cleanup")) cleanup = ParseLocalDate(value);
            else if (Has(label, "Number of Reclaimable Packages")) reclaimable = ParseInt(value);
            else if (Has(label, "Number of Packages")) packages = ParseInt(value);
            else if (Has(label, "Cleanup Recommended")) recommended = IsYes(value);
        }
        // The actual store size is the only required field; any other missing size becomes 0, and
        // missing counts stay 0.
        if (actual is null) return null;
        return new ComponentStoreFacts(explorer ?? 0, actual.Value, shared ?? 0, backups ?? 0, cache ?? 0, cleanup, packages,
            reclaimable, recommended);
    }

    public static ReservedStorageState? ParseReservedStorageState(string output)
    {
        if (string.IsNullOrWhiteSpace(output)) return null;
        // Raw keeps the whole trimmed output, not only the line that matched.
        var raw = output.Trim();
        foreach (var line in Lines(output))
        {
            if (!line.Contains("reserved storage", StringComparison.OrdinalIgnoreCase)) continue;
            // "disabled" is tested first, so a line containing both words counts as disabled. A
            // reserved storage line with neither word is skipped, and the next one is tried.
            if (line.Contains("disabled", StringComparison.OrdinalIgnoreCase)) return new ReservedStorageState(false, raw);
            if (line.Contains("enabled", StringComparison.OrdinalIgnoreCase)) return new ReservedStorageState(true, raw);
        }
        return null;
    }

    /// <summary>
    /// Converts CRLF and lone CR to LF before splitting, so output with any line ending yields the
    /// same trimmed, non-empty lines.
    /// </summary>
    internal static IEnumerable<string> Lines(string output) =>
        output.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);

    internal static bool SplitLabel(string line, out string label, out string value)
    {
        label = "";
        value = "";
        // Splits at the first colon, so "Time : 10:30" gives label "Time" and value "10:30". A
        // missing colon or one at index 0 returns false.
        int colon = line.IndexOf(':');
        if (colon <= 0) return false;
        label = line[..colon].Trim();
        value = line[(colon + 1)..].Trim();
        return label.Length > 0;
    }

    private static bool Has(string label, string needle) =>
        label.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches on prefix, so "Yes" and "True, ..." both count; anything else is false.
    /// </summary>
    private static bool IsYes(string value) =>
        value.StartsWith("yes", StringComparison.OrdinalIgnoreCase) || value.StartsWith("true", StringComparison.OrdinalIgnoreCase);

    private static int ParseInt(string value) =>
        int.TryParse(new string(value.TakeWhile(char.IsDigit).ToArray()), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>
    /// Tries the fixed formats, then invariant culture, then current culture, assuming local time,
    /// and returns UTC; null when all three fail.
    /// </summary>
    internal static DateTime? ParseLocalDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (DateTime.TryParseExact(value, DateFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal | DateTimeStyles.AllowWhiteSpaces, out var dt))
            return dt.ToUniversalTime();
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal | DateTimeStyles.AllowWhiteSpaces, out dt))
            return dt.ToUniversalTime();
        if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal | DateTimeStyles.AllowWhiteSpaces, out dt))
            return dt.ToUniversalTime();
        return null;
    }

    private static readonly string[] DateFormats =
    [
        "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd H:mm:ss", "yyyy-MM-dd HH:mm",
        "M/d/yyyy h:mm:ss tt", "M/d/yyyy H:mm:ss", "dd.MM.yyyy HH:mm:ss", "dd/MM/yyyy HH:mm:ss"
    ];
}

public sealed record DriverPackageFacts(
    string PublishedName,
    string? OriginalName,
    string? Provider,
    string? ClassName,
    string? Version,
    DateTime? Date,
    bool InUse);
