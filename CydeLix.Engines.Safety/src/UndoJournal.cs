using System.Collections.Concurrent;
using System.Text.Json;
using CydeLix.Core.Audit;
using CydeLix.Core.Files;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;

namespace CydeLix.Engines.Safety;

/// <summary>
/// The undo history every engine records its reversible changes in.
///
/// Each entry is one file, <c>&lt;id&gt;.undo.json</c>, in the journal folder (which also holds
/// other engines' backups), written whole through a temp file. Applying an entry runs the handler
/// registered for its <see cref="UndoKind"/>, then puts back whatever of its quarantine batch is
/// still in the vault: a handler that restores the batch itself leaves nothing for that second
/// step, and one that only reverses its own changes (registry, services) gets the files back too.
/// </summary>
public sealed class UndoJournal : IUndoJournal
{
    private const string FileSuffix = ".undo.json";

    private readonly string _dir;
    private readonly QuarantineVault? _vault;
    private readonly AuditLog? _audit;
    private readonly object _gate = new();
    private readonly Dictionary<string, Stored> _entries = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<UndoKind, UndoHandler> _handlers = new();
    private readonly ConcurrentDictionary<UndoKind, UndoExpiryProbe> _probes = new();

    /// <summary>One apply at a time, so two undo requests for one entry cannot both run it.</summary>
    private readonly SemaphoreSlim _applyGate = new(1, 1);

    /// <summary>True in the flow that holds <see cref="_applyGate"/>, so a handler can apply the sub-entry it recorded.</summary>
    private readonly AsyncLocal<bool> _holdsGate = new();

    /// <summary>What one file holds: the record and the steps that reverse it.</summary>
    private sealed record Stored(UndoRecord Record, IReadOnlyList<UndoStep> Steps);

    public UndoJournal(string directory, QuarantineVault? vault, AuditLog? audit)
    {
        _dir = directory;
        _vault = vault;
        _audit = audit;
        Load();
    }

    public Task<UndoEntry> RecordAsync(UndoKind kind, string description, IReadOnlyList<UndoStep> steps,
        string? quarantineBatchId = null, long? bytes = null, CancellationToken ct = default)
        => RecordAsync(kind, description, steps, -1, quarantineBatchId, bytes, ct);

    /// <summary>Journals a change; an item count below 0 counts the steps plus the vaulted items.</summary>
    public async Task<UndoEntry> RecordAsync(UndoKind kind, string description, IReadOnlyList<UndoStep> steps,
        int itemCount, string? quarantineBatchId = null, long? bytes = null, CancellationToken ct = default)
    {
        if (itemCount < 0)
        {
            itemCount = steps.Count;
            if (_vault is not null && !string.IsNullOrEmpty(quarantineBatchId))
                itemCount += (await _vault.IdsForBatchAsync(quarantineBatchId, ct).ConfigureAwait(false)).Count;
        }
        var record = new UndoRecord
        {
            Id = "u-" + Guid.NewGuid().ToString("N")[..14],
            Kind = kind,
            Description = description,
            CreatedUtc = DateTime.UtcNow,
            ItemCount = itemCount,
            Bytes = bytes,
            QuarantineBatchId = string.IsNullOrEmpty(quarantineBatchId) ? null : quarantineBatchId,
        };
        Save(new Stored(record, steps.ToArray()));
        return record.ToEntry();
    }

    /// <summary>
    /// Newest first. An entry whose kind has an expiry probe that names a reason is listed as no
    /// longer reversible, with the reason as its last error.
    /// </summary>
    public Task<IReadOnlyList<UndoEntry>> ListAsync(CancellationToken ct = default)
    {
        Stored[] all;
        lock (_gate) all = _entries.Values.OrderByDescending(e => e.Record.CreatedUtc).ToArray();
        var list = new List<UndoEntry>(all.Length);
        foreach (var stored in all)
        {
            ct.ThrowIfCancellationRequested();
            var entry = stored.Record.ToEntry();
            if (entry.Reversible && !entry.Reverted && _probes.TryGetValue(entry.Kind, out var probe))
            {
                string? reason = null;
                try { reason = probe(entry, stored.Steps); }
                catch (Exception ex) { Log.Debug($"Undo expiry probe for {entry.Id} failed: {ex.Message}"); }
                if (reason is not null) entry = entry with { Reversible = false, LastError = reason };
            }
            list.Add(entry);
        }
        return Task.FromResult<IReadOnlyList<UndoEntry>>(list);
    }

    public UndoEntry? Get(string id)
    {
        lock (_gate) return _entries.TryGetValue(id, out var stored) ? stored.Record.ToEntry() : null;
    }

    public Task<IReadOnlyList<UndoStep>> StepsAsync(string id, CancellationToken ct = default)
    {
        lock (_gate)
            return Task.FromResult(_entries.TryGetValue(id, out var stored) ? stored.Steps : (IReadOnlyList<UndoStep>)[]);
    }

    /// <summary>A later registration for the same kind replaces the earlier one.</summary>
    public void RegisterHandler(UndoKind kind, UndoHandler handler) => _handlers[kind] = handler;

    public void RegisterExpiryProbe(UndoKind kind, UndoExpiryProbe probe) => _probes[kind] = probe;

