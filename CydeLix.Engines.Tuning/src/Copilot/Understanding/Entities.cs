using System;
using System.Collections.Generic;
using System.Linq;

namespace CydeLix.Engines.Tuning.Copilot.Understanding;

/// <summary>
/// The slots an utterance fills, extracted by the <see cref="EntityExtractor"/> and carried on
/// the <see cref="IntentFrame"/>. Every field is OPTIONAL and every collection may be empty —
/// a frame can be a pure intent (<c>cpc.list</c>: nothing else is needed to list what is
/// protected) or an intent that lost its slot (<c>cpc.clean [missing drive]</c> — the planner
/// points back and asks).
///
/// The decomposition is what makes the substrate COMPOSE. Each axis is independent:
/// <list type="bullet">
/// <item>WHAT — the system, a junk category, a disk, a node;</item>
/// <item>HOW MUCH — a number, a size, <c>Wants.Max</c>;</item>
/// <item>FOR WHOSE SAKE — a process, a game, an application, a service;</item>
/// <item>RESTRICTED TO — drives, categories, folders.</item>
/// </list>
/// `cpc.clean C: for Discord of junk under 24h excluding chrome` is an operation with every one
/// of those axes filled — and `docker` changes the target while `backups excluded` changes
/// where the run is allowed to go, without either of them knowing the other exists.
///
/// Every recognizable word becomes a slot. A token the operator said that lands in NO slot is
/// DROPPED.
/// </summary>
public sealed record Entities
{
    /// <summary>Concrete volumes as the operator named them.</summary>
    public IReadOnlyList<DriveRef> Drives { get; init; } = Array.Empty<DriveRef>();

    /// <summary>An exact amount of space (`clean 8gb`).</summary>
    public long? Bytes { get; init; }

    /// <summary>Live processes by name as the operator named them.</summary>
    public IReadOnlyList<ProcessRef> Processes { get; init; } = Array.Empty<ProcessRef>();

    /// <summary>A time window (`cleaned under 24h`).</summary>
    public TimeSpan? Window { get; init; }

    /// <summary>A RELATIVE recency the operator named (`yesterday`, `last week`) that is not turned into a <see cref="Window"/>.</summary>
    public string? TimeWord { get; init; }

    /// <summary>A bare number (`keep 3`, `when was the last time`).</summary>
    public int? Count { get; init; }

    /// <summary>Junk categories as the operator named them.</summary>
    public IReadOnlyList<string> Categories { get; init; } = Array.Empty<string>();

    /// <summary>Filesystem folders as the operator named them (no existence check).</summary>
    public IReadOnlyList<string> Folders { get; init; } = Array.Empty<string>();

    /// <summary>A popup page (`autostart`, `services`, `cosmoguard`, …).</summary>
    public string? Page { get; init; }

    /// <summary>A planner profile (`gamer`, `safe`).</summary>
    public string? Profile { get; init; }

    /// <summary>A permission tier (`plan`, `allow`).</summary>
    public string? Tier { get; init; }

    /// <summary>A resource noun (`network`, `memory`, `ram`, `cpu`, `disk`, `space`, `storage`, `performance`) the operator named.</summary>
    public IReadOnlyList<string> Resources { get; init; } = Array.Empty<string>();

    /// <summary>A 1-based position (`the second one`) into whatever list this session last showed.</summary>
    public int? Ordinal { get; init; }

    /// <summary>The operator spoke about "those" rather than naming them.</summary>
    public bool HasPronoun { get; init; }

    /// <summary>The operator spoke about "that folder" rather than naming it.</summary>
    public bool HasFolderPronoun { get; init; }

    /// <summary>`as much as possible` / `everything` / `all of it`.</summary>
    public bool WantsMax { get; init; }

    /// <summary>Every bare number in the utterance, in order.</summary>
    public IReadOnlyList<double> Numbers { get; init; } = Array.Empty<double>();

    /// <summary>A third-party service product the operator named — `spooler`, `Yandex`, `Vanguard`, `AnyDesk`.</summary>
    public string? Service { get; init; }

    /// <summary>A game the operator named. Separate from <see cref="Service"/>.</summary>
    public string? Game { get; init; }

    /// <summary>How much the operator asked the answer to weigh — <c>high</c> | <c>low</c>.</summary>
    public string? Impact { get; init; }

    /// <summary>Ids the operator named to be left out of this operation — `excluding chrome`, `but not the backups`.</summary>
    public IReadOnlyList<string> Excluded { get; init; } = Array.Empty<string>();

    /// <summary>Ids the operator named as never to be touched — a standing answer, unlike <see cref="Excluded"/>.</summary>
    public IReadOnlyList<string> NeverTouched { get; init; } = Array.Empty<string>();

    /// <summary>The drive the operator put FIRST — the anchor a follow-up's pronoun refers to.</summary>
    public string? FirstDriveLetter => Drives.FirstOrDefault(d => d.Letter is not null)?.Letter;

    /// <summary>The process the operator put FIRST — "show its traffic" after naming `dota2`.</summary>
    public string? FirstProcess => Processes.FirstOrDefault()?.Name;

    /// <summary>Nothing the operator said fit any slot — "yes, that one", "sure".</summary>
    public bool IsEmpty => Drives.Count == 0 && Bytes is null && Processes.Count == 0
        && Window is null && Count is null && Categories.Count == 0 && Folders.Count == 0
        && Page is null && Profile is null && Tier is null && Resources.Count == 0
        && Ordinal is null && Service is null && Game is null;
}
