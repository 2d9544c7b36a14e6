using System.Text.Json;
using CydeLix.Core;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Settings;

namespace CydeLix.Engines.AutoBeast.Store;

/// <summary>
/// Everything Auto Beast remembers between runs, kept under the
/// <c>autobeast</c> folder of the application root: the settings (a small
/// JSON document), the newest scan map, the run history with a bounded
/// retention, and a cache. An unreadable file is logged and ignored rather
/// than faulted on.
/// </summary>
/// <remarks>
/// Reads and writes go through a lock, and documents go down write-then-move
/// so a reader never sees a half file.
/// </remarks>
public sealed class AutoBeastStore
{
    /// <summary>How many runs the history keeps before it forgets the oldest.</summary>
    public const int MaxRuns = 50;

    /// <summary>
    /// Stored files use the wire options with indentation added, so what is read back with
    /// RpcJson.Options parses identically.
    /// </summary>
    private static readonly JsonSerializerOptions Indented =
        new(RpcJson.Options) { WriteIndented = true };

    private readonly string _root, _settingsFile, _lastMapFile, _runsDir, _cacheDir;
    private AutoBeastSettings _settings;
    private BloatMap? _lastMap;
    private bool _lastMapLoaded;
    private readonly object _gate = new();

    /// <summary>The store under the application's root.</summary>
    public AutoBeastStore(AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _root = Path.Combine(paths.Root, "autobeast");
        _settingsFile = Path.Combine(_root, "settings.json");
        _lastMapFile = Path.Combine(_root, "last-map.json");
        _runsDir = Path.Combine(_root, "runs");
        _cacheDir = Path.Combine(_root, "cache");
        foreach (string dir in new[] { _root, _runsDir, _cacheDir })
        {
            // A directory that fails here is only logged, because Write creates the directory
            // again before every write.
            try { Directory.CreateDirectory(dir); }
            catch (Exception ex) { Log.Warn($"AutoBeast store directory {dir} could not be created: {ex.Message}"); }
        }
        // A missing or unreadable settings file becomes the defaults, and either way the value is
        // sanitized, so _settings is always in range from construction on.
        _settings = (Read<AutoBeastSettings>(_settingsFile) ?? new()).Sanitized();
    }

    /// <summary>The root directory the store writes under.</summary>
    public string Root => _root;

    /// <summary>The current (sanitized) settings.</summary>
    public AutoBeastSettings Settings
    {
        get { lock (_gate) return _settings; }
    }

    /// <summary>
    /// Applies <paramref name="patch"/> over the current settings, keeps what
    /// it was handed, sanitizes the result into range, persists it, and
    /// returns the settings now in force.
    /// </summary>
    public AutoBeastSettings Patch(AutoBeastSettingsPatch patch)
    {
        ArgumentNullException.ThrowIfNull(patch);
        lock (_gate)
        {
            // Each null field in the patch keeps the current value, so a patch cannot clear a
            // setting to null.
            AutoBeastSettings next = _settings with
            {
                Aggressiveness = patch.Aggressiveness ?? _settings.Aggressiveness,
                LockedVectorIds = patch.LockedVectorIds ?? _settings.LockedVectorIds,
                KeepRestorePoints = patch.KeepRestorePoints ?? _settings.KeepRestorePoints,
                MinConfidence = patch.MinConfidence ?? _settings.MinConfidence,
            };
            // _settings is replaced before Write; if the write throws, the new settings stay in
            // force in memory but not on disk.
            _settings = next.Sanitized();
            Write(_settingsFile, _settings);
            return _settings;
        }
    }

    // --- run history -----------------------------------------------------

    /// <summary>
    /// Records <paramref name="run"/> in the history and prunes the oldest
    /// past <see cref="MaxRuns"/>. A run without an id is a caller bug
    /// (<see cref="ArgumentException"/>): there is no key to store it under.
    /// </summary>
    public void SaveRun(AutoBeastRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        if (string.IsNullOrWhiteSpace(run.Id))
        {
            throw new ArgumentException("A run needs an id before it can be stored.", nameof(run));
        }
        lock (_gate)
        {
            Write(RunFile(run.Id), run);
            TrimRuns();
        }
    }

