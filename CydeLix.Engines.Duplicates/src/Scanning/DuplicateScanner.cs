using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CydeLix.Core.Files;
using CydeLix.Core.Logging;
using CydeLix.Engines.Duplicates.Hashing;
using CydeLix.Engines.Duplicates.Internal;
using CydeLix.Engines.Duplicates.Results;

namespace CydeLix.Engines.Duplicates.Scanning;

/// <summary>
/// The pipeline of a duplicate scan: enumerate once, bucket by size, cascade-hash the
/// buckets that still have company, then optionally compare images perceptually. Matches
/// are captured into the session as they are confirmed, so the UI sees groups grow and
/// cancellation keeps everything finished.
/// </summary>
/// <param name="filter">The scan's accept/skip rules.</param>
/// <param name="volumes">Per-volume concurrency provider used to build the I/O gate.</param>
/// <param name="ioParallelism">
/// Concurrency of the hashing stages. <c>null</c> (default) = twice the processor count, between 4 and 32.
/// </param>
/// <param name="cpuParallelism">Concurrency used by the CPU-bound perceptual stage.</param>
/// <param name="enumerationParallelism">
/// Override for the walker's concurrency; when <c>null</c> it is derived from the per-volume caps
/// of the scan roots (at least 2, at most 16).
/// </param>
/// <param name="decodeBudget">Optional shared decode budget.</param>
internal sealed class DuplicateScanner(
    PathFilter filter,
    IVolumeConcurrencyProvider volumes,
    int? ioParallelism = null,
    int? cpuParallelism = null,
    int? enumerationParallelism = null,
    DecodeBudget? decodeBudget = null)
{
    /// <summary>Upper bound on the perceptual stage's concurrency.</summary>
    public const int MaxPerceptualParallelism = 8;

    private readonly PathFilter _filter = filter;
    private readonly IVolumeConcurrencyProvider _volumes = volumes;
    /// <summary>
    /// Twice the core count, kept within 4..32: with 8 cores this gives 16, with 1 core it gives 4.
    /// Hashing waits on the disk, so it can run wider than the CPU count.
    /// </summary>
    private readonly int _ioParallelism = ioParallelism ?? Math.Clamp(Environment.ProcessorCount * 2, 4, 32);
    private readonly int _cpuParallelism = cpuParallelism ?? Math.Max(1, Environment.ProcessorCount);
    private readonly int? _enumerationParallelism = enumerationParallelism;
    private readonly DecodeBudget _decodeBudget = decodeBudget ?? DecodeBudget.Shared;

    public async Task RunAsync(ScanSession session, CancellationToken ct)
    {
        var opts = session.Options;
        session.Phase = DuplicatePhase.Enumerate;

        // ---- 0. Resolve per-volume concurrency profiles for the supplied roots -------------
        //    VolumeGate routes each candidate to its path's volume-specific gate, so every
        //    volume reads at its own pace. The provider is awaited up front so the gate is
        //    consistent for the whole scan.
        var byVolume = await _volumes.GetAsync(ct).ConfigureAwait(false);
        // Built once from the awaited profiles, so every stage below routes its reads through the
        // same per-volume limits.
        var gate = new VolumeGate(byVolume);

        // ---- 1. Enumerate: one pass, grouping candidates by exact file size --------------
        //    When near-image matching is on, images the perceptual stage can decode are
        //    collected on the same pass.
        var buckets = new ConcurrentDictionary<long, SizeBucket>();
        var images = new ConcurrentBag<FileCandidate>();
        var walker = new DirectoryWalker(
            _filter,
            opts.MinBytes,
            parallelism: _enumerationParallelism ?? EnumerationParallelism(session.Roots, gate));
        await walker.WalkAsync(
            session.Roots,
            candidate =>
            {
                // GetOrAdd can run the factory on more than one thread, but only one bucket is
                // stored, so every caller gets the same list. The lock is still needed because
                // List is not thread-safe.
                var bucket = buckets.GetOrAdd(candidate.Size, _ => new SizeBucket());
                lock (bucket)
                {
                    bucket.Files.Add(candidate);
                }

                if (opts.IncludeNearImages
                    && candidate.Category == FileCategory.Image
                    && DHash.CanTry(candidate.Extension))
                {
                    images.Add(candidate);
                }
            },
            session.Walk,
            ct).ConfigureAwait(false);
        // Walk errors are kept in session.Walk during the walk and are added into the session-wide
        // error count only once it has finished.
        Interlocked.Add(ref session.Errors, Interlocked.Read(in session.Walk.Errors));
        // Thrown only after the walk's errors are counted, so a cancelled scan still reports them.
        ct.ThrowIfCancellationRequested();

        // ---- 2. Size buckets: only files that share a byte length can be identical -------
        session.Phase = DuplicatePhase.SizeGroup;
        session.CurrentPath = null;
        var candidates = new List<FileCandidate>();
        foreach (var bucket in buckets.Values)
        {
            // A size shared by no other file cannot have a duplicate, so its file is never opened.
            if (bucket.Files.Count >= 2)
            {
                candidates.AddRange(bucket.Files);
            }
        }
        // Only the candidate list is needed from here on; the buckets hold the whole enumeration.
        buckets.Clear();
        // Exchange rather than add: the total becomes the number of files sharing a size,
        // replacing any earlier figure.
        Interlocked.Exchange(ref session.Candidates, candidates.Count);

        // ---- 3. Partial hash: a fingerprint that splits most size buckets apart ----------
        session.Phase = DuplicatePhase.PartialHash;
        if (candidates.Count > 0)
        {
            await Parallel.ForEachAsync(
                candidates,
                new ParallelOptions { MaxDegreeOfParallelism = _ioParallelism, CancellationToken = ct },
                async (f, token) =>
                {
                    // Partial hashes are small reads.
                    await gate.RunAsync(
                        f.Path,
                        IoKind.Small,
                        t =>
                        {
                            // Progress display only; many threads write it, so the shown path is
                            // whichever wrote last.
                            session.CurrentPath = f.Path;
                            try
                            {
                                var partial = FileHasher.HashPartial(f.Path, f.Size, t);
                                f.PartialHash = partial.PartialHash;
                                f.PartialDone = true;
                                // A file small enough to be read whole by the partial pass arrives
                                // with its full hash and identity, so step 4 skips it.
                                if (partial.FullHash is { } full)
                                {
                                    f.FullHash = full;
                                    f.Identity = partial.Identity;
                                    f.FullDone = true;
                                }
                            }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
                            {
                                // A failed file is left out of every later grouping, and its
                                // partner may lose its group. One unreadable file never stops the
                                // scan.
                                f.Failed = true;
                                Interlocked.Increment(ref session.Errors);
                                Log.Debug($"Duplicates: cannot read {f.Path}: {ex.Message}");
                            }
                            // Parallel.ForEachAsync counts a failed read as handled too, so Hashed
                            // counts attempts, not successes.
                            return Task.FromResult(0);
                        },
                        token).ConfigureAwait(false);
                    Interlocked.Increment(ref session.Hashed);
                }).ConfigureAwait(false);
        }
        ct.ThrowIfCancellationRequested();

        // ---- 4. Confirm the survivors with a whole-file hash ------------------------------
        //    Files the partial pass already hashed whole are done; anything else that
        //    shares a partial hash gets read in full to separate genuine copies from
        //    files that merely share their sampled content. A group goes on screen as soon
        //    as its last survivor lands, so live refresh never waits on an unrelated file's read.
        var partialGroups = candidates
            .Where(f => f.PartialDone && !f.Failed)
            .GroupBy(f => (f.Size, f.PartialHash))
            .Where(g => g.Count() >= 2)
            .Select(g => new PartialGroup { Files = g.ToList() })
            .ToList();
        // Clear keeps the list object but releases its references; partialGroups holds the only
        // files still needed.
        candidates.Clear(); // drop the big, mostly-unique pool before the heavy full-hash stage
        Interlocked.Exchange(ref session.Candidates, partialGroups.Sum(g => g.Files.Count));
        session.Phase = DuplicatePhase.FullHash;

        var pending = new List<(FileCandidate File, PartialGroup Group)>();
        foreach (var group in partialGroups)
        {
            // Set before any full-hash work starts, so the decrements below begin from the final
            // count.
            group.Remaining = group.Files.Count(f => !f.FullDone);
            if (group.Remaining == 0)
            {
                // Every member already has its full hash, so the group can be published now
                // without waiting for the parallel pass.
                FinalizeExactGroup(session, group.Files);
            }
            else
            {
                foreach (var file in group.Files.Where(f => !f.FullDone))
                {
                    pending.Add((file, group));
                }
            }
        }

        if (pending.Count > 0)
        {
            // Largest first, so the size readout is meaningful from the first tick.
            pending.Sort((a, b) => b.File.Size.CompareTo(a.File.Size));
            await Parallel.ForEachAsync(
                pending,
                new ParallelOptions { MaxDegreeOfParallelism = _ioParallelism, CancellationToken = ct },
                async (item, token) =>
                {
                    var f = item.File;
                    await gate.RunAsync(
                        f.Path,
                        IoKind.Sequential,
                        async t =>
                        {
                            session.CurrentPath = f.Path;
                            try
                            {
                                var (hash, id) = await FileHasher.HashFullAsync(f.Path, t).ConfigureAwait(false);
                                f.FullHash = hash;
                                f.Identity = id;
                                f.FullDone = true;
                            }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
                            {
                                // A failed survivor still counts down Remaining below; otherwise
                                // its group would never be finalized.
                                f.Failed = true;
                                Interlocked.Increment(ref session.Errors);
                                Log.Debug($"Duplicates: cannot read {f.Path}: {ex.Message}");
                            }
                            return 0;
                        },
                        token).ConfigureAwait(false);
                    Interlocked.Increment(ref session.Hashed);
                    // The decrement is atomic, so exactly one worker, the last to finish, sees
                    // zero and publishes the group. No other worker is still writing that group's
                    // files at that point.
                    if (Interlocked.Decrement(ref item.Group.Remaining) == 0)
                    {
                        FinalizeExactGroup(session, item.Group.Files);
                    }
                }).ConfigureAwait(false);
        }
        ct.ThrowIfCancellationRequested();
        partialGroups.Clear();

        // ---- 5. Near-duplicates: perceptual hashes, joined by similarity, not equality ----
        if (opts.IncludeNearImages)
        {
            session.Phase = DuplicatePhase.Perceptual;
            await PerceptualStageAsync(session, images.ToList(), gate, ct).ConfigureAwait(false);
        }
        ct.ThrowIfCancellationRequested();
        session.CurrentPath = null;
    }

    /// <summary>Walker concurrency derived from the widest per-volume cap among the roots.</summary>
    private static int EnumerationParallelism(IReadOnlyList<string> roots, VolumeGate gate)
    {
        // With no roots this uses 4. Example: widest cap 3 on 8 cores gives min(6, 8) = 6, inside
        // 2..16.
        var widest = roots.Count == 0 ? 4 : roots.Max(gate.LimitFor);
        return Math.Clamp(Math.Min(widest * 2, Environment.ProcessorCount), 2, 16);
    }

    /// <summary>Splits a finished partial-hash group by whole-file hash and publishes every
    /// set of at least two distinct physical files as an exact group.</summary>
    private static void FinalizeExactGroup(ScanSession session, List<FileCandidate> files)
    {
        // Failed files are dropped here. The UInt128 key equality splits files that shared only
        // their sampled content.
        foreach (var byHash in files.Where(f => f.FullDone && !f.Failed).GroupBy(f => f.FullHash))
        {
            // Hard links share one identity. Without collapsing them, one physical file would be
            // listed twice as its own duplicate.
            var distinct = CollapseHardLinks(byHash);
            // A hash set that collapses to a single physical file is not a duplicate group.
            if (distinct.Count >= 2)
            {
                var size = distinct[0].Size;
                var exact = distinct.Select(f => f.ToDuplicateFile(false)).ToList();
                // The hash shown is the whole-file hash written as hex, so groups stay keyed by
                // content.
                session.AddGroup(GroupBuilder.Exact(session.NextExactId(), size, FileHasher.ToHex(byHash.Key), exact));
            }
        }
    }

    /// <summary>Keeps one path per physical file, preferring the shortest path.</summary>
    private static List<FileCandidate> CollapseHardLinks(IEnumerable<FileCandidate> files)
    {
        var kept = new List<FileCandidate>();
        var seen = new HashSet<FileIdentity>();
        // The path-length order decides which alias survives: the shortest path, with ties settled
        // by case-insensitive ordinal order, so the result does not depend on thread timing.
        foreach (var file in files.OrderBy(f => f.Path.Length).ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase))
        {
            // A file with no identity is never merged, so it is always kept.
            if (file.Identity is { } identity && !seen.Add(identity))
            {
                Log.Debug($"Duplicates: {file.Path} is the same physical file as an already listed path (hard link or directory alias); skipped.");
                continue;
            }
            kept.Add(file);
        }
        return kept;
    }

    /// <summary>
    /// Computes perceptual hashes for the collected images, each read routed through the
    /// volume gate, and publishes groups of visually similar images.
    /// </summary>
    private async Task PerceptualStageAsync(ScanSession session, List<FileCandidate> images, VolumeGate gate, CancellationToken ct)
    {
        // A single image has nothing to be similar to, so no decoding is done.
        if (images.Count < 2)
        {
            return;
        }

        // The CPU setting is capped at MaxPerceptualParallelism (8) no matter how many cores there
        // are, which also bounds how many images are decoded at once.
        var parallelism = Math.Clamp(_cpuParallelism, 1, MaxPerceptualParallelism);
        await Parallel.ForEachAsync(
            images,
            new ParallelOptions { MaxDegreeOfParallelism = parallelism, CancellationToken = ct },
            async (f, token) =>
            {
                await gate.RunAsync(
                    f.Path,
                    IoKind.Small,
                    async t =>
                    {
                        session.CurrentPath = f.Path;
                        // A null result means the image could not be decoded. It stays
                        // PerceptualDone false and is left out of members, with no error counted.
                        if (await DHash.TryComputeAsync(f.Path, _decodeBudget, t).ConfigureAwait(false) is { } hash)
                        {
                            f.PerceptualHash = hash;
                            f.PerceptualDone = true;
                        }
                        return 0;
                    },
                    token).ConfigureAwait(false);
                Interlocked.Increment(ref session.Hashed);
            }).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        // Of the images already confirmed as byte-identical duplicates, only the suggested
        // keeper of each exact group takes part in perceptual grouping.
        var exactOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only the keeper of each exact group joins. Its byte-identical copies would add nothing
        // to near grouping except self-matches.
        var representative = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in session.Groups.Where(g => g.Kind == DuplicateKind.Exact))
        {
            foreach (var file in g.Files)
            {
                exactOf[file.Path] = g.Id;
                if (file.SuggestedKeep)
                {
                    representative.Add(file.Path);
                }
            }
        }

        // Images outside any exact group always take part, and from exact groups only the
        // suggested keepers do.
        var members = images
            .Where(f => f.PerceptualDone && (!exactOf.ContainsKey(f.Path) || representative.Contains(f.Path)))
            .ToList();
        if (members.Count < 2)
        {
            return;
        }

        foreach (var group in NearDuplicateGrouper.Group(
                     members.Select(m => m.PerceptualHash).ToArray(),
                     session.Options.NearThreshold,
                     sameExactGroup: (a, b) => exactOf.TryGetValue(members[a].Path, out var ga)
                                               && exactOf.TryGetValue(members[b].Path, out var gb)
                                               && ga == gb))
        {
            // Checked per group because publishing can be long; groups already added are kept when
            // the scan is cancelled.
            ct.ThrowIfCancellationRequested();
            var near = group.Select(i => (File: members[i].ToDuplicateFile(false), Hash: members[i].PerceptualHash)).ToList();
            session.AddGroup(GroupBuilder.Near(session.NextNearId(), near));
        }
    }

    private sealed class SizeBucket
    {
        /// <summary>
        /// Capacity 2 matches the smallest bucket that matters; most buckets keep a single file.
        /// </summary>
        public readonly List<FileCandidate> Files = new(2);
    }

    private sealed class PartialGroup
    {
        /// <summary>The candidates sharing this size and partial hash.</summary>
        public required List<FileCandidate> Files;

        /// <summary>Survivors still awaiting their whole-file hash. Decremented atomically;
        /// the one that reaches zero builds the group immediately.</summary>
        public int Remaining;
    }
}
