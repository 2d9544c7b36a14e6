using System.Text.RegularExpressions;

namespace CydeLix.Engines.AutoBeast.Detection.Parsers;

/// <summary>
/// One shadow copy storage association: the volume it serves, the volume holding the storage,
/// and its used, allocated and maximum sizes in bytes.
/// </summary>
public sealed record ShadowStorageFacts(
    string ForVolume,
    string OnVolume,
    long UsedBytes,
    long AllocatedBytes,
    long MaxBytes,
    bool Unbounded);

/// <summary>
/// One shadow copy: its ID, original volume, the creation time of its set and its type.
/// </summary>
public sealed record ShadowCopyFacts(string Id, string ForVolume, DateTime CreatedUtc, string? Type);

/// <summary>
/// Structured parsers for `vssadmin list shadowstorage` and `vssadmin list shadows`.
/// </summary>
/// <remarks>
/// Storage sizes are read with the shared human-size parser; a size that cannot be read counts
/// as zero.
/// </remarks>
public static class VssadminParser
{
    /// <summary>
    /// Parses <c>vssadmin list shadowstorage</c> output into one record per storage pair. A pair
    /// starts at a `For volume` line; lines before the first one are dropped. When no storage
    /// volume line is seen, the storage volume is the served volume.
    /// </summary>
    public static IReadOnlyList<ShadowStorageFacts> ParseShadowStorage(string output)
    {
        List<ShadowStorageFacts> pairs = new();
        if (string.IsNullOrWhiteSpace(output))
        {
            return pairs;
        }

        string? forVolume = null;
        string? onVolume = null;
        // Sizes default to zero, so a pair missing a size line reports zero bytes for it.
        long used = 0, allocated = 0, max = 0;
        bool unbounded = false;

        void Flush()
        {
            if (forVolume is not null)
            {
                // Without a storage volume line, OnVolume copies ForVolume.
                pairs.Add(new ShadowStorageFacts(forVolume, onVolume ?? forVolume, used, allocated, max, unbounded));
            }

            forVolume = null;
            onVolume = null;
            used = 0;
            allocated = 0;
            max = 0;
            unbounded = false;
        }

        foreach (string line in DismParser.Lines(output))
        {
            if (!DismParser.SplitLabel(line, out string label, out string value))
            {
                continue;
            }

            // Matching uses prefixes, so label suffixes such as "For volume:" variants still
            // match.
            if (label.StartsWith("For volume", StringComparison.OrdinalIgnoreCase))
            {
                Flush();
                forVolume = Volume(value);
            }
            else if (label.StartsWith("Shadow Copy Storage volume", StringComparison.OrdinalIgnoreCase))
            {
                onVolume = Volume(value);
            }
            else if (label.StartsWith("Used Shadow Copy Storage space", StringComparison.OrdinalIgnoreCase))
            {
                // An unreadable size becomes 0 and cannot be told apart from a real zero.
                used = ByteParsing.ParseHumanBytes(value) ?? 0;
            }
            else if (label.StartsWith("Allocated Shadow Copy Storage space", StringComparison.OrdinalIgnoreCase))
            {
                allocated = ByteParsing.ParseHumanBytes(value) ?? 0;
            }
            else if (label.StartsWith("Maximum Shadow Copy Storage space", StringComparison.OrdinalIgnoreCase))
            {
                // "UNBOUNDED" is carried by the flag; the byte count stays zero.
                if (value.StartsWith("UNBOUNDED", StringComparison.OrdinalIgnoreCase))
                {
                    unbounded = true;
                    // Max is zero when unbounded, so check Unbounded before treating MaxBytes as a
                    // limit.
                    max = 0;
                }
                else
                {
                    max = ByteParsing.ParseHumanBytes(value) ?? 0;
                }
            }
        }

        Flush();
        return pairs;
    }

    /// <summary>
    /// Parses <c>vssadmin list shadows</c> output into its shadow records, each with its volume and
    /// the creation time of its set (<see cref="DateTime.MinValue"/> when none was read).
    /// </summary>
    public static IReadOnlyList<ShadowCopyFacts> ParseShadows(string output)
    {
        List<ShadowCopyFacts> shadows = new();
        if (string.IsNullOrWhiteSpace(output))
        {
            return shadows;
        }

        // The set's creation time applies to every shadow listed after it until the next set
        // header.
        DateTime? setCreated = null; // "Contained N shadow copies at creation time", the block's header
        string? id = null;
        string? forVolume = null;
        string? type = null;

        void Flush()
        {
            if (id is not null)
            {
                shadows.Add(new ShadowCopyFacts(id, forVolume ?? "", setCreated ?? DateTime.MinValue, type));
            }

            id = null;
            forVolume = null;
            type = null;
        }

        foreach (string line in DismParser.Lines(output))
        {
            if (!DismParser.SplitLabel(line, out string label, out string value))
            {
                continue;
            }

            if (label.StartsWith("Contents of shadow copy set ID", StringComparison.OrdinalIgnoreCase))
            {
                Flush();
                // Reset here so a set without a creation-time line does not take the previous
                // set's time.
                setCreated = null;
            }
            else if (label.StartsWith("Contained", StringComparison.OrdinalIgnoreCase) &&
                     label.Contains("creation time", StringComparison.OrdinalIgnoreCase))
            {
                // Read as a local time by the shared date helper, even though the field is named
                // CreatedUtc.
                setCreated = DismParser.ParseLocalDate(value);
            }
            else if (label.Equals("Shadow Copy ID", StringComparison.OrdinalIgnoreCase))
            {
                // Each Shadow Copy ID line starts a new record, so several shadows in one set each
                // get their own entry.
                Flush(); // previous shadow's close
                Match guid = GuidPattern.Match(value);
                // The braced GUID is kept when found; otherwise the whole value is used as the ID.
                id = guid.Success ? guid.Value : value;
            }
            else if (label.StartsWith("Original Volume", StringComparison.OrdinalIgnoreCase))
            {
                forVolume = Volume(value);
            }
            else if (label.Equals("Type", StringComparison.OrdinalIgnoreCase))
            {
                type = value;
            }
        }

        // The last shadow has no following ID line to close it, so it is flushed here.
        Flush();
        return shadows;
    }

    /// <summary>Pulls the drive letter from a volume line, falling back to the trimmed value.</summary>
    private static string Volume(string value)
    {
        Match drive = DriveInParens.Match(value);
        // "(C:)" gives "C:" in upper case; a value with no drive in parentheses is kept whole,
        // such as a volume GUID path.
        return drive.Success ? drive.Groups[1].Value.ToUpperInvariant() : value.Trim();
    }

    private static readonly Regex DriveInParens = new Regex(@"\(([A-Za-z]:)\)", RegexOptions.Compiled);
    private static readonly Regex GuidPattern = new Regex(@"\{[0-9a-fA-F-]{36}\}", RegexOptions.Compiled);
}
