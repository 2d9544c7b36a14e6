/*
 * Keeps an append-only audit trail. Append builds an entry, adds it to an in-memory list that
 * holds at most the 50,000 newest entries, writes it as one JSON line to the file, and then raises
 * Appended outside the lock. The constructor reloads that list from the same file, so earlier
 * entries show up again in Query, All and Export after a restart. Query and Export read only the
 * in-memory list, never the file. After construction, every read or change of that list happens
 * under a single lock.
 */
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

namespace CydeLix.Core.Audit;

/// <summary>
/// Who started an action. It is stored on every entry and written by name in the CSV and HTML
/// exports.
/// </summary>
public enum AuditActor
{
    User,
    Profile,
    Scheduler,
    Copilot,
    /// <summary>The app acting on its own (background guards, vault expiry, updates).</summary>
    Service,
}

/// <summary>
/// Result recorded for an action. Success is the default when Append is given none.
/// </summary>
public enum AuditOutcome
{
    Success,
    Failure,
    Skipped,
    DryRun,
    Partial,
    Cancelled,
    Warning,
}

/// <summary>One immutable audit record.</summary>
public sealed record AuditEntry
{
    /// <summary>
    /// Append makes this as "a-" followed by the first 12 hex digits of a new GUID, 14 characters
    /// in all. Entries loaded from the file keep whatever id they were written with.
    /// </summary>
    public required string Id { get; init; }
    /// <summary>
    /// Taken from DateTime.UtcNow when Append builds the entry. Query's sinceUtc cutoff is compared
    /// against this value.
    /// </summary>
    public required DateTime Utc { get; init; }
    public AuditActor Actor { get; init; } = AuditActor.User;
    public required string Action { get; init; }
    public string? Target { get; init; }
    public AuditOutcome Outcome { get; init; } = AuditOutcome.Success;
    /// <summary>
    /// Null when the action had no byte count. The CSV and HTML exports print it as an empty cell.
    /// </summary>
    public long? Bytes { get; init; }
    public string? Details { get; init; }
}

/// <summary>A page of audit entries plus the total count for paging.</summary>
public sealed record AuditPage(IReadOnlyList<AuditEntry> Entries, int Total);

/// <summary>
/// Durable action audit trail. Every operation that changes system state (clean, registry fix,
/// startup removal, quarantine purge, schedule runs) records an entry. Append-only
/// JSON-lines file; the most recent entries are cached in memory and every
/// record is also raised through the <see cref="Appended"/> event.
/// </summary>
public sealed class AuditLog
{
    /// <summary>
    /// JSON-lines file that the constructor reads once and every Append writes to. Its directory is
    /// created on demand.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// Guards _cache and the file append, so concurrent Append, Query and All calls see a
    /// consistent list and written lines do not interleave.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Chronological, oldest first. Both Append and LoadExisting trim it from the front, so it
    /// never holds more than 50,000 entries.
    /// </summary>
    private readonly List<AuditEntry> _cache = [];

    /// <summary>
    /// Loads the existing file synchronously, so construction takes time in proportion to the file
    /// size. A missing file leaves the cache empty.
    /// </summary>
    public AuditLog(string path)
    {
        _path = path;
        LoadExisting();
    }

    /// <summary>Fires after every Append (the gate is released before the event) so
    /// hosts can forward selected actions to external sinks. Handler failures are
    /// swallowed; never call the log re-entrantly.</summary>
    public event Action<AuditEntry>? Appended;

    /// <summary>
    /// Returns the entry even when the file write fails, because that failure is only logged. The
    /// entry is still cached and still passed to Appended.
    /// </summary>
    public AuditEntry Append(string action, string? target = null, AuditOutcome outcome = AuditOutcome.Success,
        long? bytes = null, string? detail = null, AuditActor actor = AuditActor.User)
    {
        var e = new AuditEntry
        {
            Id = $"a-{Guid.NewGuid():N}"[..14],
            Utc = DateTime.UtcNow,
            Actor = actor,
            Action = action,
            Target = target,
            Outcome = outcome,
            Bytes = bytes,
            Details = detail,
        };
        lock (_gate)
        {
            _cache.Add(e);
            // Drops the oldest entries once the cap is passed. At 50,001 entries, RemoveRange(0,
            // 1) removes the single oldest one. Only the cache is trimmed, never the file.
            if (_cache.Count > 50000) _cache.RemoveRange(0, _cache.Count - 50000);
            try
            {
                // The directory is created before each write, so a missing folder does not fail
                // the append. The trailing newline keeps one record per line, which LoadExisting
                // depends on.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.AppendAllText(_path, JsonSerializer.Serialize(e, RpcJson.Options) + "\n", Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Log.Error("Audit entry could not be written", ex);
            }
        }
        // Raised after the lock is released, so a slow handler does not hold up other writers. Any
        // exception a handler throws is discarded.
        try { Appended?.Invoke(e); } catch { }
        return e;
    }

