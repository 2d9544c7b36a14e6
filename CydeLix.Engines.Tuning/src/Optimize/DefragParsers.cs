using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CydeLix.Engines.Tuning.Optimize;

/// <summary>MSFT_Volume DriveType codes (the fallback source maps System.IO.DriveType onto them).</summary>
public static class DriveTypes
{
    public const int Unknown = 0;
    public const int Removable = 2;
    public const int Fixed = 3;
    public const int Network = 4;
    public const int Optical = 5;
    public const int RamDisk = 6;
}

/// <summary>One storage-optimizer run the event log (or this app) recorded for a drive.</summary>
/// <param name="Source">What ran, as the log names it ("retrim", "defragmentation", ...).</param>
public sealed record DefragEvent(DateTime Utc, string Letter, string Source)
{
    /// <summary>The run for display: "retrim on 2024-05-01".</summary>
    public string Operation => $"{Source} on {Utc.ToLocalTime():yyyy-MM-dd}";
}

/// <summary>What one defrag.exe pass reported.</summary>
public sealed record DefragReport(
    bool Succeeded,
    double? FragmentationPercent,
    double? TrimmedGigabytes,
    double? SlabEfficiencyPercent,
    string? Error);

/// <summary>
/// Reads the Microsoft-Windows-Defrag event 258 records that <c>wevtutil qe /f:xml</c> prints:
/// one &lt;Event&gt; element after another, each with the operation and the "(C:)" volume as its
/// event data.
/// </summary>
public static class DefragEventParser
{
    private static readonly Regex Volume = new(@"^\(?(?<l>[A-Za-z]):\\?\)?$", RegexOptions.Compiled);

    public static IReadOnlyList<DefragEvent> Parse(string? xml)
    {
        var list = new List<DefragEvent>();
        if (string.IsNullOrWhiteSpace(xml)) return list;
        XElement root;
        // The output has no single root element, so one is put around it.
        try { root = XElement.Parse("<Events>" + xml + "</Events>"); }
        catch (System.Xml.XmlException) { return list; }
        foreach (var ev in root.Elements().Where(e => e.Name.LocalName == "Event"))
        {
            var time = ev.Descendants().FirstOrDefault(e => e.Name.LocalName == "TimeCreated")?.Attribute("SystemTime")?.Value;
            if (!DateTime.TryParse(time, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc)) continue;
            var data = ev.Descendants().Where(e => e.Name.LocalName == "Data").Select(e => e.Value.Trim()).ToList();
            string? letter = null, source = null;
            foreach (var d in data)
            {
                var m = Volume.Match(d);
                if (m.Success) letter ??= m.Groups["l"].Value.ToUpperInvariant();
                else if (d.Length > 0) source ??= d;
            }
            if (letter is null) continue;
            list.Add(new DefragEvent(DateTime.SpecifyKind(utc, DateTimeKind.Utc), letter, source ?? "optimization"));
        }
        return list;
    }

    /// <summary>The newest event per drive letter.</summary>
    public static Dictionary<string, DefragEvent> LatestPerLetter(IEnumerable<DefragEvent> events)
    {
        var latest = new Dictionary<string, DefragEvent>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in events)
            if (!latest.TryGetValue(e.Letter, out var seen) || e.Utc > seen.Utc) latest[e.Letter] = e;
        return latest;
    }
}

/// <summary>Reads defrag.exe's report and its /U progress lines (English output).</summary>
public static class DefragOutputParser
{
    private static readonly Regex Progress = new(@"(?<p>\d{1,3}(?:[.,]\d+)?)\s*%\s*complete", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Fragmented = new(@"fragmented space\s*=\s*(?<p>\d+(?:[.,]\d+)?)\s*%", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Trimmed = new(@"space trimmed\s*=\s*(?<n>\d+(?:[.,]\d+)?)\s*(?<u>[KMGT]B)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Efficiency = new(@"efficiency\s*=\s*(?<p>\d+(?:[.,]\d+)?)\s*%", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HResult = new(@"\(0x[0-9A-Fa-f]{8}\)", RegexOptions.Compiled);

    /// <summary>The percentage in a "Retrim:  45% complete..." line, or null for any other line.</summary>
    public static double? ProgressFromLine(string line)
    {
        var m = Progress.Match(line);
        return m.Success ? Math.Clamp(Number(m.Groups["p"].Value), 0, 100) : null;
    }

    public static DefragReport Parse(string? output, int exitCode)
    {
        var text = output ?? "";
        double? fragmentation = Fragmented.Match(text) is { Success: true } f ? Number(f.Groups["p"].Value) : null;
        double? trimmed = null;
        if (Trimmed.Match(text) is { Success: true } t)
        {
            var n = Number(t.Groups["n"].Value);
            trimmed = t.Groups["u"].Value.ToUpperInvariant() switch
            {
                "KB" => n / (1024 * 1024),
                "MB" => n / 1024,
                "TB" => n * 1024,
                _ => n,
            };
        }
        double? efficiency = Efficiency.Match(text) is { Success: true } e ? Number(e.Groups["p"].Value) : null;

        string? error = null;
        if (exitCode != 0)
        {
            var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            // defrag names the failure on a line carrying the HRESULT; else its last line says it.
            error = lines.FirstOrDefault(l => HResult.IsMatch(l))
                    ?? lines.LastOrDefault()
                    ?? $"defrag exited with code {exitCode}";
        }
        return new DefragReport(exitCode == 0, fragmentation, trimmed, efficiency, error);
    }

    private static double Number(string s) => double.Parse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
}

/// <summary>Reads <c>fsutil behavior query DisableDeleteNotify</c>.</summary>
public static class FsutilParser
{
    private static readonly Regex Line = new(@"^\s*(?<fs>NTFS|ReFS)?\s*DisableDeleteNotify\s*=\s*(?<v>\d)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Whether TRIM is on for <paramref name="fileSystem"/>: DisableDeleteNotify 0 means on. A
    /// line naming the file system wins over an unlabelled one (older Windows prints one line
    /// for all); null when neither is there.
    /// </summary>
    public static bool? TrimEnabledFor(string output, string? fileSystem)
    {
        bool? general = null;
        foreach (Match m in Line.Matches(output ?? ""))
        {
            var enabled = m.Groups["v"].Value == "0";
            var fs = m.Groups["fs"].Value;
            if (fs.Length == 0) general ??= enabled;
            else if (fs.Equals(fileSystem, StringComparison.OrdinalIgnoreCase)) return enabled;
        }
        return general;
    }
}
