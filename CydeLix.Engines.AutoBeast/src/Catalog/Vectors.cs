/*
 * Gathers the vector definitions of twelve category lists into one catalog, built once on first
 * use, and serves id lookup, domain filtering, validation and the distinct cleaner rule ids over
 * it.
 */
using CydeLix.Engines.AutoBeast.Catalog;

namespace CydeLix.Engines.AutoBeast.Catalog;

/// <summary>
/// Registry of every <see cref="VectorDefinition"/> available to the engine.
/// </summary>
public static class Vectors
{
    private static readonly Lazy<IReadOnlyList<VectorDefinition>> _all =
        new(Build);

    /// <summary>
    /// ToDictionary throws if two vectors share an id, ignoring case, so the first Find fails on
    /// such a catalog.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, VectorDefinition>> _byId =
        new(() => All.ToDictionary(v => v.Id, StringComparer.OrdinalIgnoreCase));

    public static IReadOnlyList<VectorDefinition> All => _all.Value;

    /// <summary>
    /// A null or unknown id yields null rather than an exception.
    /// </summary>
    public static VectorDefinition? Find(string? id)
        => id is not null && _byId.Value.TryGetValue(id, out var v) ? v : null;

    public static IEnumerable<VectorDefinition> ByDomain(BloatDomain domain)
        => All.Where(v => v.Domain == domain);

    /// <summary>Structural validation of the whole catalog.</summary>
    public static IReadOnlyList<string> Validate() => CatalogRules.Validate(All);

    /// <summary>
    /// Every cleaner rule id the detectors reference.
    /// </summary>
    public static IReadOnlyList<string> CleanerRuleIds
        => All.Select(v => v.Detector).OfType<CleanerRuleDetector>()
            .Select(d => d.RuleId).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Runs at most once through the Lazy above, so every later read of All returns this same list.
    /// </summary>
    private static IReadOnlyList<VectorDefinition> Build()
    {
        var all = new List<VectorDefinition>(128);
        // The order added here is the order All and ByDomain report.
        all.AddRange(UpgradeVectors.All);
        all.AddRange(ReservationVectors.All);
        all.AddRange(WindowsCacheVectors.All);
        all.AddRange(BrowserVectors.All);
        all.AddRange(DriverVectors.All);
        all.AddRange(DiagnosticsVectors.All);
        all.AddRange(RunawayVectors.All);
        all.AddRange(DeveloperVectors.All);
        all.AddRange(GamingVectors.All);
        all.AddRange(InstallerVectors.All);
        all.AddRange(CloudVectors.All);
        all.AddRange(AppxVectors.All);
        return all;
    }
}