    /// <summary>Most-recent-first entries. Optional filters: action prefix (e.g. "profile." or
    /// "clean") and cutoff time.</summary>
    public AuditPage Query(int offset = 0, int limit = 100, string? action = null, DateTime? sinceUtc = null)
    {
        lock (_gate)
        {
            IEnumerable<AuditEntry> q = _cache;
            // The prefix match ignores case: "profile." matches "Profile.Apply" but not
            // "user.profile".
            if (!string.IsNullOrEmpty(action))
                q = q.Where(e => e.Action.StartsWith(action, StringComparison.OrdinalIgnoreCase));
            // The cutoff is inclusive: an entry stamped exactly at sinceUtc is kept.
            if (sinceUtc is { } s)
                q = q.Where(e => e.Utc >= s);
            // Reversed to newest first before paging. Total is the filtered count, not the size of
            // the page.
            var all = q.Reverse().ToList();
            // Offset is floored at 0 and limit is clamped to 1..1000. With 250 matches, offset 200
            // and limit 100 return the 50 oldest matches with Total 250.
            var page = all.Skip(Math.Max(0, offset)).Take(Math.Clamp(limit, 1, 1000)).ToArray();
            return new AuditPage(page, all.Count);
        }
    }

    /// <summary>All cached entries in chronological order.</summary>
    public IReadOnlyList<AuditEntry> All()
    {
        // Copies the list under the lock, so callers can enumerate the result while Append keeps
        // adding.
        lock (_gate) return _cache.ToArray();
    }

    /// <summary>Exports the cached log: format "json", "csv" or "html".</summary>
    public string Export(string format)
    {
        // Works from a snapshot, so entries appended during the export are left out.
        var entries = All();
        // Matching ignores case. Any format other than "csv" or "html", including "json", falls
        // through to the indented JSON array.
        switch (format.ToLowerInvariant())
        {
            case "csv":
            {
                // CSV rows come out in chronological order. Text fields go through Csv, while
                // actor, outcome and the round-trip "O" timestamp are written bare.
                var csv = new StringBuilder("id,utc,actor,action,target,outcome,bytes,details\n");
                foreach (var e in entries)
                    csv.Append(Csv(e.Id)).Append(',').Append(e.Utc.ToString("O")).Append(',').Append(e.Actor).Append(',')
                        .Append(Csv(e.Action)).Append(',').Append(Csv(e.Target)).Append(',')
                        .Append(e.Outcome).Append(',').Append(e.Bytes?.ToString() ?? "").Append(',').Append(Csv(e.Details)).Append('\n');
                return csv.ToString();
            }
            case "html":
            {
                var h = new StringBuilder("<!doctype html><meta charset=utf-8><title>CydeLix audit log</title>" +
                                          "<style>body{font-family:Segoe UI,system-ui;background:#0d1119;color:#e8ecf4;padding:24px}" +
                                          "table{border-collapse:collapse;width:100%}td,th{padding:6px 10px;border-bottom:1px solid #2a3142;text-align:left;font-size:13px}" +
                                          "th{color:#9aa5ba;font-weight:600}</style><h1>CydeLix audit log</h1><table>" +
                                          "<tr><th>Time (UTC)</th><th>Actor</th><th>Action</th><th>Target</th><th>Outcome</th><th>Bytes</th><th>Details</th></tr>");
                // HTML rows run newest first, unlike CSV and JSON, and every text field is
                // HTML-encoded.
                foreach (var e in entries.Reverse())
                    h.Append("<tr><td>").Append(e.Utc.ToString("u")).Append("</td><td>").Append(e.Actor).Append("</td><td>")
                        .Append(Html(e.Action)).Append("</td><td>").Append(Html(e.Target)).Append("</td><td>")
                        .Append(e.Outcome).Append("</td><td>").Append(e.Bytes?.ToString() ?? "").Append("</td><td>")
                        .Append(Html(e.Details)).Append("</td></tr>");
                return h.Append("</table>").ToString();
            }
            default:
                // Copies the shared RpcJson options before turning on indentation, so the shared
                // instance is left unchanged.
                return JsonSerializer.Serialize(entries, new JsonSerializerOptions(RpcJson.Options) { WriteIndented = true });
        }
    }

    /// <summary>
    /// Quotes every non-null value and doubles any inner quote, so a"b becomes "a""b". Null becomes
    /// an empty, unquoted cell.
    /// </summary>
    private static string Csv(string? s) => s is null ? "" : "\"" + s.Replace("\"", "\"\"") + "\"";

    private static string Html(string? s) => s is null ? "" : WebUtility.HtmlEncode(s);

    /// <summary>
    /// Runs only from the constructor, before the object is shared, which is why it fills _cache
    /// without taking the lock.
    /// </summary>
    private void LoadExisting()
    {
        try
        {
            if (!File.Exists(_path)) return;
            foreach (var line in File.ReadLines(_path))
            {
                // Blank lines are skipped. A line that fails to parse is dropped on its own, so
                // one damaged record does not lose the rest.
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    var e = JsonSerializer.Deserialize<AuditEntry>(line, RpcJson.Options);
                    if (e is not null) _cache.Add(e);
                }
                catch { }
            }

            // Keeps only the newest 50,000 loaded entries, the same cap that Append applies.
            if (_cache.Count > 50000) _cache.RemoveRange(0, _cache.Count - 50000);
        }
        catch (Exception ex)
        {
            // If the file cannot be opened or read, a warning is logged and whatever was loaded
            // before the failure stays in the cache.
            Log.Warn("Audit log could not be read: " + ex.Message);
        }
    }
}
