using System.Globalization;
using System.Text.RegularExpressions;

namespace CydeLix.Engines.AutoBeast.Detection.Parsers;

/// <summary>
/// Structured parsers for the `pnputil /enum-drivers` listing and for lists of driver names
/// reported as in use.
/// </summary>
/// <remarks>
/// `pnputil /enum-drivers` emits a number of label/value lines per driver package
/// (`Published Name`, `Original Name`, `Provider Name`, `Class Name` and `Driver Version` or
/// `Driver date and version`). A `Published Name` line starts a new package.
/// </remarks>
public static class PnputilParser
{
    /// <summary>The date formats tried on the date part of the driver version line, in order.
    /// A date that fails to parse in all of them (and in the current culture) stays null.</summary>
    private static readonly string[] DateFormats = { "MM/dd/yyyy", "M/d/yyyy", "yyyy-MM-dd", "dd.MM.yyyy", "dd/MM/yyyy" };

    /// <summary>
    /// Parses `pnputil /enum-drivers` output into the list of packages, in listing order. Label/value
    /// lines seen before the first `Published Name` line belong to no package and are dropped.
    /// </summary>
    /// <remarks>
    /// `Driver date and version : 09/14/2021 1.9.2.2` carries a date then a version; the version is
    /// the text after the last space and the date is parsed from the rest, staying null when it
    /// cannot be read. Every package is reported as not in use.
    /// </remarks>
    /// <param name="output">Raw stdout of the command.</param>
    /// <returns>Installed packages in listing order. Empty for empty or malformed output.</returns>
    public static IReadOnlyList<DriverPackageFacts> ParseEnumDrivers(string output)
    {
        // Packages are collected in listing order; an empty or whitespace-only output returns this
        // list unfilled rather than null.
        List<DriverPackageFacts> packages = new();
        if (string.IsNullOrWhiteSpace(output))
        {
            return packages;
        }

        string? published = null;
        string? originalName = null;
        string? provider = null;
        string? className = null;
        string? version = null;
        DateTime? date = null;

        // Emits the package being built, then clears every field so nothing carries into the next
        // one. Fields never seen stay empty strings, and the date stays null.
        void Flush()
        {
            if (published is not null)
            {
                packages.Add(new DriverPackageFacts(
                    published,
                    originalName ?? "",
                    provider ?? "",
                    className ?? "",
                    version ?? "",
                    date,
                    InUse: false));
            }

            published = null;
            originalName = null;
            provider = null;
            className = null;
            version = null;
            date = null;
        }

        foreach (string line in DismParser.Lines(output))
        {
            if (!DismParser.SplitLabel(line, out string label, out string value))
            {
                continue;
            }

            if (Is(label, "Published Name"))
            {
                // A new Published Name closes the previous package, so the fields read after it
                // belong to the new package only.
                Flush();
                published = value;
            }
            else if (Is(label, "Original Name"))
            {
                originalName = value;
            }
            else if (Is(label, "Provider Name"))
            {
                provider = value;
            }
            else if (Is(label, "Class Name"))
            {
                className = value;
            }
            else if (Is(label, "Driver Version") || Is(label, "Driver date and version"))
            {
                (date, version) = SplitDateVersion(value);
            }
        }

        // The last package has no following Published Name to close it, so it is flushed here;
        // without this it would be lost.
        Flush();
        return packages;
    }

