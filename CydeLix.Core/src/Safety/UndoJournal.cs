namespace CydeLix.Core.Safety;

/// <summary>One journaled operation, possibly reversible.</summary>
public sealed record UndoEntry
{
    public required string   Id          { get; init; }
    public required UndoKind Kind        { get; init; }
    public required string   Description { get; init; }
    public DateTime  CreatedUtc           { get; init; }
    /// <summary>
    /// Entries default to reversible; set false to journal an operation the Undo command should not
    /// offer.
    /// </summary>
    public bool      Reversible           { get; init; } = true;
    public bool      Reverted             { get; init; }
    public int       ItemCount            { get; init; }
    public long?     Bytes                { get; init; }
    /// <summary>
    /// Number of actions a partial revert undid; it lets an entry show progress when Reverted stays
    /// false.
    /// </summary>
    public int       PartialRevertedCount { get; init; }
    /// <summary>
    /// LastAttemptUtc and LastError describe the most recent revert attempt, null until one is
    /// made.
    /// </summary>
    public DateTime? LastAttemptUtc       { get; init; }
    public string?   LastError            { get; init; }
}

/// <summary>A single canonical action the journal knows how to apply.</summary>
public sealed record UndoStep(
    string  Engine,
    string  Action,
    string  Target,
    string? PreviousValue = null,
    string? Extra         = null);

/// <summary>
/// Outcome of an undo handler: how many actions were attempted, how many
/// were reverted, and the last error if any.
/// </summary>
public sealed record UndoHandlerResult(
    int    Attempted,
    int    Reverted,
    string? LastError = null)
{
    /// <summary>Empty result: nothing attempted, nothing reverted.</summary>
    public static readonly UndoHandlerResult None = new(0, 0, null!);

    /// <summary>
    /// Every attempted action is counted as reverted and no error is carried, e.g. All(3) gives
    /// Attempted 3, Reverted 3.
    /// </summary>
    public static UndoHandlerResult All(int count) => new(count, count, null);
    /// <summary>
    /// Complete is true when nothing was attempted (0 &gt;= 0), so None counts as complete; a
    /// handler reporting more reverts than attempts also counts as complete.
    /// </summary>
    public bool Complete => Reverted >= Attempted;
}

/// <summary>
/// Record of reversible operations. The UI lists the entries; the Undo
/// command picks one and dispatches to the handler registered for its kind.
/// </summary>
public interface IUndoJournal
{
    /// <summary>Journal a reversible operation.</summary>
    Task<UndoEntry> RecordAsync(
        UndoKind kind, string description,
        IReadOnlyList<UndoStep> steps,
        string? quarantineBatchId = null,
        long?   bytes             = null,
        CancellationToken ct      = default);

    Task<IReadOnlyList<UndoEntry>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// Steps are fetched by entry Id, so the Id used here must match an entry returned by
    /// ListAsync.
    /// </summary>
    Task<IReadOnlyList<UndoStep>> StepsAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// A kind with no registered handler cannot be dispatched by ApplyAsync.
    /// </summary>
    void RegisterHandler(UndoKind kind, UndoHandler handler);

    /// <summary>Apply the journaled steps for <paramref name="id"/>.</summary>
    Task<int> ApplyAsync(string id, CancellationToken ct = default);

    /// <summary>Overload that takes an item count; by default the count is
    /// ignored and the call is forwarded to the main overload.</summary>
    Task<UndoEntry> RecordAsync(UndoKind kind, string description,
        IReadOnlyList<UndoStep> steps, int itemCount,
        string? quarantineBatchId = null, long? bytes = null,
        CancellationToken ct = default) =>
        RecordAsync(kind, description, steps, quarantineBatchId, bytes, ct);

    /// <summary>Mark an entry as reverted.</summary>
    Task<bool> MarkRevertedAsync(string id, string? details,
        CancellationToken ct = default) => Task.FromResult(false);

    /// <summary>Optional probe so an entry can surface whether it is still
    /// present.</summary>
    void RegisterExpiryProbe(UndoKind kind, UndoExpiryProbe probe) { }
}
