/*
 * Holds the teaching guides as topic arrays and joins them, in a fixed order (Part1, Part2, Part3,
 * then memory, driver, thermal and app topics), into one library that is cached on first use. The
 * T, S, Route and Rpc helpers build the topics and their actions. The library is then exposed
 * three ways: as intent definitions of the "knowledge" family, through lookup by id, and as the
 * ids of the memory, driver, thermal and app groups.
 */
using System.Collections.Generic;
using System.Linq;
using CydeLix.Engines.Tuning.Copilot.Understanding;

namespace CydeLix.Engines.Tuning.Copilot.Knowledge;

/// <summary>
/// The teaching guides.
/// </summary>
public static partial class Topics
{
    static readonly Topic[] AppTopics;
    /// <summary>
    /// Filled by AsIntents on its first call and returned unchanged afterwards.
    /// </summary>
    static CydeLix.Engines.Tuning.Copilot.Understanding.IntentDef[]? _intents;
    /// <summary>
    /// Filled by All on first access, so each later read returns the same array.
    /// </summary>
    static Topic[]? _all;
    static readonly Topic[] Part1;
    static readonly Topic[] DriverTopics;
    static readonly Topic[] MemoryTopics;
    static readonly Topic[] Part2;
    static readonly Topic[] Part3;
    static readonly Topic[] ThermalTopics;

    /// <summary>
    /// Null optional arrays become empty arrays. The clarify label and example come from the title,
    /// e.g. "Fan Noise" gives "Read the guide: Fan Noise" and "tell me about fan noise".
    /// </summary>
    static Topic T(string id, string title, string explanation, string[] steps, string worry,
        string[]? phrases = null, string[]? keywords = null, string[]? negatives = null,
        TopicAction[]? actions = null, FactNeeds needs = FactNeeds.None, string? clarify = null,
        string? example = null, string[]? overrides = null, double threshold = 2.5,
        string? direct = null, string[]? related = null, string[]? expert = null)
        => new Topic
        {
            Id = id, Title = title, Explanation = explanation, Steps = steps, WhenToWorry = worry,
            Phrases = phrases ?? System.Array.Empty<string>(),
            Keywords = keywords  ?? System.Array.Empty<string>(),
            Negatives = negatives ?? System.Array.Empty<string>(),
            Actions  = actions   ?? System.Array.Empty<TopicAction>(),
            Needs = needs,
            ClarifyLabel   = clarify  ?? $"Read the guide: {title}",
            ClarifyExample = example  ?? $"tell me about {title.ToLowerInvariant()}",
            Overrides = overrides ?? System.Array.Empty<string>(), Threshold = threshold,
            Direct = direct,
            Related = related ?? System.Array.Empty<string>(),
            Expert = expert ?? System.Array.Empty<string>(),
        };

    static string[] S(params string[] x) => x;
    /// <summary>
    /// A navigation action with a route but no method or parameters, always Safe and without
    /// elevation.
    /// </summary>
    static TopicAction Route(string label, string route) => new(label, route, null, null, RiskTier.Safe, false);
    /// <summary>
    /// Carries a method and parameter object but no route. Risk and elevation are up to the caller.
    /// </summary>
    static TopicAction Rpc(string label, string method, object p,
        RiskTier risk = RiskTier.Safe, bool elevation = false) => new(label, null, method, p, risk, elevation);

    /// <summary>
    /// Builds one intent per topic in All, in the same order, copying the matching fields and
    /// fixing Family to "knowledge".
    /// </summary>
    public static IReadOnlyList<IntentDef> AsIntents()
        => _intents ??= All.Select(t => new IntentDef
        {
            Id = t.IntentId, Family = "knowledge", Phrases = t.Phrases, Keywords = t.Keywords,
            Negatives = t.Negatives, Needs = t.Needs, ClarifyLabel = t.ClarifyLabel,
            ClarifyExample = t.ClarifyExample, Overrides = t.Overrides, Threshold = t.Threshold,
        }).ToArray();

    public static Topic? Find(string idOrIntent)
    {
        // An ordinal prefix check turns "knowledge.x" into "x", so both topic ids and intent ids
        // resolve.
        var id = idOrIntent.StartsWith("knowledge.", System.StringComparison.Ordinal)
            ? idOrIntent["knowledge.".Length..] : idOrIntent;
        // Exact, case-sensitive match that returns the first hit, or null when none matches.
        return All.FirstOrDefault(t => t.Id == id);
    }

    /// <summary>
    /// Leaves out Part1 to Part3 and is rebuilt on each enumeration rather than cached.
    /// </summary>
    public static IEnumerable<string> WaveIds =>
        MemoryTopics.Concat(DriverTopics).Concat(ThermalTopics).Concat(AppTopics).Select(t => t.Id);

    /// <summary>The complete teacher library.</summary>
    public static IReadOnlyList<Topic> All => _all ??= Part1.Concat(Part2).Concat(Part3)
        .Concat(MemoryTopics).Concat(DriverTopics).Concat(ThermalTopics).Concat(AppTopics).ToArray();
}