    /// <summary>
    /// Harvests the .inf names reported as `Driver Name` values in the given output.
    /// </summary>
    /// <remarks>
    /// Only label/value lines labelled `Driver Name` (case-insensitive) whose value ends in `.inf`
    /// count.
    /// </remarks>
    /// <param name="output">Raw stdout of the command.</param>
    /// <returns>The set of .inf names seen as "Driver Name" values in the output.</returns>
    public static IReadOnlySet<string> ParseInUseDriverNames(string output)
    {
        // Case-insensitive set, so "OEM12.INF" and "oem12.inf" are stored once.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(output))
        {
            return names;
        }

        foreach (string line in DismParser.Lines(output))
        {
            // The value must end in .inf, so a Driver Name line holding any other kind of name is
            // ignored.
            if (DismParser.SplitLabel(line, out string label, out string value) &&
                Is(label, "Driver Name") &&
                value.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
            {
                names.Add(value);
            }
        }

        return names;
    }

    /// <summary>
    /// Packages that are superseded, non-in-use, installed with an earlier version of the same provider,
    /// class, and original name, eligible for <c>pnputil /delete-driver</c>.
    /// </summary>
    /// <remarks>
    /// Group by `(original-name, provider, className)` (case-insensitive); the newest by
    /// <see cref="CompareVersions"/> is chosen, then every in-group package whose version is older
    /// than the newest and which is not in use is superseded. In-use ones are excluded because
    /// deleting an actively-loaded driver is not a cleanup.
    /// </remarks>
    /// <param name="all">Installed packages (from <see cref="ParseEnumDrivers"/>).</param>
    /// <returns>Every superseded, non-in-use package.</returns>
    public static IReadOnlyList<DriverPackageFacts> Superseded(IReadOnlyList<DriverPackageFacts> all)
    {
        List<DriverPackageFacts> superseded = new();
        if (all is null || all.Count == 0)
        {
            return superseded;
        }

        // The group key joins the three fields with '|' and compares case-insensitively. A name
        // holding '|' could therefore share a key with a different split.
        foreach (IGrouping<string, DriverPackageFacts> group in all
            .Where(static p => p.OriginalName.Length > 0) // no stable name to target the delete by, left alone
            .GroupBy(static p => $"{p.OriginalName}|{p.Provider}|{p.ClassName}", StringComparer.OrdinalIgnoreCase))
        {
            List<DriverPackageFacts> members = group.ToList();
            // A group of one can never hold an older copy, so it is skipped without comparing
            // versions.
            if (members.Count < 2)
            {
                continue; // a lone package has nothing to supersede
            }

            // Ties keep the earlier package, since b replaces a only when it is strictly newer;
            // with versions 1.0, 2.0, 2.0 the first 2.0 wins.
            DriverPackageFacts newest = members.Aggregate(static (a, b) => CompareVersions(b.Version, a.Version) > 0 ? b : a);
            foreach (DriverPackageFacts p in members)
            {
                // A package with the same version as the newest is not older, so duplicates of the
                // newest version are all kept.
                if (!ReferenceEquals(p, newest) && !p.InUse && CompareVersions(p.Version, newest.Version) < 0)
                {
                    superseded.Add(p);
                }
            }
        }

        return superseded;
    }

    /// <summary>
    /// The newest package in the same <c>(original-name, provider, class)</c> group as
    /// <paramref name="package"/>; null when no package in <paramref name="all"/> belongs to
    /// that group.
    /// </summary>
    public static DriverPackageFacts NewestOfGroup(IReadOnlyList<DriverPackageFacts> all, DriverPackageFacts package)
    {
        // Unlike Superseded, this does not drop packages with an empty OriginalName; they group
        // with each other.
        DriverPackageFacts? newest = null;
        foreach (DriverPackageFacts p in all)
        {
            if (!SameGroup(p, package))
            {
                continue;
            }

            if (newest is null || CompareVersions(p.Version, newest.Version) > 0)
            {
                newest = p;
            }
        }

        // Returns null despite the non-nullable type when nothing matches, for example when the
        // list is empty.
        return newest!;
    }

    private static bool SameGroup(DriverPackageFacts a, DriverPackageFacts b) =>
        string.Equals(a.OriginalName, b.OriginalName, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(a.Provider, b.Provider, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(a.ClassName, b.ClassName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compares two version strings as the dotted-numeric `System.Version` when both read as
    /// one, otherwise as plain ordinal text.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        // Both strings must parse, or the comparison falls back to text. Text order ranks "10.0"
        // below "9.0", and "1.9" (two parts) below "1.9.0" under Version.
        if (Version.TryParse(a, out Version? va) && Version.TryParse(b, out Version? vb))
        {
            return va.CompareTo(vb);
        }

        // Null is treated as an empty string, so a null version sorts before any non-empty one.
        return string.CompareOrdinal(a ?? "", b ?? "");
    }

    /// <summary>
    /// Splits the "Driver date and version" value (`09/02/2024 1.9.2.5`) into a version (the text
    /// after the last space) and a date parsed from the rest, first with the known formats and then
    /// with the current culture.
    /// </summary>
    private static (DateTime? date, string version) SplitDateVersion(string value)
    {
        string[] parts = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            return (null, "");
        }

        if (parts.Length == 1)
        {
            // A lone token is taken as the version with no date, matching the plain "Driver
            // Version" label.
            return (null, parts[0]);
        }

        string version = parts[^1];
        // Every token except the last is rejoined with single spaces as the date text.
        string datePart = string.Join(' ', parts[..^1]);
        DateTime? date = null;
        // Instant in time, not a date-only value: a zone-less read would re-parse the same string
        // to a different instant under a different time zone.
        const DateTimeStyles Styles = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal |
            DateTimeStyles.AllowWhiteSpaces;
        // The exact formats are tried in order, so "03/04/2021" reads as March 4 (MM/dd) before
        // dd/MM is ever tried.
        if (DateTime.TryParseExact(
                datePart, DateFormats, CultureInfo.InvariantCulture, Styles, out DateTime parsed))
        {
            date = parsed;
        }
        else if (DateTime.TryParse(datePart, CultureInfo.CurrentCulture, Styles, out parsed))
        {
            date = parsed;
        }

        return (date, version);
    }

    private static bool Is(string label, string name) => label.Equals(name, StringComparison.OrdinalIgnoreCase);
}
