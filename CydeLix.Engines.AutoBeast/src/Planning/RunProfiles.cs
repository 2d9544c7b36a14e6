/*
 * Holds four built-in run presets and turns a preset into an ordered list of catalog vector ids.
 * Find looks a preset up in All by its trimmed id, ignoring case. VectorIdsFor walks the catalog
 * once. It applies the domain, wanted-id, excluded-id and Quick filters in turn, and keeps each
 * surviving id once, in catalog order.
 */
using System.Linq;

namespace CydeLix.Engines.AutoBeast.Planning;

/// <summary>Built-in plan presets.</summary>
public static class RunProfiles
{
    public const string DailyLight = "daily-light";
    public const string WeeklyDeep = "weekly-deep";
    public const string SpaceEmergency = "space-emergency";
    public const string GamingClean = "gaming-clean";

    /// <summary>
    /// Prefixed to each preset id to form its schedule profile id, so daily-light is scheduled as
    /// autobeast-daily-light.
    /// </summary>
    private const string SchedulePrefix = "autobeast-";

    /// <summary>
    /// Blank or null input returns null before any trimming. Otherwise the first preset whose id
    /// equals the trimmed input, ignoring case, wins.
    /// </summary>
    public static AutoBeastProfile? Find(string id)
        => string.IsNullOrWhiteSpace(id) ? null : All.FirstOrDefault(p => p.Id.Equals(id.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Resolves a profile's domain and id filters against a catalog.</summary>
    public static IReadOnlyList<string> VectorIdsFor(AutoBeastProfile profile, IReadOnlyList<Catalog.VectorDefinition> catalog)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(catalog);

        // A null or empty Domains list means no domain filter at all, so every domain passes
        // rather than none.
        var domains = profile.Domains is { Count: > 0 } list ? new HashSet<BloatDomain>(list) : null;
        // Likewise, a null or empty VectorIds list admits every id.
        var wanted = profile.VectorIds is { Count: > 0 } ids
            ? new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase) : null;
        // Exclusion is checked after the wanted set, so an id that is both wanted and excluded is
        // dropped.
        var excluded = new HashSet<string>(profile.ExcludeVectorIds ?? [], StringComparer.OrdinalIgnoreCase);
        var result = new List<string>(catalog.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in catalog)
        {
            if (domains is not null && !domains.Contains(v.Domain)) continue;
            if (wanted is not null && !wanted.Contains(v.Id)) continue;
            if (excluded.Contains(v.Id)) continue;
            // A quick profile keeps only quick vectors; a non-quick profile keeps both kinds.
            if (profile.Quick && !v.Quick) continue;
            // For duplicate catalog ids, compared ignoring case, only the first occurrence is
            // kept, in its catalog position.
            if (seen.Add(v.Id)) result.Add(v.Id);
        }

        return result;
    }

    /// <summary>
    /// Weekly deep and Space emergency set no Domains, so VectorIdsFor lets every domain through
    /// for them; Daily light takes every domain except Developer.
    /// </summary>
    public static IReadOnlyList<AutoBeastProfile> All { get; } =
    [
        new()
        {
            Id = DailyLight,
            Name = "Daily light",
            Description = "Regenerating caches, installer and app leftovers, crash dumps and old logs. Quick, conservative and safe to run every day; developer caches, the Recycle Bin and your temp folders are left alone.",
            Icon = "sun",
            Aggressiveness = Core.Settings.SafetyTier.Conservative,
            Quick = true,
            Domains = Enum.GetValues<BloatDomain>().Where(d => d != BloatDomain.Developer).ToArray(),
            ScheduleProfileId = SchedulePrefix + DailyLight,
        },
        new()
        {
            Id = WeeklyDeep,
            Name = "Weekly deep",
            Description = "Everything balanced: component store cleanup, update caches, Delivery Optimization and orphaned app data on top of the daily set. Takes a few minutes; files go to the vault.",
            Icon = "layers",
            Aggressiveness = Core.Settings.SafetyTier.Balanced,
            Quick = false,
            ScheduleProfileId = SchedulePrefix + WeeklyDeep,
        },
        new()
        {
            Id = SpaceEmergency,
            Name = "Space emergency",
            Description = "Every automatic vector at full aggressiveness: Windows.old, hibernation, reserved storage and superseded drivers. Each of those is acknowledged in the plan sheet; an unattended run skips them. Old restore points stay a guided, per-shadow step.",
            Icon = "siren",
            Aggressiveness = Core.Settings.SafetyTier.Aggressive,
            Quick = false,
            ScheduleProfileId = SchedulePrefix + SpaceEmergency,
        },
        new()
        {
            Id = GamingClean,
            Name = "Gaming clean",
            Description = "Shader caches, launcher caches, browser caches and Windows crash dumps. A quick, balanced pass before a big download or install; save games and captures are never touched.",
            Icon = "gamepad-2",
            Aggressiveness = Core.Settings.SafetyTier.Balanced,
            Quick = true,
            Domains = [BloatDomain.Gaming, BloatDomain.Browsers, BloatDomain.WindowsCaches],
            ScheduleProfileId = SchedulePrefix + GamingClean,
        },
    ];
}
