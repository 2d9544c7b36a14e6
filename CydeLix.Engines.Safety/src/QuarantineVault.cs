using System.Collections.Concurrent;
using CydeLix.Core.Audit;
using CydeLix.Core.Files;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;

namespace CydeLix.Engines.Safety;

/// <summary>
/// The local quarantine vault: deleted files are moved here - never destroyed - and
/// restorable until retention expires.
///
/// Layout: one folder per batch, each folder holding a <see cref="ManifestFileName"/> JSONL
/// manifest plus the moved files under <c>&lt;n&gt;_&lt;sanitized original name&gt;</c> names.
/// Everything toward the client is keyed by opaque item ids (<c>q-…</c>), never disk paths.
/// </summary>
public sealed class QuarantineVault : IQuarantineVault
{
    /// <summary>Per-batch JSONL manifest.</summary>
    public const string ManifestFileName = "manifest.jsonl";

    /// <summary>Fraction of (free space + vault usage) the vault may occupy before maintenance warns.</summary>
    public const double FreeSpaceShareCap = 0.25;

    private readonly string _root;
    private readonly Func<int> _retentionDays;
    private readonly Func<DateTime> _clock;
    private readonly Func<string, bool> _isProtected;
    private readonly Func<string, long> _freeSpace;
    private readonly AuditLog? _audit;

    /// <summary>
    /// Bytes the vault may reach before a maintenance pass warns (<see cref="FreeSpaceShareCap"/>
    /// of the free space plus what is already held), or -1 when the drive's size is unknown.
    /// </summary>
    public static long BudgetBytes(long freeBytes, long vaultBytes) =>
        freeBytes < 0 ? -1 : (long)((freeBytes + vaultBytes) * FreeSpaceShareCap);

    private readonly ConcurrentDictionary<string, VaultEntry> _entries =
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Batch> _batches = new(StringComparer.Ordinal);
    private readonly object _batchGate = new();

    /// <summary>The move used when quarantining; defaults to <see cref="FileOps.MoveAsync"/>.</summary>
    internal Func<string, string, bool, CancellationToken, Task> MoveCore = FileOps.MoveAsync;

    /// <param name="vaultPath">The vault folder; created on demand.</param>
    /// <param name="retentionDays">Current retention (days, clamped 1..365) - a delegate so
    /// settings changes apply without a restart.</param>
    /// <param name="isProtectedPath">Path-protection oracle: the vault refuses to move anything
    /// it reports as protected. Defaults to "nothing protected".</param>
    public QuarantineVault(string vaultPath, Func<int> retentionDays, AuditLog? audit = null,
        Func<string, bool>? isProtectedPath = null, Func<DateTime>? clock = null,
        Func<string, long>? freeSpace = null)
    {
        // The root is normalized once here, and all containment and batch-folder checks compare
        // against this form.
        _root = FileOps.Normalize(vaultPath);
        _retentionDays = retentionDays;
        _audit = audit;
        _isProtected = isProtectedPath ?? (_ => false);
        _clock = clock ?? (() => DateTime.UtcNow);
        _freeSpace = freeSpace ?? FileOps.FreeSpace;
        try
        {
            Directory.CreateDirectory(_root);
        }
        catch (Exception ex)
        {
            Log.Warn($"Quarantine vault folder could not be created: {ex.Message}");
        }
        // The index loads even if the folder could not be created. LoadIndex returns early when
        // the root does not exist.
        LoadIndex();
    }

    public string VaultPath => _root;

    /// <summary>Entries currently in the vault, restorable or not.</summary>
    public int Count => _entries.Count;

    /// <summary>
    /// The purge deadline for an entry quarantined at <paramref name="quarantinedUtc"/> (UTC):
    /// the instant after which maintenance may delete it for good (retention is clamped to
    /// 1..365 days).
    /// </summary>
    public static DateTime ComputeExpiry(DateTime quarantinedUtc, int retentionDays) =>
        quarantinedUtc.AddDays(Math.Clamp(retentionDays, 1, 365));

    /// <summary>True once an entry is at or past its expiry instant (maintenance may purge it).</summary>
    public static bool IsExpired(DateTime expiresUtc, DateTime nowUtc) => expiresUtc <= nowUtc;

