using System;
using System.Collections.Generic;
using System.Linq;
using CydeLix.Engines.Tuning.Copilot.Knowledge;

namespace CydeLix.Engines.Tuning.Copilot.Understanding;

/// <summary>The single source of truth for intents, phrases, keywords and negatives.</summary>
public static partial class Intents
{
    /// <summary>
    /// Null until All is first read; not guarded against concurrent first access, so two threads
    /// may each build and link a set.
    /// </summary>
    static IntentDef[]? _all;
    /// <summary>Skill ids that are the handwritten guide for a Wave topic (knowledge.wN.x). Derived once from
    ///          Topics so there is no second list to maintain.</summary>
    static HashSet<string>? _waveGuides;

    static IntentDef I(string id, string family, string label, string example, FactNeeds needs, string[] phrases,
        string[]? keywords = null, string[]? negatives = null, string[]? boosts = null, string[]? required = null,
        string[]? overrides = null, double threshold = 2d)
        => new IntentDef
        {
            Id = id, Family = family, ClarifyLabel = label, ClarifyExample = example, Needs = needs, Phrases = phrases,
            Keywords = keywords ?? Array.Empty<string>(), Negatives = negatives ?? Array.Empty<string>(),
            EntityBoosts = boosts ?? Array.Empty<string>(), RequiredEntities = required ?? Array.Empty<string>(),
            Overrides = overrides ?? Array.Empty<string>(), Threshold = threshold
        };

    static string[] P(params string[] x) => x;

    /// <summary>True when this skill is a guide answer on the requesting Wave's own ground — the class both
    ///          InquiryState (keeps it inquirable) and Completeness (cites it as "local") defer to.</summary>
    public static bool IsWaveGuide(string intentId)
        => (_waveGuides ??= new HashSet<string>(Topics.WaveIds.Select(id => $"knowledge.{id}"), StringComparer.Ordinal))
           .Contains(intentId);

    /// <summary>
    /// Built lazily on first read and cached; Link mutates Overrides in place, so it must run
    /// exactly once over the concatenated array, before any Find.
    /// </summary>
    public static IReadOnlyList<IntentDef> All => _all ??= Link(
        Storage.Concat(Cleaner).Concat(Duplicates).Concat(Performance).Concat(MemoryAndDrivers).Concat(Wave)
        .Concat(Startup).Concat(Gaming).Concat(Safety).Concat(Help).Concat(Checkup).Concat(SmallTalk).Concat(Meta)
        .Concat(Topics.AsIntents()).ToArray());

    /// <summary>Wires the two ends of Topics.Wave.Overrides. A Wave skill is blocked by any durable fact on a
    ///          topic key; a guide drops those same overrides — a generic skill never blocks its own topic.
    ///          A fact skill (a Londoner class) also countersigns every topic key, guide-interlocks included:
    ///          knowing which process hurts does not warrant a durable wave action, and without this the guide
    ///          would revoke as a topic abstention what the interlock exists to allow.</summary>
    static IntentDef[] Link(IntentDef[] all)
    {
        var guideIds = Topics.WaveIds.Select(id => $"knowledge.{id}").ToArray();
        var guideSet = new HashSet<string>(guideIds, StringComparer.Ordinal);
        foreach (var i in all)
        {
            // A guide drops any override naming a fact skill, so a guide never revokes on a fact
            // class's ground; matching is by prefix, so every id under these prefixes counts.
            if (guideSet.Contains(i.Id))
                i.Overrides = i.Overrides.Where(o => !FactSkillPrefixes.Any(p => o.StartsWith(p, StringComparison.Ordinal))).ToArray();
            else if (FactSkillPrefixes.Any(p => i.Id.StartsWith(p, StringComparison.Ordinal)))
                i.Overrides = i.Overrides.Union(guideIds).ToArray();
        }
        return all;
    }

    /// <summary>Skill-id prefixes of the classes that own durable machine facts (durable revokes policy).</summary>
    static readonly string[] FactSkillPrefixes = { "londoner.", "duplicates-fact.", "migration-fact." };
    /// <summary>
    /// Ordinal equality and first match win, so a duplicated id resolves to the earlier family in
    /// All's concatenation order; returns null when absent.
    /// </summary>
    public static IntentDef? Find(string id) => All.FirstOrDefault(i => i.Id == id);

    /// <summary>Pipe-joined OS stop names, derived from the catalogue so a new bug-check needs no surgery here.</summary>
    static string StopNames => string.Join("|", DriverReference.StopCodes.Select(s => s.Name.ToLowerInvariant()));

    /// <summary>Pipe-joined stop-code hex (both 0x...8 forms) — the long tail of natural user queries.</summary>
    static string StopHex => string.Join("|", DriverReference.StopCodes.SelectMany(s =>
        new[] { s.Hex.ToLowerInvariant(), "0x" + s.Hex[2..].ToLowerInvariant().PadLeft(8, '0') }).Distinct());
}
