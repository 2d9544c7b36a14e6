/*
 * Keeps the updater's block, postpone and rejected-build records as indented JSON in one file, and
 * reads that file fresh on every query instead of caching it. Every change goes through Change,
 * which loads the current file, applies one edit, writes a temp file and moves it over the real
 * one, all under the instance lock. A missing or unreadable file loads as an empty record, and a
 * failed save is only logged, so no method here throws on file errors.
 */
using System.IO;
using System.Text.Json;

namespace CydeLix.App.Update;

/// <summary>
/// The updater's memory between runs, in state.json under the updates folder:
///   Blocked—a version flagged with a reason
///   Postponed—"remind me later", with when the reminder ends
///   Rejected—the last few builds (version + checksum) the updater refused, with why
/// An unreadable or missing file reads as empty and the next save replaces it.
/// </summary>
internal sealed class UpdateMemoryData
{
    public string? BlockedVersion { get; set; }
    public string? BlockedReason { get; set; }
    public DateTime? BlockedUtc { get; set; }
    public string? PostponedVersion { get; set; }
    public DateTime? PostponedUntilUtc { get; set; }
    public List<RejectedBuild> Rejected { get; set; } = new();
}

internal sealed class UpdateMemory
{
    public const string FileName = "state.json";
    public const int MaxRejected = 8;

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and null fields are
    /// left out of the written file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _path;
    /// <summary>
    /// Serializes load, edit and save within this instance only; a second instance on the same path
    /// has its own lock.
    /// </summary>
    private readonly object _gate = new();

    public UpdateMemory(string updatesRoot)
    {
        _path = Path.Combine(updatesRoot, FileName);
    }

    public UpdateMemoryData Read()
    {
        lock (_gate)
        {
            return Load();
        }
    }

    public bool IsBlocked(string version)
    {
        lock (_gate)
        {
            return string.Equals(Load().BlockedVersion, version, StringComparison.Ordinal);
        }
    }

    public void Block(string version, string reason, DateTime nowUtc)
        => Change(d => { d.BlockedVersion = version; d.BlockedReason = Short(reason); d.BlockedUtc = nowUtc; });

    /// <summary>
    /// The chained assignment clears both the version and the reason.
    /// </summary>
    public void ClearBlock()
        => Change(d => { d.BlockedVersion = d.BlockedReason = null; d.BlockedUtc = null; });

    public void Postpone(string version, DateTime untilUtc)
        => Change(d => { d.PostponedVersion = version; d.PostponedUntilUtc = untilUtc; });

    public void ClearPostpone()
        => Change(d => { d.PostponedVersion = null; d.PostponedUntilUtc = null; });

    /// <summary>When the reminder for this version ends, or null if none is active.</summary>
    public DateTime? PostponedUntil(string version, DateTime nowUtc)
    {
        var d = Read();
        // A reminder counts only for the exact same version string and only while its end is
        // strictly later than now; an end equal to now gives null.
        return string.Equals(d.PostponedVersion, version, StringComparison.Ordinal)
               && d.PostponedUntilUtc is { } until && until > nowUtc
            ? until : null;
    }

    /// <summary>
    /// Versions compare ordinally and checksums case-insensitively, which matches Reject storing
    /// checksums lower-cased.
    /// </summary>
    public bool IsRejected(string version, string sha256)
        => Read().Rejected.Any(r => string.Equals(r.Version, version, StringComparison.Ordinal)
                                    && string.Equals(r.Sha256, sha256, StringComparison.OrdinalIgnoreCase));

    public void Reject(string version, string sha256, string reason, DateTime nowUtc)
        => Change(d =>
        {
            // Removing a matching entry first means rejecting the same build again moves it to the
            // end with the new reason and time.
            d.Rejected.RemoveAll(r => r.Version == version && string.Equals(r.Sha256, sha256, StringComparison.OrdinalIgnoreCase));
            d.Rejected.Add(new RejectedBuild { Version = version, Sha256 = sha256.ToLowerInvariant(), Reason = Short(reason), Utc = nowUtc });
            // Entries are oldest first, so with 9 entries RemoveRange(0, 1) drops the oldest and
            // keeps the newest 8.
            if (d.Rejected.Count > MaxRejected)
            {
                d.Rejected.RemoveRange(0, d.Rejected.Count - MaxRejected);
            }
        });

    private void Change(Action<UpdateMemoryData> edit)
    {
        lock (_gate)
        {
            try
            {
                var data = Load();
                edit(data);
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // The real file is replaced only after the temp file is fully written, so a failed
                // write leaves the previous state readable.
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(data, Json));
                File.Move(tmp, _path, overwrite: true);
            }
            catch (Exception ex)
            {
                UpdateLog.Warn("Could not save the updater's memory: " + ex.Message);
            }
        }
    }

    private UpdateMemoryData Load()
    {
        try
        {
            // A file holding JSON null deserializes to null, hence the empty fallback.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<UpdateMemoryData>(File.ReadAllText(_path), Json) ?? new UpdateMemoryData()
                : new UpdateMemoryData();
        }
        catch
        {
            return new UpdateMemoryData();
        }
    }

    /// <summary>
    /// Cuts reasons to their first 300 characters; shorter ones pass unchanged.
    /// </summary>
    private static string Short(string s) => s.Length <= 300 ? s : s[..300];
}
