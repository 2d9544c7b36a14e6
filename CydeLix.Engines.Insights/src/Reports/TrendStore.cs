using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Insights.Reports;

/// <summary>JSONL history of per-scan trend points (<c>trends.jsonl</c> in the root directory), capped at
/// <see cref="MaxPoints"/> (oldest points dropped, the file rewritten via a temp file); <see cref="Points"/>
/// returns at most the newest <see cref="ReturnedPoints"/> (2 000) and <see cref="Latest"/> the last. Plus a tiny
/// <c>insights-state.json</c> next to it: the lifetime <see cref="InsightsPersistedState.Sessions">session
/// counter</see> and the first recorded moment.</summary>
public sealed class TrendStore
{
    public const int MaxPoints = 5000;
    public const int ReturnedPoints = 2000;

    private readonly string _file;
    private readonly string _stateFile;
    private readonly object _gate = new();
    private List<TrendPoint>? _points;
    private InsightsPersistedState _state = new();

    public TrendStore(string rootDirectory)
    {
        _file = Path.Combine(rootDirectory, "trends.jsonl");
        _stateFile = Path.Combine(rootDirectory, "insights-state.json");
    }

    /// <summary>The lifetime sessions-recorded counter and the first-recorded moment (loaded from disk once).</summary>
    public InsightsPersistedState State { get { lock (_gate) { EnsureLoaded(); return _state; } } }

    /// <summary>Bumps the lifetime sessions counter, stamps the first-recorded moment on the very first session,
    /// and persists the state file (best-effort — a failed write is only logged).</summary>
    public InsightsPersistedState RecordSession(DateTime utc)
    {
        lock (_gate)
        {
            EnsureLoaded();
            // FirstUtc is set only when it is still null, so later sessions never move it.
            _state = _state with { Sessions = _state.Sessions + 1, FirstUtc = _state.FirstUtc ?? utc };
            try { JsonFile.Write(_stateFile, _state); }
            catch (Exception ex) { Log.Warn("Insights state could not be saved: " + ex.Message); }
            return _state;
        }
    }

    public void Append(TrendPoint point)
    {
        lock (_gate)
        {
            EnsureLoaded();
            // The in-memory point is kept even if the write below fails, so memory and file can
            // differ until the next rewrite.
            _points!.Add(point);
            try
            {
                // Once the cap is exceeded the whole file is rewritten on every append, because
                // each new point pushes out the oldest one; below the cap a single line is
                // appended.
                if (_points.Count > MaxPoints)
                {
                    // With 5001 points this removes one point from the front, leaving the newest
                    // 5000.
                    _points.RemoveRange(0, _points.Count - MaxPoints);
                    Rewrite();
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                    File.AppendAllText(_file, JsonSerializer.Serialize(point, RpcJson.Options) + "\n", Encoding.UTF8);
                }
            }
            catch (Exception ex) { Log.Warn("Trend point could not be written: " + ex.Message); }
        }
    }

    public IReadOnlyList<TrendPoint> Points()
    {
        // With 5000 stored points this skips the first 3000 and returns the newest 2000 as a copy,
        // so callers never hold the live list.
        lock (_gate) { EnsureLoaded(); return _points!.Count > ReturnedPoints ? _points.Skip(_points.Count - ReturnedPoints).ToArray() : [.. _points]; }
    }

    public TrendPoint? Latest()
    {
        lock (_gate) { EnsureLoaded(); return _points!.Count == 0 ? null : _points[^1]; }
    }

    private void EnsureLoaded()
    {
        if (_points is not null) return;
        // The list is assigned before reading, so a read failure leaves an empty history and the
        // file is not retried.
        _points = [];
        try
        {
            if (File.Exists(_file))
            {
                foreach (string line in File.ReadLines(_file))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    try
                    {
                        TrendPoint? p = JsonSerializer.Deserialize<TrendPoint>(line, RpcJson.Options);
                        if (p is not null) _points.Add(p);
                    }
                    catch { }
                }
                // A file that grew past the cap is trimmed and rewritten at load time.
                if (_points.Count > MaxPoints) { _points.RemoveRange(0, _points.Count - MaxPoints); Rewrite(); }
            }
        }
        catch (Exception ex) { Log.Warn("Trends could not be read: " + ex.Message); }
        // The state file is read here too, so State and RecordSession depend on this loading step
        // even though it is named for the points.
        _state = JsonFile.Read<InsightsPersistedState>(_stateFile) ?? new();
    }

    private void Rewrite()
    {
        var builder = new StringBuilder();
        foreach (TrendPoint p in _points!) builder.Append(JsonSerializer.Serialize(p, RpcJson.Options)).Append('\n');
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        // Writing to a temp file and then moving it over the target avoids leaving a half-written
        // trends file if the write fails.
        string temp = _file + ".tmp";
        File.WriteAllText(temp, builder.ToString(), Encoding.UTF8);
        File.Move(temp, _file, overwrite: true);
    }
}

/// <summary>Lifetime app-session counter and the first-recorded moment — persisted beside the trend file as
/// <c>insights-state.json</c>.</summary>
public sealed record InsightsPersistedState
{
    public int Sessions { get; init; }
    public DateTime? FirstUtc { get; init; }
}