    /// <summary>The stored runs, newest first; <paramref name="limit"/> keeps the first that many (0 or less keeps them all).</summary>
    public IReadOnlyList<AutoBeastRun> Runs(int limit)
    {
        lock (_gate)
        {
            List<AutoBeastRun> all = LoadRuns();
            // A limit of zero or less, or one at least the stored count, returns the whole list.
            return limit > 0 && all.Count > limit ? all.Take(limit).ToArray() : all;
        }
    }

    // --- last scan map ---------------------------------------------------

    /// <summary>
    /// The most recent scan map, loaded from disk on the first read and served
    /// from memory after that until <see cref="SaveLastMap"/> replaces it;
    /// null until any scan has been stored.
    /// </summary>
    public BloatMap? LastMap
    {
        get
        {
            lock (_gate)
            {
                // The flag, not a null check, records that loading was tried, so a missing file is
                // read once and not again on every access.
                if (!_lastMapLoaded)
                {
                    _lastMap = Read<BloatMap>(_lastMapFile);
                    _lastMapLoaded = true;
                }
                return _lastMap;
            }
        }
    }

    /// <summary>Replaces the stored last map with <paramref name="map"/>.</summary>
    public void SaveLastMap(BloatMap map)
    {
        ArgumentNullException.ThrowIfNull(map);
        lock (_gate)
        {
            Write(_lastMapFile, map);
            // The cache is updated only after Write succeeds, so a failed save leaves memory and
            // disk in agreement.
            _lastMap = map;
            _lastMapLoaded = true;
        }
    }

    // --- cache -----------------------------------------------------------
    //
    // Values are remembered under a caller-chosen name with the time they were
    // written; a read past its caller's own max age is a miss, not an error.

    /// <summary>A cached value paired with the UTC time it was written.</summary>
    private sealed record CacheEnvelope<T> where T : class
    {
        public DateTime WrittenUtc { get; init; }

        public T? Value { get; init; }
    }

    /// <summary>
    /// Returns the cached value the store holds under <paramref name="name"/>
    /// when it was written within the last <paramref name="maxAge"/>, or null
    /// when there is none fresh enough. A damaged or unreadable file reads as
    /// null; a negative <paramref name="maxAge"/> is treated as zero, and an
    /// entry stamped in the future counts as just written.
    /// </summary>
    /// <param name="name">The cache entry's name.</param>
    /// <param name="maxAge">The oldest the entry may be and still count.</param>
    /// <typeparam name="T">The cached payload type the caller expects to read back.</typeparam>
    public T? GetCache<T>(string name, TimeSpan maxAge) where T : class
    {
        string file = CacheFile(name);
        CacheEnvelope<T>? envelope;
        // Only the file read is held under the lock; the age check below works on a local copy and
        // needs no lock.
        lock (_gate) envelope = Read<CacheEnvelope<T>>(file);
        if (envelope?.Value is null)
        {
            return null;
        }
        if (maxAge < TimeSpan.Zero)
        {
            maxAge = TimeSpan.Zero;
        }
        // Example: written 10:00:00 and read at 10:04:30 with maxAge 5 minutes gives an age of
        // 4m30s, which is a hit; at 10:05:01 it is a miss.
        TimeSpan age = DateTime.UtcNow - envelope.WrittenUtc;
        // A stamp ahead of the clock, for example after the system clock moved back, would give a
        // negative age; clamping it to zero keeps such an entry a hit.
        if (age < TimeSpan.Zero)
        {
            age = TimeSpan.Zero;
        }
        // The comparison is inclusive, so an age exactly equal to maxAge still counts; with maxAge
        // zero only an entry of age zero does.
        return age <= maxAge ? envelope.Value : null;
    }

