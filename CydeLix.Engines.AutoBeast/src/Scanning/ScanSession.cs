/*
 * Holds one scan's identity, its results and a lifecycle state that starts at Running and is
 * changed only under a single lock. Fail and MarkCancelled act only while the scan is still
 * running, while Complete stores the map and detections together with the Completed state.
 */
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Detection;

namespace CydeLix.Engines.AutoBeast.Scanning;

/// <summary>One AutoBeast scan: the vectors it covers, its state and its results.</summary>
public sealed class ScanSession
{
    /// <summary>
    /// IsRunning and IsFinished both read this through State, so any value other than Running
    /// counts as finished.
    /// </summary>
    private ScanState _state = ScanState.Running;
    private readonly object _gate = new();

    public ScanSession(string id, IReadOnlyList<VectorDefinition> vectors, bool quick, bool background, DateTime startedUtc)
    {
        Id = id;
        Vectors = vectors;
        Quick = quick;
        Background = background;
        StartedUtc = startedUtc;
    }

    public string Id { get; }

    public IReadOnlyList<VectorDefinition> Vectors { get; }

    public bool Quick { get; }

    public bool Background { get; }

    public DateTime StartedUtc { get; }

    public Task Task { get; set; } = null!;

    public CancellationTokenSource Cts { get; } = new();

    public ScanState State { get { lock (_gate) return _state; } }

    public bool IsRunning => State == ScanState.Running;

    public bool IsFinished => State != ScanState.Running;

    public BloatMap? Map { get; private set; }

    public IReadOnlyDictionary<string, DetectionResult> Detections { get; private set; } =
        new Dictionary<string, DetectionResult>(StringComparer.OrdinalIgnoreCase);

    public string? Error { get; private set; }

    /// <summary>
    /// Complete does not check the current state, so it also replaces a Failed or Cancelled state
    /// and keeps the earlier Error text.
    /// </summary>
    public void Complete(BloatMap map, IReadOnlyDictionary<string, DetectionResult> detections)
    {
        lock (_gate)
        {
            Map = map;
            Detections = detections;
            _state = ScanState.Completed;
        }
    }

    public void Fail(string error)
    {
        lock (_gate)
        {
            // The first of Fail or MarkCancelled wins, so a Fail after MarkCancelled keeps the
            // cancellation message.
            if (_state != ScanState.Running)
            {
                return;
            }

            Error = error;
            _state = ScanState.Failed;
        }
    }

    public void MarkCancelled()
    {
        lock (_gate)
        {
            if (_state != ScanState.Running)
            {
                return;
            }

            Error = "The scan was cancelled.";
            _state = ScanState.Cancelled;
        }
    }

    public void Cancel()
    {
        // If the token source has already been disposed, Cancel does nothing instead of throwing.
        try
        {
            Cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
