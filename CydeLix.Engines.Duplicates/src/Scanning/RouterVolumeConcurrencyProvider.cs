using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Duplicates.Scanning;

/// <summary>
/// The standard I/O-limit source: root → concurrency from the storage.drives inventory. Errors,
/// an absent verb, or a five-second silence all collapse to an empty map — VolumeGate falls back to
/// its default for any root it doesn't know.
/// </summary>
internal sealed class RouterVolumeConcurrencyProvider : IVolumeConcurrencyProvider
{
    private readonly RpcRouter _router;

    public RouterVolumeConcurrencyProvider(RpcRouter router) => _router = router;

    public async Task<IReadOnlyDictionary<string, int>> GetAsync(CancellationToken ct)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Without the verb, no call is made and every root gets VolumeGate's fallback.
        if (!_router.Has("storage.drives")) return map;
        // A timeout or any other failure is logged and returns the entries added so far. Only the
        // caller's own cancellation propagates.
        try
        {
            // Because the source is linked, either the caller's token or the five-second timer
            // cancels the call.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            var drives = await _router.InvokeAsync<List<DriveShape>>("storage.drives", null, timeout.Token)
                .ConfigureAwait(false);
            if (drives == null) return map;
            foreach (var d in drives)
            {
                var letter = d.Letter;
                // Drives without a letter fall back to the id, so "D:\" becomes "D".
                if (string.IsNullOrEmpty(letter) && !string.IsNullOrEmpty(d.Id))
                    letter = d.Id.TrimEnd(':', '\\');
                if (string.IsNullOrEmpty(letter)) continue;
                // The key goes through RootOf so it has the same "D:\" form that LimitFor looks
                // up.
                map[VolumeGate.RootOf(letter + ":\\")] = VolumeGate.ConcurrencyFor(d.Kind);
            }
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Log.Debug("Duplicates: storage.drives unavailable, using default I/O concurrency: " + e.Message);
        }
        return map;
    }

    private sealed record DriveShape(string? Id, string? Letter, string? Kind);
}
