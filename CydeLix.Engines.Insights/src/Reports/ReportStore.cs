/*
 * Keeps an in-memory index of report summaries, sorted newest first by creation time, with each
 * report stored as its own JSON file in one directory. Load builds the index from the files
 * matching "rep-*.json", and Save writes a report's file and inserts its summary in order. The
 * other index readers load on first use and take the same lock. Get and Require read the file
 * directly, without the lock. When the index grows past the cap, the oldest summaries are removed
 * and their files deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Insights.Reports;

/// <summary>Persisted per-run reports. The newest <see cref="MaxReports"/> are kept; older ones are pruned
/// (and deleted) on load and save.</summary>
public sealed class ReportStore
{
    public const int MaxReports = 200;

    private readonly string _dir;
    private readonly object _gate = new();
    private readonly List<ReportSummary> _index = [];
    private bool _loaded;

    public ReportStore(string directory)
    {
        _dir = directory;
        try { Directory.CreateDirectory(_dir); }
        catch (Exception ex) { Log.Warn("Reports directory could not be created: " + ex.Message); }
    }

    public void Load()
    {
        lock (_gate)
        {
            _index.Clear();
            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(_dir, "rep-*.json"); }
            catch { _loaded = true; return; }
            foreach (string path in files)
            {
                Report? report = JsonFile.Read<Report>(path);
                if (report is not null && !string.IsNullOrEmpty(report.Id)) _index.Add(report.ToSummary());
            }
            // A descending sort puts the newest report at index 0, so pruning from the end drops
            // the oldest.
            _index.Sort((a, b) => b.CreatedUtc.CompareTo(a.CreatedUtc));
            PruneLocked();
            _loaded = true;
        }
    }

    public void Save(Report report)
    {
        lock (_gate)
        {
            EnsureLoaded();
            JsonFile.Write(PathFor(report.Id), report);
            // Removing any summary with the same id first means saving a report again replaces its
            // entry instead of duplicating it.
            _index.RemoveAll(s => s.Id == report.Id);
            ReportSummary summary = report.ToSummary();
            // With indexed times [10, 8, 5], a report at 8 gets index 1 and lands before the older
            // 8. A report at 3 gets -1 and is appended.
            int insertAt = _index.FindIndex(s => s.CreatedUtc <= report.CreatedUtc);
            if (insertAt < 0) _index.Add(summary);
            else _index.Insert(insertAt, summary);
            PruneLocked();
        }
    }

    public IReadOnlyList<ReportSummary> List()
    {
        lock (_gate) { EnsureLoaded(); return _index.Take(MaxReports).ToArray(); }
    }

    public Report? Get(string id)
    {
        // Blank ids and ids containing a slash, a backslash or ".." return null, just as a missing
        // file does.
        if (string.IsNullOrWhiteSpace(id) || id.Contains('\\') || id.Contains('/') || id.Contains("..")) return null;
        return JsonFile.Read<Report>(PathFor(id));
    }

    public Report Require(string id)
        => Get(id) ?? throw RpcException.NotFound("Report " + id);

    public long TotalReclaimedBytes()
    {
        lock (_gate) { EnsureLoaded(); return _index.Sum(static s => s.BytesReclaimed); }
    }

    public IReadOnlyList<ReportSummary> Maintenance()
    {
        lock (_gate)
        {
            EnsureLoaded();
            return _index.Where(static s => s.Kind is "clean" or "duplicates" or "debloat" or "profile" or "autoBeast").ToArray();
        }
    }

    private void EnsureLoaded()
    {
        if (!_loaded) Load();
    }

    private string PathFor(string id) => Path.Combine(_dir, id + ".json");

    private void PruneLocked()
    {
        while (_index.Count > MaxReports)
        {
            // A failed delete is only logged, and the summary stays removed from the index.
            ReportSummary last = _index[^1];
            _index.RemoveAt(_index.Count - 1);
            try { File.Delete(PathFor(last.Id)); }
            catch (Exception ex) { Log.Debug("Old report " + last.Id + " could not be deleted: " + ex.Message); }
        }
    }
}