    /// <summary>
    /// Stores <paramref name="value"/> under <paramref name="name"/>, stamped
    /// with the current UTC time; overwrites any earlier entry of the name.
    /// </summary>
    /// <param name="name">The cache entry's name.</param>
    /// <param name="value">The payload to remember until the next write under the same name.</param>
    /// <typeparam name="T">The payload type -- round-trips through the wire serializer.</typeparam>
    public void SetCache<T>(string name, T value) where T : class
    {
        ArgumentNullException.ThrowIfNull(value);
        lock (_gate)
        {
            Write(CacheFile(name),
                  new CacheEnvelope<T> { WrittenUtc = DateTime.UtcNow, Value = value });
        }
    }

    // --- plumbing --------------------------------------------------------

    private string RunFile(string id) => Path.Combine(_runsDir, SafeName(id) + ".json");

    private string CacheFile(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A cache entry needs a name.", nameof(name));
        }
        return Path.Combine(_cacheDir, SafeName(name) + ".json");
    }

    /// <summary>An id is a bounded path segment the caller never gets to forge (traversal, bare dots).</summary>
    private static string SafeName(string id)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Invalid file-name characters become '_', so an id such as "a/b" maps to "a_b.json" and
        // can never name a path outside the folder.
        string safe = new(id.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        // An empty or all-dot name such as ".." falls back to "_"; distinct ids can therefore
        // share a file, and the later write replaces the earlier one.
        return safe.Length == 0 || safe.All(c => c == '.') ? "_" : safe;
    }

    private List<AutoBeastRun> LoadRuns()
    {
        var runs = new List<AutoBeastRun>();
        string[] files;
        try { files = Directory.Exists(_runsDir) ? Directory.GetFiles(_runsDir, "*.json") : Array.Empty<string>(); }
        catch (Exception ex) { Log.Warn($"AutoBeast runs could not be listed: {ex.Message}"); return runs; }
        foreach (string file in files)
        {
            AutoBeastRun? run = Read<AutoBeastRun>(file);
            // Files that cannot be read or hold a run without an id are skipped, never deleted,
            // and so stay on disk outside the MaxRuns count.
            if (run is not null && !string.IsNullOrEmpty(run.Id))
            {
                runs.Add(run);
            }
        }
        // Sorting descending on StartedUtc gives the newest-first order that Runs and TrimRuns
        // both rely on; the order among runs with equal start times is not fixed.
        runs.Sort((a, b) => b.StartedUtc.CompareTo(a.StartedUtc));
        return runs;
    }

    private void TrimRuns()
    {
        // Deletion happens after the new run is written, so the run just saved competes for a
        // place like any other; when its start time is older than the newest MaxRuns, it is pruned
        // right away.
        foreach (AutoBeastRun old in LoadRuns().Skip(MaxRuns))
        {
            try { File.Delete(RunFile(old.Id)); }
            catch (Exception ex) { Log.Warn($"Old AutoBeast run {old.Id} could not be removed: {ex.Message}"); }
        }
    }

    /// <summary>Reads a document; a missing file is null, and an unreadable one is logged and treated as null (never a fault).</summary>
    private static T? Read<T>(string path) where T : class
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), RpcJson.Options)
                : null;
        }
        catch (Exception ex)
        {
            Log.Warn($"AutoBeast file {Path.GetFileName(path)} could not be read and was ignored: {ex.Message}");
            return null;
        }
    }

    /// <summary>Writes a document through a sibling temp file and a move, so a concurrent reader never observes a half-written document.</summary>
    private static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The random eight-hex suffix gives each write its own temp file, so two writers never
        // share one even if they target the same document.
        string tmp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, Indented));
            // The move with overwrite replaces the target in one step; a failure before this line
            // leaves the previous document intact.
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // Cleanup must not hide the real failure, so its own errors are swallowed and the
            // original exception is rethrown.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            throw;
        }
    }
}
