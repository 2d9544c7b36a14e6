/*
 * Keeps one counter query for the three standby subcounters and the free and zero list, built on
 * the first Read and collected once before the real sample. A failed collect returns two nulls,
 * and the standby total is null unless all three parts have values.
 */
namespace CydeLix.Engines.Memory;

// The one counter set worth keeping resident. Summing the three standby subcounters gives the standby total.
internal sealed class StandbyProbe : IDisposable {
    private readonly object _gate = new();
    private PdhQuery? _q;
    public (long? StandbyBytes, long? FreeBytes) Read() {
        lock (_gate) {
            if (_q is null) { _q = new PdhQuery(); foreach (var p in StatusProvider.StandbyPaths) _q.Add(p); _q.Add(@"\Memory\Free & Zero Page List Bytes"); _q.Collect(); }
            if (!_q.Collect()) return (null, null);
            var parts = StatusProvider.StandbyPaths.Select(_q.Value).ToArray();
            return (parts.All(v => v.HasValue) ? (long?)parts.Sum(v => v!.Value) : null, _q.Value(@"\Memory\Free & Zero Page List Bytes") is { } f ? (long?)f : null);
        }
    }
    public void Dispose() { lock (_gate) { _q?.Dispose(); _q = null; } }
}