    public async Task<QuarantineItem> QuarantineAsync(string path, QuarantineSource source,
        string? categoryId = null, string? batchId = null, CancellationToken ct = default)
    {
        var full = FileOps.Normalize(path);
        if (FileOps.FindMountRoot(full) is { } mount)
            throw new ArgumentException($"Refusing to quarantine a drive's mount root: {mount}.");
        if (_isProtected(full))
            throw new ArgumentException($"Refusing to quarantine protected path: {full}.");
        // The containment check runs only when the vault path has a separator. A bare relative
        // name skips it.
        if (_root.Contains(Path.DirectorySeparatorChar))
        {
            var vaultFull = FileOps.Normalize(_root);
            // This refuses both the vault folder itself and any ancestor of it, since moving an
            // ancestor would move the vault into itself.
            if (FileOps.IsUnder(vaultFull, full))   // the file itself or a folder it sits in
                throw new ArgumentException($"Refusing to quarantine part of the vault ({full} holds {vaultFull}).");
        }

        var isDirectory = Directory.Exists(full);
        if (!isDirectory && !File.Exists(full))
            throw new FileNotFoundException("Nothing to quarantine at that path.", full);

        var batch = GetOrCreateBatch(batchId, source);
        ct.ThrowIfCancellationRequested();

        // Measure before anything moves (a recursive walk for a folder).
        long size = isDirectory ? FileOps.DirectorySize(full, ct, out _)
            : new FileInfo(full).Length;
        // Sequence numbers are unique within a batch even under concurrent quarantines, so two
        // files with the same name get distinct vault names, for example 0003_a.txt and
        // 0004_a.txt.
        var sequence = Interlocked.Increment(ref batch.LastSequence);
        var vaultName = $"{sequence:D4}_{FileOps.SanitizeFileName(Path.GetFileName(full))}";
        var target = Path.Combine(batch.Dir, vaultName);
        var attrs = FileOps.TryGetAttributes(full);
        var (createdUtc, modifiedUtc, accessedUtc) = FileOps.TryGetTimestamps(full);

        QuarantineManifestEntry entry;
        try
        {
            // The move runs before any manifest line exists, so a move that throws outright leaves
            // no entry. Only a partial move records one, and its Present flag is false when
            // pm.Recoverable is true. The batch folder must exist before anything is moved into it.
            Directory.CreateDirectory(batch.Dir);
            await MoveCore(full, target, isDirectory, ct).ConfigureAwait(false);
        }
        catch (PartialMoveException pm)
        {
            // The residue must never be lost: keep it as an entry the UI can purge or rescue.
            entry = NewEntry();
            // Present is false when the residue is recoverable, so such an entry is listed as not
            // restorable. Anything else leaves it restorable. The exception is rethrown, so the
            // caller still sees the failure.
            await RecordAsync(new VaultEntry { Manifest = entry, Batch = batch, Present = !pm.Recoverable }).ConfigureAwait(false);
            throw;
        }
        catch
        {
            // A move that failed outright leaves no item behind, so a batch folder it opened goes.
            FileOps.TryDeleteIfEmpty(batch.Dir);
            throw;
        }

        entry = NewEntry();
        var vaultEntry = new VaultEntry { Manifest = entry, Batch = batch, Present = true };
        await RecordAsync(vaultEntry).ConfigureAwait(false);

        _audit?.Append("safety.quarantine", $"{(isDirectory ? "folder" : "file")} -> {batch.Dir}",
            AuditOutcome.Success, size, default, AuditActor.Service);
        return ToItem(vaultEntry);

        QuarantineManifestEntry NewEntry()
        {
            var now = _clock();
            return new QuarantineManifestEntry
            {
                Id = NewId(),
                BatchId = batch.Id,
                OriginalPath = full,
                VaultName = vaultName,
                Sequence = sequence,
                SizeBytes = size,
                IsDirectory = isDirectory,
                QuarantinedUtc = now,
                ExpiresUtc = ComputeExpiry(now, _retentionDays()),
                Source = source,
                CategoryId = categoryId,
                Attributes = FileCategorizer.AttributeNames(attrs),
                AttributeFlags = (int)attrs,
                CreatedUtc = createdUtc,
                ModifiedUtc = modifiedUtc,
                AccessedUtc = accessedUtc,
            };
        }
    }

