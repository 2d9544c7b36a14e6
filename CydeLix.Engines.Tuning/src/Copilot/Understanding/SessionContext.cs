/*
 * Holds one conversation's memory so short follow-ups can be resolved against earlier turns. Each
 * exchange is expected to call RememberQuestion first, which advances Turn and records the intent
 * and entities, and then RememberAnswer, which stamps any offered actions with that same Turn.
 * OfferAge measures how many questions have passed since that stamp, and ClearOffer or a deny
 * drops the offer. All writes and the offer accessors share one lock.
 */
namespace CydeLix.Engines.Tuning.Copilot.Understanding;

/// <summary>
/// Per-session memory so short replies ("that one", "repair the bad ones", "why?") resolve against
/// the preceding turn instead of being treated as fresh requests.
/// </summary>
public sealed class SessionContext
{
    public SessionContext(string sessionId) => SessionId = sessionId;
    public string SessionId { get; }

    /// <summary>
    /// Serialises the two Remember methods and the offer accessors, so one turn's updates are
    /// applied together.
    /// </summary>
    private readonly object _gate = new();

    public int Turn { get; private set; }
    public string? LastQuestion { get; private set; }
    public string? LastIntentId { get; private set; }
    public string? LastFamily { get; private set; }
    public string? LastTopicId { get; private set; }
    public string? LastDrive { get; private set; }
    public string? LastProcess { get; private set; }
    public string? LastFolder { get; private set; }
    public string? LastCategory { get; private set; }
    public string? LastService { get; private set; }
    public long? LastBytes { get; private set; }
    public IReadOnlyList<double> LastNumbers { get; private set; } = Array.Empty<double>();
    public IReadOnlyList<SuggestedAction> LastActions { get; private set; } = Array.Empty<SuggestedAction>();
    /// <summary>
    /// Paired with Turn in OfferAge. An offer recorded while answering turn 3 has age 0, and age 1
    /// once the next question raises Turn to 4.
    /// </summary>
    private int _lastActionsTurn = -100;   // the offer expires: confirming a stale one must not run a task
    public IReadOnlyList<string> LastListItems { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<QuickReply> LastQuickReplies { get; private set; } = Array.Empty<QuickReply>();
    public bool LastWasClarify { get; private set; }
    public IReadOnlyList<string> LastClarifyIntents { get; private set; } = Array.Empty<string>();
    public string? LastClarifyText { get; private set; }
    public Entities? LastEntities { get; private set; }
    public string? LastContent { get; private set; }
    public IReadOnlyList<string> LastSources { get; private set; } = Array.Empty<string>();
    public bool CheckupRan { get; private set; }
    public AskMode LastMode { get; private set; }
    public bool LastDeclined { get; private set; }
    public string? LastOpener { get; private set; }
    public IReadOnlyList<string> RecentOpeners { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> Excluded { get; private set; } = Array.Empty<string>();
    public string? LastListIntentId { get; private set; }

    /// <summary>
    /// Call once per incoming question, before its answer is recorded, because Turn increments here
    /// and RememberAnswer reads it.
    /// </summary>
    public void RememberQuestion(string question, Ask ask)
    {
        lock (_gate)
        {
            Turn++;
            LastQuestion = question;
            LastWasClarify = false;

            // Meta, clarify and fallback turns keep the previous intent so follow-ups still resolve against it.
            if (ask.IntentId is not ("meta.confirm" or "meta.sources" or "meta.deny" or "meta.more" or "meta.whyAction" or "clarify" or "fallback"))
            {
                LastIntentId = ask.IntentId;
                LastFamily = ask.Intent?.Family;
                if (ask.IntentId.StartsWith("knowledge.", StringComparison.Ordinal)) LastTopicId = ask.IntentId;
            }
            // Mode and the declined flag are updated for every ask, including the meta turns that
            // keep the previous intent.
            LastMode = ask.Mode;
            LastDeclined = ask.IntentId == "meta.deny";
            // After a deny the offer is gone, so a later "yes" has no action to run.
            if (LastDeclined) LastActions = Array.Empty<SuggestedAction>();

            Entities e = ask.Entities;
            // Only confirm, deny and clarify keep the older entities. Fallback and the other meta
            // turns overwrite them.
            if (ask.IntentId is not ("meta.confirm" or "meta.deny" or "clarify")) LastEntities = e;
            if (ask.IntentId == "clarify") LastClarifyText = ask.Normalized;
            // Each entity slot is overwritten only when the new ask carries that entity, so a
            // drive named two turns ago survives a turn that mentions none.
            if (e.FirstDriveLetter is { } d) LastDrive = d;
            // A process recognised as a game is not remembered as the computer's own process.
            if (e.Processes.FirstOrDefault(x => x.Via != "game") is { } proc) LastProcess = proc.Name;
            if (e.Folders.Count > 0) LastFolder = e.Folders[0];
            if (e.Categories.Count > 0) LastCategory = e.Categories[0];
            if (e.Service is not null) LastService = e.Service;
            // A byte amount is kept only for the storage, cleaner and duplicates families.
            if (e.Bytes is { } b && ask.Intent?.Family is "storage" or "cleaner" or "duplicates") LastBytes = b;
            if (e.Numbers.Count > 0) LastNumbers = e.Numbers;
            // Exclusions accumulate across turns with case-insensitive de-duplication and are
            // never removed here.
            if (e.Excluded.Count > 0) Excluded = Excluded.Concat(e.Excluded).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }

    /// <summary>
    /// Call after the reply for the current question is composed. An answer without actions leaves
    /// the earlier offer in place, still stamped with its old turn.
    /// </summary>
    public void RememberAnswer(CopilotMessage message, IReadOnlyList<string>? listItems = null,
        bool wasClarify = false, string? resolvedDrive = null, string? resolvedProcess = null,
        IReadOnlyList<string>? clarifyIntents = null)
    {
        lock (_gate)
        {
            if (message.Actions is { Count: > 0 }) { LastActions = message.Actions; _lastActionsTurn = Turn; }
            LastQuickReplies = message.QuickReplies ?? Array.Empty<QuickReply>();
            LastClarifyIntents = clarifyIntents ?? Array.Empty<string>();
            if (listItems is { Count: > 0 })
            {
                LastListItems = listItems;
                // Ties the list to the intent recorded by the latest non-meta question, so later
                // references to its items know their source.
                LastListIntentId = LastIntentId;
            }

            LastWasClarify = wasClarify;

            LastSources = message.Sources ?? Array.Empty<string>();
            LastContent = message.Content;
            if (message.Diagnostics is { Count: > 0 }) CheckupRan = true;
            if (resolvedDrive is not null) LastDrive = resolvedDrive;
            if (resolvedProcess is not null) LastProcess = resolvedProcess;

            string opener = Composer.OpenerOf(message.Content);
            LastOpener = opener;
            // Keeps only the six most recent openers, oldest dropped first.
            RecentOpeners = RecentOpeners.Append(opener).TakeLast(6).ToArray();
        }
    }

    public SuggestedAction? PrimaryAction { get { lock (_gate) return LastActions.FirstOrDefault(); } }
    /// <summary>
    /// With no offered actions the age is int.MaxValue, so any freshness check on it fails.
    /// </summary>
    public int OfferAge { get { lock (_gate) return LastActions.Count == 0 ? int.MaxValue : Turn - _lastActionsTurn; } }
    /// <summary>The session's offer is gone: a later confirmation has nothing left to run.</summary>
    public void ClearOffer() { lock (_gate) { LastActions = Array.Empty<SuggestedAction>(); } }
}
