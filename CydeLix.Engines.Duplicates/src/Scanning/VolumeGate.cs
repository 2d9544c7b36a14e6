using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CydeLix.Engines.Duplicates.Scanning;

/// <summary>
/// Per-volume concurrency limits so that work on the same disk does not compete for it. SSD and unknown
/// media get a high limit, HDD, removable and network drives a low one, optical drives a single slot, and
/// other kinds the built-in default. Roots without a supplied limit use the default, or a low limit for
/// network shares.
/// </summary>
internal sealed class VolumeGate
{
    public const int SsdConcurrency = 8;
    public const int HddConcurrency = 2;
    public const int DefaultConcurrency = 4;
    public const int MinSmallConcurrency = 4;
    public const int MaxSmallConcurrency = 16;

    private readonly IReadOnlyDictionary<string, int> _limits;
    private readonly ConcurrentDictionary<(string Root, IoKind Kind), SemaphoreSlim> _gates = new();

    public VolumeGate(IReadOnlyDictionary<string, int> limits) => _limits = limits;

    public static int ConcurrencyFor(string? kind) => kind?.ToLowerInvariant() switch
    {
        "ssd" => SsdConcurrency,
        "unknown" => SsdConcurrency,
        "hdd" => HddConcurrency,
        "removable" => HddConcurrency,
        "network" => HddConcurrency,
        "optical" => 1,
        _ => DefaultConcurrency,
    };

    public static string RootOf(string path)
    {
        try
        {
            var r = System.IO.Path.GetPathRoot(path); // "C:\" for drives, "\\host\share\" for UNC
            // The trailing backslash is appended so that "C:" and "C:\" share one key. Relative or
            // invalid paths give "", which never matches a measured limit.
            return string.IsNullOrEmpty(r) ? "" : (r.EndsWith('\\') ? r : r + "\\");
        }
        catch { return ""; }
    }

    public int LimitFor(string path)
    {
        var root = RootOf(path);
        // Limits of zero or below are ignored, because a zero-count semaphore would never admit a
        // caller.
        if (root.Length > 0 && _limits.TryGetValue(root, out var measured) && measured > 0) return measured;
        // No measurement for this volume: UNC shares are network (modest), everything else default.
        return root.StartsWith("\\\\", StringComparison.Ordinal) ? 2 : DefaultConcurrency;
    }

    /// <summary>Limit for a given I/O character: non-sequential work may run above the per-volume
    /// sequential limit.</summary>
    public int LimitFor(string path, IoKind kind)
    {
        var baseLimit = LimitFor(path);
        // For example, an HDD base of 2 becomes 4 (the floor), an SSD base of 8 becomes 16, and
        // optical 1 becomes 4.
        return kind switch
        {
            IoKind.Sequential => baseLimit,
            // Keep the small-file semaphore separate from the sequential tuner: measured sequential limits
            // are the right disk-stability bound for streaming work, while metadata/hash calls are tiny and
            // need enough independent permits to avoid serializing behind a long-running stream on the same root.
            _ => Math.Clamp(baseLimit * 2, MinSmallConcurrency, MaxSmallConcurrency),
        };
    }

    /// <summary>
    /// There is one semaphore per (root, kind), and its size is fixed on first use. All rootless
    /// paths share the "" key, sized from whichever such path arrived first.
    /// </summary>
    public SemaphoreSlim For(string path, IoKind kind = IoKind.Sequential)
        => _gates.GetOrAdd((RootOf(path), kind),
            key => new SemaphoreSlim(LimitFor(key.Root.Length == 0 ? path : key.Root, key.Kind)));

    public async Task<T> RunAsync<T>(string path, IoKind kind, Func<CancellationToken, Task<T>> work, CancellationToken ct)
    {
        var gate = For(path, kind);
        // The wait happens before the try block, so a cancelled wait never releases a slot it did
        // not take.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await work(ct).ConfigureAwait(false); }
        finally { gate.Release(); }
    }
}