    /// <summary>Applies an entry and returns how many items this attempt reverted.</summary>
    public async Task<int> ApplyAsync(string id, CancellationToken ct = default)
        => (await ApplyDetailedAsync(id, ct).ConfigureAwait(false)).Reverted;

    /// <summary>
    /// Reverses an entry: its kind's handler first, then what remains of its vault batch. An
    /// attempt that leaves something undone keeps the entry open, with the progress so far and
    /// the last error, so it can be tried again.
    /// </summary>
    public async Task<UndoApplyResult> ApplyDetailedAsync(string id, CancellationToken ct = default)
    {
        bool nested = _holdsGate.Value;
        if (!nested) await _applyGate.WaitAsync(ct).ConfigureAwait(false);
        _holdsGate.Value = true;
        try
        {
            Stored stored;
            lock (_gate)
                stored = _entries.TryGetValue(id, out var found) ? found : throw RpcException.NotFound($"Undo entry {id}");
            var record = stored.Record;
            if (record.Reverted) throw RpcException.InvalidParams("This change has already been undone.");
            if (!record.Reversible) throw RpcException.InvalidParams("This change cannot be undone.");

            _handlers.TryGetValue(record.Kind, out var handler);
            var batchId = record.QuarantineBatchId;
            if (handler is null && (batchId is null || _vault is null))
                throw RpcException.Unsupported($"Nothing in CydeLix can undo {record.Kind} changes right now.");

            var entry = record.ToEntry();
            int reverted = 0;
            var failures = new List<JobError>();
            try
            {
                if (handler is not null)
                {
                    var result = await handler(entry, stored.Steps, batchId, ct).ConfigureAwait(false);
                    reverted += result.Reverted;
                    // The handler reports one error for all it could not reverse; each such item
                    // is listed with it.
                    for (int i = result.Reverted; i < result.Attempted; i++)
                        failures.Add(new JobError(null, result.LastError ?? "This change could not be undone.", "undoFailed"));
                }
                if (batchId is not null && _vault is not null)
                {
                    var ids = await _vault.IdsForBatchAsync(batchId, ct).ConfigureAwait(false);
                    if (handler is null && ids.Count == 0)
                        failures.Add(new JobError(null, "The files of this change are no longer in the vault.", "notInVault"));
                    foreach (var r in await _vault.RestoreDetailedAsync(ids, null, ct).ConfigureAwait(false))
                    {
                        if (r.Ok) reverted++;
                        else failures.Add(new JobError(r.OriginalPath, r.Error!, "restoreFailed"));
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Whatever was reverted before the failure is kept as progress.
                Finish(stored, reverted, complete: false, ex.Message);
                throw;
            }

            bool complete = failures.Count == 0;
            Finish(stored, reverted, complete, complete ? null : failures[^1].Message);
            return new UndoApplyResult(reverted, failures, complete);
        }
        finally
        {
            if (!nested) _applyGate.Release();
        }
    }

    /// <summary>Closes an entry whose change was reversed elsewhere; false when it is unknown or already closed.</summary>
    public Task<bool> MarkRevertedAsync(string id, string? details, CancellationToken ct = default)
    {
        Stored stored;
        lock (_gate)
        {
            if (!_entries.TryGetValue(id, out var found) || found.Record.Reverted) return Task.FromResult(false);
            stored = found;
        }
        Save(stored with { Record = stored.Record with { Reverted = true, RevertedUtc = DateTime.UtcNow } });
        _audit?.Append("safety.undo", stored.Record.Description, AuditOutcome.Success,
            detail: "Closed without running the undo" + (string.IsNullOrWhiteSpace(details) ? "" : ": " + details),
            actor: AuditActor.Service);
        return Task.FromResult(true);
    }

    /// <summary>Stores the outcome of one apply attempt and audits it.</summary>
    private void Finish(Stored stored, int reverted, bool complete, string? error)
    {
        var now = DateTime.UtcNow;
        var record = stored.Record with
        {
            Reverted = complete,
            RevertedUtc = complete ? now : null,
            PartialRevertedCount = stored.Record.PartialRevertedCount + reverted,
            LastAttemptUtc = now,
            LastError = error,
        };
        Save(stored with { Record = record });
        _audit?.Append("safety.undo", record.Description,
            complete ? AuditOutcome.Success : reverted > 0 ? AuditOutcome.Partial : AuditOutcome.Failure,
            detail: $"{Words.Count(reverted, "item")} reverted" + (error is null ? "" : $"; {error}"));
    }

    private void Save(Stored stored)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(_dir);
            var file = Path.Combine(_dir, stored.Record.Id + FileSuffix);
            var temp = file + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(stored, RpcJson.Options));
            // A crash leaves the old file or the new one, never half of one.
            File.Move(temp, file, overwrite: true);
            _entries[stored.Record.Id] = stored;
        }
    }

    private void Load()
    {
        if (!Directory.Exists(_dir)) return;
        foreach (var file in Directory.EnumerateFiles(_dir, "*" + FileSuffix))
        {
            try
            {
                var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(file), RpcJson.Options);
                if (stored?.Record is { Id.Length: > 0 }) _entries[stored.Record.Id] = stored with { Steps = stored.Steps ?? [] };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                Log.Warn($"Undo journal entry {file} could not be read: {ex.Message}");
            }
        }
    }
}
