/*
 * Stores finished scan summaries as JSON files in one directory, with a cache keyed by file path
 * and checked against each file's last-write time. Save writes through a temporary file, stamps it
 * with the completion time, then prunes to the newest MaxFiles by that stamp. All public methods
 * take one lock, which is reentrant, so Save can call Prune while holding it.
 */
using System.Text.Json;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Storage.Scans;

internal sealed class ScanHistoryStore
{
    /// <summary>
    /// With 32 files on disk, Prune deletes the two with the oldest last-write times.
    /// </summary>
    public const int MaxFiles = 30;
    private const string Prefix = "scan-";
    private readonly string _dir;
    private readonly object _gate = new();
    /// <summary>
    /// An entry is served only while the file's current last-write time equals the stored stamp.
    /// </summary>
    private readonly Dictionary<string, (DateTime Stamp, ScanSummary Summary)> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    public ScanHistoryStore(string dir) => _dir = dir;

    /// <summary>
    /// Sanitize turns an id like "a/b" into scan-a_b.json.
    /// </summary>
    public string PathFor(string scanId) => Path.Combine(_dir, Prefix + Sanitize(scanId) + ".json");

    public void Save(ScanSummary summary)
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(_dir);
                var path = PathFor(summary.ScanId);
                // Moving a finished side file over the target keeps readers from seeing partly
                // written JSON.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(summary, RpcJson.Options));
                File.Move(tmp, path, overwrite: true);
                // Using the completion time makes pruning follow when scans finished, not when
                // files were written.
                File.SetLastWriteTimeUtc(path, summary.CompletedUtc ?? DateTime.UtcNow);
                // Read back rather than reused so it equals what LoadFile later reads, which keeps
                // cache hits possible.
                _cache[path] = (File.GetLastWriteTimeUtc(path), summary);
            }
            catch (Exception ex)
            {
                Log.Warn($"Scan summary for {summary.ScanId} could not be saved: {ex.Message}");
            }
            Prune();
        }
    }

    public IReadOnlyList<ScanSummary> LoadAll()
    {
        lock (_gate)
        {
            var results = new List<ScanSummary>();
            foreach (var file in EnumerateFiles())
            {
                var summary = LoadFile(file);
                if (summary is not null) results.Add(summary);
            }
            // Sorted by the summary's own start time, newest first, not by the file stamp used for
            // pruning.
            results.Sort((a, b) => b.StartedUtc.CompareTo(a.StartedUtc));
            return results;
        }
    }

    public ScanSummary? TryLoad(string scanId)
    {
        lock (_gate)
        {
            var path = PathFor(scanId);
            return File.Exists(path) ? LoadFile(path) : null;
        }
    }

    public void Prune()
    {
        lock (_gate)
        {
            try
            {
                var stale = EnumerateFiles()
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .ToList();
                foreach (var info in stale.Skip(MaxFiles))
                {
                    try
                    {
                        // A file that cannot be deleted is logged and left, and the rest are still
                        // tried.
                        info.Delete();
                        _cache.Remove(info.FullName);
                    }
                    catch (Exception ex)
                    {
                        Log.Debug($"Old scan summary {info.Name} could not be removed: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"Scan history could not be pruned: {ex.Message}");
            }
        }
    }

    private IEnumerable<string> EnumerateFiles()
    {
        try
        {
            // ToArray makes listing errors surface inside this try rather than later in the
            // caller.
            return Directory.Exists(_dir)
                ? Directory.EnumerateFiles(_dir, Prefix + "*.json").ToArray()
                : Array.Empty<string>();
        }
        catch (Exception ex)
        {
            Log.Debug($"Scan history could not be listed: {ex.Message}");
            return Array.Empty<string>();
        }
    }

    private ScanSummary? LoadFile(string path)
    {
        try
        {
            var stamp = File.GetLastWriteTimeUtc(path);
            if (_cache.TryGetValue(path, out var cached) && cached.Stamp == stamp) return cached.Summary;
            var json = File.ReadAllText(path);
            var summary = JsonSerializer.Deserialize<ScanSummary>(json, RpcJson.Options);
            // A file containing JSON null yields null and is not cached.
            if (summary is null) return null;
            _cache[path] = (stamp, summary);
            return summary;
        }
        catch (Exception ex)
        {
            Log.Debug($"Scan summary {Path.GetFileName(path)} could not be read: {ex.Message}");
            return null;
        }
    }

    private static string Sanitize(string id)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(id.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
