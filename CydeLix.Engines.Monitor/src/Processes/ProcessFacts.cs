namespace CydeLix.Engines.Monitor.Processes;

/// <summary>
/// The name, path, session, and windowing signals used to classify a process.
/// Categorizers are pure functions over these facts so they can be unit
/// tested without Windows.
/// </summary>
public sealed record ProcessFacts
{
    public required string Name { get; init; }
    public string? Path { get; init; }
    public uint SessionId { get; init; }
    public string? User { get; init; }
    /// <summary>
    /// Categorize turns a curated App or System entry into Service when this is set, and any
    /// uncatalogued process too.
    /// </summary>
    public bool HostsServices { get; init; }
    public bool HasVisibleWindow { get; init; }
    public int Pid { get; init; }
}
