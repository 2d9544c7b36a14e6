namespace CydeLix.Engines.Tuning;

/// <summary>A live hardware reading rendered as an inline card.</summary>
public sealed record DiagnosticCard
{
    /// <summary>Stable metric id, e.g. <c>cpu.freq</c>, <c>gpu.temp</c>.</summary>
    public required string Id { get; init; }
    public required string Title { get; init; }
    /// <summary>
    /// Cards that don't set a status fall back to Info.
    /// </summary>
    public DiagnosticStatus Status { get; init; } = DiagnosticStatus.Info;
    /// <summary>The headline value, already formatted with its unit.</summary>
    public string? Value { get; init; }
    /// <summary>
    /// Detail is required while Value may be null, so a card always has explanatory text even when
    /// there is no headline value.
    /// </summary>
    public required string Detail { get; init; }
    /// <summary>Optional in-app action attached to the reading.</summary>
    public SuggestedAction? Action { get; init; }
}

/// <summary>A one-tap reply chip, surfaced when the next step is ambiguous.</summary>
public sealed record QuickReply(string Label, string Send);

/// <summary>One message in a copilot conversation.</summary>
public sealed record CopilotMessage
{
    public required string Id { get; init; }
    public required string SessionId { get; init; }
    public CopilotRole Role { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so readers never need a null check on the text of a
    /// message.
    /// </summary>
    public string Content { get; init; } = "";
    public DateTime CreatedUtc { get; init; }

    // ── Assistant rendering metadata (null on user messages) ──
    public CopilotEngine? Engine { get; init; }
    public string? Model { get; init; }
    /// <summary>
    /// The assistant metadata lists stay null when absent, so null means not supplied, which is
    /// distinct from an empty list.
    /// </summary>
    public IReadOnlyList<SuggestedAction>? Actions { get; init; }
    public IReadOnlyList<string>? Sources { get; init; }
    public IReadOnlyList<string>? FollowUps { get; init; }
    public IReadOnlyList<QuickReply>? QuickReplies { get; init; }
    public IReadOnlyList<DiagnosticCard>? Diagnostics { get; init; }
    public CopilotFeedback? Feedback { get; init; }
    /// <summary>True if the reply was cut off before Jalvarex finished.</summary>
    public bool? Interrupted { get; init; }
}

/// <summary>Lightweight row for the session rail.</summary>
public sealed record CopilotSession
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public DateTime CreatedUtc { get; init; }
    public DateTime UpdatedUtc { get; init; }
    /// <summary>
    /// Stored with the row so the session rail can show a count without loading the messages.
    /// </summary>
    public int MessageCount { get; init; }
}

/// <summary>
/// Page/selection context threaded back into every send — the Copilot's
/// "eyes" on the UI so its answers are scoped to what the operator is viewing.
/// </summary>
public sealed record CopilotContext(
    string? Page = null,
    string? ScanId = null,
    string? AnalysisId = null,
    string? Selection = null);
