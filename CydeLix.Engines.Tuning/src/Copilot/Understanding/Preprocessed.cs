namespace CydeLix.Engines.Tuning.Copilot.Understanding;

/// <summary>The cleaned-up sentence plus what the wrapping told us.</summary>
public sealed record Preprocessed(
    string Text,
    bool Greeted = false,
    bool Declined = false,
    bool NegatedTopic = false,
    bool Complaint = false,
    bool Scared = false,
    bool YesNoDemanded = false,
    bool Reassure = false,
    bool PressedChip = false,
    // The greeting they opened with. Echoed back so the preface mirrors the person ("hey" back at "hey") instead of defaulting to "Hi.".
    string Greeting = null)
{
    /// <summary>The lines said before the answer.</summary>
    public string Preface()
    {
        var parts = new List<string>();
        // An empty Greeting is treated like none.
        if (Greeted) parts.Add(Greeting is { Length: > 0 } ? Greeting : "Hi."); // mirror the wave; fall back to Hi when no greeting was captured
        if (Declined) parts.Add("Leaving it.");
        // A negated topic takes precedence, and the complaint apology is then skipped.
        if (NegatedTopic) parts.Add("Sorry, my mistake.");
        else if (Complaint) parts.Add("Sorry, straight answer:");
        // The reassurance already covers nervousness, so Scared adds nothing when Reassure is set.
        if (Reassure) parts.Add("Yes, and nothing here runs until you press a button and confirm it, so looking around cannot break anything.");
        else if (Scared) parts.Add("No need to be nervous: nothing changes until you confirm it.");
        // Returns null, not "", when no flag applies, so callers must check for null.
        return parts.Count == 0 ? null : string.Join(" ", parts);
    }
}