    public Task<QuarantineSummary> ListAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var items = _entries.Values
            .OrderByDescending(e => e.Manifest.QuarantinedUtc)
            .ThenByDescending(e => e.Manifest.Sequence)
            .Select(ToItem).ToArray();
        long total = 0;
        foreach (var i in items) total += i.SizeBytes;
        return Task.FromResult(new QuarantineSummary(items, total, items.Length, _root));
    }

    public Task<IReadOnlyList<string>> IdsForBatchAsync(string batchId, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<string>>(_entries.Values
            .Where(e => string.Equals(e.Manifest.BatchId, batchId, StringComparison.Ordinal))
            .OrderBy(e => e.Manifest.Sequence).Select(e => e.Manifest.Id).ToArray());
    }

    /// <summary>The batch an item was quarantined under, or null when unknown.</summary>
    public string? BatchIdOf(string id)
        => _entries.TryGetValue(id, out var e) ? e.Manifest.BatchId : null;

    public async Task<IReadOnlyList<string>> RestoreAsync(IEnumerable<string> ids,
        IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default)
        => (await RestoreDetailedAsync(ids, progress, ct).ConfigureAwait(false))
            .Where(r => r.Ok).Select(r => r.Id).ToArray();

    public async Task<IReadOnlyList<QuarantineRestoreResult>> RestoreDetailedAsync(
        IEnumerable<string> ids, IProgress<(int Done, int Total)>? progress = null,
        CancellationToken ct = default)
    {
        // Blank and duplicate ids are dropped before the count is taken, so progress totals
        // reflect the distinct ids.
        var unique = ids.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct(StringComparer.Ordinal).ToList();
        var results = new List<QuarantineRestoreResult>(unique.Count);
        int done = 0;
        foreach (var id in unique)
        {
            ct.ThrowIfCancellationRequested();
            results.Add(await RestoreOneAsync(id, ct).ConfigureAwait(false));
            done++;
            progress?.Report((done, unique.Count));
        }
        return results;
    }

    private async Task<QuarantineRestoreResult> RestoreOneAsync(string id, CancellationToken ct)
    {
        if (!_entries.TryGetValue(id, out var entry))
            return new QuarantineRestoreResult(id, "", null, 0, "This item is no longer in the vault.");
        var m = entry.Manifest;
        // Same batch, same lock as PurgeOneAsync: the restore and purge windows serialize.
        await entry.Batch.Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!_entries.ContainsKey(id))
                return new QuarantineRestoreResult(id, m.OriginalPath, null, m.SizeBytes,
                    "This item was already restored or purged.");

            var source = entry.FullPath;
            if ((m.IsDirectory ? !Directory.Exists(source) : !File.Exists(source)))
            {
                entry.Present = false;
                return new QuarantineRestoreResult(id, m.OriginalPath, null, m.SizeBytes,
                    "The quarantined copy is missing from the vault, so it cannot be restored.");
            }

            var parent = Path.GetDirectoryName(m.OriginalPath);
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            // If the original location is taken again, the item is restored beside it under a
            // resolved name. The result reports that target, not the original path.
            var target = FileOps.ResolveConflict(m.OriginalPath, m.IsDirectory);

            await FileOps.MoveAsync(source, target, m.IsDirectory, ct).ConfigureAwait(false);
            RestoreMetadata(target, m);      // best-effort: timestamps/attributes
            // The entry is removed only after the move succeeded. A failed move leaves it listed
            // and restorable.
            _entries.TryRemove(id, out _);
            // The manifest is rewritten while the gate is still held, so it never lists an item
            // that has already left.
            RewriteManifest(entry.Batch);    // an emptied folder is removed with it
            return new QuarantineRestoreResult(id, m.OriginalPath, target, m.SizeBytes, null);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException)
        {
            Log.Warn($"Quarantine restore of {m.OriginalPath} failed: {ex.Message}");
            return new QuarantineRestoreResult(id, m.OriginalPath, null, m.SizeBytes, ex.Message);
        }
        finally
        {
            entry.Batch.Gate.Release();
        }
    }

    private static void RestoreMetadata(string path, QuarantineManifestEntry m)
    {
        try { FileOps.SetTimestamps(path, m.CreatedUtc, m.ModifiedUtc, m.AccessedUtc); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentOutOfRangeException) { }                          // best-effort: content won

        try
        {
            // Only these four flags are reapplied. Other saved bits, such as Archive or Directory,
            // are ignored.
            var wanted = (FileAttributes)m.AttributeFlags &
                (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System
                    | FileAttributes.NotContentIndexed);
            if (wanted != 0)
                File.SetAttributes(path, File.GetAttributes(path) | wanted);   // never strip flags
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public async Task<long> PurgeAsync(IEnumerable<string>? ids, CancellationToken ct = default)
    {
        // What genuinely left the vault.
        var freed = 0L;
        foreach (var r in await PurgeDetailedAsync(ids, ct).ConfigureAwait(false))
            if (r.Ok) freed += r.SizeBytes;
        return freed;
    }

    public async Task<IReadOnlyList<QuarantinePurgeResult>> PurgeDetailedAsync(
        IEnumerable<string>? ids, CancellationToken ct = default)
    {
        List<string> targets;
        if (ids is null)
        {
            var now = _clock();
            // With no ids, only expired entries are purged, oldest first. For example, with 30-day
            // retention an item quarantined on day 0 becomes eligible at day 30.
            targets = _entries.Values.Where(e => IsExpired(e.Manifest.ExpiresUtc, now))
                .OrderBy(e => e.Manifest.QuarantinedUtc)
                .Select(e => e.Manifest.Id).ToList();
        }
        else
        {
            targets = ids.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct(StringComparer.Ordinal).ToList();
        }

        var results = new List<QuarantinePurgeResult>(targets.Count);
        foreach (var id in targets)
        {
            ct.ThrowIfCancellationRequested();
            results.Add(await PurgeOneAsync(id, ct).ConfigureAwait(false));
        }
        return results;
    }

    private async Task<QuarantinePurgeResult> PurgeOneAsync(string id, CancellationToken ct)
    {
        if (!_entries.TryGetValue(id, out var entry))
            return new QuarantinePurgeResult(id, "", 0, "This item is no longer in the vault.");
        var m = entry.Manifest;
        await entry.Batch.Gate.WaitAsync(ct).ConfigureAwait(false);  // purge vs. restore of the same batch
        try
        {
            if (!_entries.ContainsKey(id))
                return new QuarantinePurgeResult(id, m.OriginalPath, m.SizeBytes,
                    "This item was already restored or purged.");
            var path = entry.FullPath;
            if (m.IsDirectory)
            {
                // A copy already missing from the vault still counts as purged: the entry and its
                // manifest line are dropped, and its size counts as freed.
                if (Directory.Exists(path))
                    FileOps.DeleteTree(path);
            }
            else if (File.Exists(path))
            {
                FileOps.DeleteFile(path);
            }
            _entries.TryRemove(id, out _);
            RewriteManifest(entry.Batch);
            return new QuarantinePurgeResult(id, m.OriginalPath, m.SizeBytes, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Quarantine purge of {m.OriginalPath} failed: {ex.Message}");
            return new QuarantinePurgeResult(id, m.OriginalPath, m.SizeBytes, ex.Message);
        }
        finally
        {
            entry.Batch.Gate.Release();
        }
    }

    /// <summary>
    /// Bytes the vault currently holds = Σ entry SizeBytes. No du walk: the sizes come from
    /// the manifests, which restore/purge keep exact.
    /// </summary>
    public long TotalBytes
    {
        get
        {
            long total = 0;
            foreach (var e in _entries.Values) total += e.Manifest.SizeBytes;
            return total;
        }
    }

    /// <summary>Point-in-time size numbers driving maintenance's soft free-space cap.</summary>
    public VaultStatus Status()
    {
        var vaultBytes = TotalBytes;
        var free = _freeSpace(_root);
        var budget = BudgetBytes(free, vaultBytes);
        return new VaultStatus(vaultBytes, _entries.Count, free, budget,
            budget >= 0 && vaultBytes > budget, _root);
    }

    public async Task<VaultMaintenanceResult> RunMaintenanceAsync(CancellationToken ct = default)
    {
        // 1) Purge the past-retention items through the one restore/purge path.
        int purged = 0;
        long freed = 0;
        try
        {
            // Expiry failures are logged and swallowed so the budget check below still runs. Only
            // cancellation escapes.
            foreach (var r in await PurgeDetailedAsync(ids: null, ct).ConfigureAwait(false))
                if (r.Ok) { purged++; freed += r.SizeBytes; }
            if (purged > 0)
            {
                Log.Info($"Quarantine: purged {Words.Count(purged, "expired item")}, {ByteSize.Format(freed)}.");
                _audit?.Append("safety.quarantine.expire", _root, AuditOutcome.Success, freed,
                    $"{Words.Count(purged, "expired item")} removed from the vault", AuditActor.Service);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Log.Error("Quarantine maintenance failed", ex); }

        // 2) Soft cap: warn, never delete.
        var status = Status();
        if (status.OverBudget)
        {
            var msg = $"The vault holds {ByteSize.Format(status.TotalBytes)}, more than " +
                $"{FreeSpaceShareCap:P0} of the reclaimable space on its drive " +
                $"({ByteSize.Format(status.FreeSpaceBytes)} free). Restore or purge items to free space; nothing was removed.";
            Log.Warn($"Quarantine: {msg}");
            _audit?.Append("safety.quarantine.overbudget", _root, AuditOutcome.Warning,
                status.TotalBytes, msg, AuditActor.Service);
        }

        return new VaultMaintenanceResult(purged, freed, status.FreeSpaceBytes, status.TotalBytes,
            status.BudgetBytes, status.OverBudget);
    }

    // ---- internals ------------------------------------------------------

    /// <summary>
    /// Per-batch state. <see cref="Gate"/> is the batch's mutation lock: every manifest rewrite
    /// and every restore/purge for a batch happens with it held, which is what makes
    /// "two restores of the same id, or a restore racing a purge" find the entry gone.
    /// </summary>
    private sealed class Batch
    {
        public required string Id;
        public required string Dir;
        public int LastSequence;
        public readonly SemaphoreSlim Gate = new(1, 1);
    }

    private sealed class VaultEntry
    {
        public required QuarantineManifestEntry Manifest;
        public required Batch Batch;
        public volatile bool Present;
        public string FullPath => Path.Combine(Batch.Dir, Manifest.VaultName);
    }

    /// <summary>The batch for an incoming quarantine: the given id when valid, else a fresh
    /// <c>b-{yyyyMMdd-HHmmss}-{9 hex digits}</c> id; folders are created on demand and folder
    /// names never collide - a folder name already in use (in memory or on disk) gets a
    /// numeric suffix.</summary>
    private Batch GetOrCreateBatch(string? batchId, QuarantineSource source)
    {
        var id = string.IsNullOrWhiteSpace(batchId)
            ? ("b-" + _clock().ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..9])
            : batchId.Trim();
        // This lock-free lookup is repeated under the lock below to avoid creating the same batch
        // twice.
        if (_batches.TryGetValue(id, out var existing)) return existing;

        Batch created;
        lock (_batchGate)
        {
            if (_batches.TryGetValue(id, out existing)) return existing;
            var folder = FileOps.SanitizeFileName(id, 80);
            var dir = Path.Combine(_root, folder);
            var inMemory = _batches.Values.Select(b => b.Dir).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Suffixing starts at -2. The check is case-insensitive against both in-memory batches
            // and folders on disk, so an old folder left from a previous run is never reused.
            for (int n = 2; inMemory.Contains(dir) || Directory.Exists(dir); n++)
                dir = Path.Combine(_root, folder + "-" + n);
            created = new Batch { Id = id, Dir = dir };
            _batches[id] = created;
        }
        _audit?.Append("safety.quarantine.batch", id, AuditOutcome.Success, actor: AuditActor.User,
            detail: $"Quarantine batch opened by {SourceName(source)}");
        return created;
    }

    private static string SourceName(QuarantineSource s) => s switch
    {
        QuarantineSource.Cleaner => "the cleaner",
        QuarantineSource.Duplicates => "the duplicate finder",
        QuarantineSource.LargeFiles => "the large-file review",
        QuarantineSource.Profile => "a profile run",
        _ => "the user",
    };

    /// <summary>Appends one entry to the batch's manifest.</summary>
    /// <summary>
    /// Appends the entry's manifest line and indexes it under the batch gate, so a restore or purge
    /// rewriting the same manifest cannot drop the new line.
    /// </summary>
    private async Task RecordAsync(VaultEntry entry)
    {
        await entry.Batch.Gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            AppendManifestLine(entry.Batch, entry.Manifest);
            _entries[entry.Manifest.Id] = entry;
        }
        finally
        {
            entry.Batch.Gate.Release();
        }
    }

    private void AppendManifestLine(Batch batch, QuarantineManifestEntry entry)
    {
        // The folder is created on the first move, not when the batch is opened, and a failed move
        // removes it again, so a batch that never receives an item leaves no folder.
        Directory.CreateDirectory(batch.Dir);
        // The write is append-only. A crash mid-write can leave a torn last line, which LoadIndex
        // skips.
        File.AppendAllText(Path.Combine(batch.Dir, ManifestFileName),
            System.Text.Json.JsonSerializer.Serialize(entry, RpcJson.Options) + "\n",
            System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Authoritative manifest rewrite = the batch's live entries in original sequence (the same
    /// JSONL format) via a write-temp-then-move, run after every restore/purge with the
    /// batch's <see cref="Batch.Gate"/> held - the manifest always reflects reality. A batch
    /// left empty is removed.
    /// </summary>
    private void RewriteManifest(Batch batch)
    {
        // Batches are matched by reference, not by id.
        var ordered = _entries.Values.Where(e => ReferenceEquals(e.Batch, batch))
            .OrderBy(e => e.Manifest.Sequence).Select(e => e.Manifest).ToList();
        var file = Path.Combine(batch.Dir, ManifestFileName);
        try
        {
            if (ordered.Count == 0)
            {
                // Once the last entry leaves, the manifest is deleted, and the folder goes too if
                // nothing else remains in it.
                if (File.Exists(file)) File.Delete(file);
                FileOps.TryDeleteIfEmpty(batch.Dir);
                return;
            }
            var content = new System.Text.StringBuilder();
            foreach (var e in ordered)
                content.Append(System.Text.Json.JsonSerializer.Serialize(e, RpcJson.Options)).Append('\n');
            var temp = file + ".tmp";
            File.WriteAllText(temp, content.ToString(), System.Text.Encoding.UTF8);
            // Writing a temp file and moving it over the manifest means a crash leaves either the
            // old manifest or the new one, never a half-written one.
            File.Move(temp, file, overwrite: true);    // same volume: atomic replace
        }
        catch (Exception ex)
        {
            // A failed rewrite is only logged. The in-memory index stays authoritative until the
            // next successful rewrite.
            Log.Error($"Quarantine manifest {file} could not be rewritten", ex);
        }
    }

    /// <summary>
    /// Startup index: read every batch's manifest. Unreadable lines are skipped (torn appends);
    /// entries whose vault file is missing are kept but flagged non-restorable; folders without
    /// a manifest are removed only when empty.
    /// </summary>
    private void LoadIndex()
    {
        if (!Directory.Exists(_root)) return;
        IEnumerable<string> batchDirs;
        try { batchDirs = Directory.EnumerateDirectories(_root); }
        catch (Exception ex) { Log.Warn($"Quarantine vault could not be read: {ex.Message}"); return; }

        foreach (var dir in batchDirs)
        {
            var file = Path.Combine(dir, ManifestFileName);
            if (!File.Exists(file))
            {
                try
                {
                    // A folder with no manifest is deleted only when empty. Anything in it is left
                    // for inspection.
                    if (Directory.EnumerateFileSystemEntries(dir).Any()) Log.Warn($"Quarantine folder {dir} has no manifest; leaving it untouched.");
                    else Directory.Delete(dir);
                }
                catch { }
                continue;
            }
            int skipped = 0;
            string[] lines;
            try { lines = File.ReadAllLines(file, System.Text.Encoding.UTF8); }
            catch (Exception ex) { Log.Warn($"Quarantine manifest {file} could not be read: {ex.Message}"); continue; }

            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                QuarantineManifestEntry? model = null;
                try { model = System.Text.Json.JsonSerializer.Deserialize<QuarantineManifestEntry>(line, RpcJson.Options); }
                catch (System.Text.Json.JsonException) { }
                if (model is null || string.IsNullOrEmpty(model.Id) ||
                    string.IsNullOrEmpty(model.VaultName) || string.IsNullOrEmpty(model.OriginalPath))
                { skipped++; continue; }

                // Lines without a batch id are assigned to the folder name, and the entry is
                // stored with that id filled in.
                var batchId = string.IsNullOrEmpty(model.BatchId) ? Path.GetFileName(dir) : model.BatchId;
                if (!_batches.TryGetValue(batchId, out var batch))
                    _batches[batchId] = batch = new Batch { Id = batchId, Dir = dir };
                // LastSequence is raised to the highest sequence in the manifest, so new items
                // continue the numbering instead of reusing vault names.
                if (model.Sequence > batch.LastSequence) batch.LastSequence = model.Sequence;

                var full = Path.Combine(batch.Dir, model.VaultName);
                var present = model.IsDirectory ? Directory.Exists(full) : File.Exists(full);
                if (!present)
                    Log.Warn($"Quarantine entry {model.Id} ({model.OriginalPath}) is listed in {file} but its vault copy is missing.");
                // A duplicate id across manifests overwrites the earlier entry, so the last one
                // read wins.
                _entries[model.Id] = new VaultEntry { Manifest = model with { BatchId = batchId }, Batch = batch, Present = present };
            }
            if (skipped > 0) Log.Warn($"Quarantine manifest {file}: {skipped} unreadable line(s) skipped.");

            // A stray moved file whose manifest line never landed (torn append): note it, never delete.
            try
            {
                var named = _entries.Values.Where(e => string.Equals(e.Batch.Dir, dir, StringComparison.OrdinalIgnoreCase))
                    .Select(e => e.Manifest.VaultName).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
                {
                    var name = Path.GetFileName(entry);
                    if (string.Equals(name, ManifestFileName, StringComparison.OrdinalIgnoreCase)) continue;
                    var prefix = name.IndexOf('_');
                    // Files with a numeric prefix but no manifest line still push LastSequence up,
                    // so a new item never takes a stray's name.
                    if (prefix > 0 && int.TryParse(name.AsSpan(0, prefix), out int seq))
                        foreach (var owner in _batches.Values.Where(x => string.Equals(x.Dir, dir, StringComparison.OrdinalIgnoreCase)))
                            if (seq > owner.LastSequence) owner.LastSequence = seq;   // keep numbering ahead of strays
                    if (!named.Contains(name)) Log.Warn($"Quarantine folder {dir} holds {name}, which no manifest line describes; it is left untouched.");
                }
            }
            catch { }
        }
        Log.Info($"Quarantine vault: {_entries.Count} entr{(_entries.Count == 1 ? "y" : "ies")} in {_batches.Count} batch(es), {ByteSize.Format(TotalBytes)}.");
    }

    private static QuarantineItem ToItem(VaultEntry e) => new()
    {
        Id = e.Manifest.Id,
        OriginalPath = e.Manifest.OriginalPath,
        SizeBytes = e.Manifest.SizeBytes,
        QuarantinedUtc = e.Manifest.QuarantinedUtc,
        ExpiresUtc = e.Manifest.ExpiresUtc,
        Source = e.Manifest.Source,
        CategoryId = e.Manifest.CategoryId,
        IsDirectory = e.Manifest.IsDirectory,
        Restorable = e.Present,
    };

    /// <summary>
    /// The id is "q-" followed by the first 14 hex digits of a new GUID.
    /// </summary>
    private static string NewId() => "q-" + Guid.NewGuid().ToString("N")[..14];
}
