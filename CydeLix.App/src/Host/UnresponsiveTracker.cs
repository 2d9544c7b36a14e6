namespace CydeLix.App.Host;

/// <summary>
/// Counts the renderer's "unresponsive" reports since it last recovered, so the window reacts to
/// the first report of a stall and not again to each repeat. UI thread.
/// </summary>
internal sealed class UnresponsiveTracker
{
    /// <summary>Reports since the last recovery; 0 while the renderer is responsive.</summary>
    public int Count { get; private set; }

    /// <summary>Records a report; true only for the first one since the last recovery.</summary>
    public bool Report() => ++Count == 1;

    /// <summary>Marks the renderer responsive again; true when it had been reported unresponsive.</summary>
    public bool Recovered()
    {
        var was = Count > 0;
        Count = 0;
        return was;
    }
}
