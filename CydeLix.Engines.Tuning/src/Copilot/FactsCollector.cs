/*
 * Gathers a partial snapshot of system facts for one copilot request from router RPC calls, local
 * file-system probes and stored completion notifications, each bounded by a short time budget.
 * CollectAsync reads the request's flag set, starts one task per wanted fact, awaits them all
 * together, then flags ignored processes and protected driver packages. Most facts go through
 * Fetch or the scan and clean helpers into CachedCallAsync, which keeps results in a shared
 * dictionary keyed by method plus serialized parameters and calls CallAsync only on a miss.
 * Observe clears that cache on completion-style events and keeps the latest cleaner and duplicates
 * payloads under a lock for LoadCleanAsync and LoadDuplicates. Each fact either fills a
 * CopilotFacts property and adds a source, or is recorded as unavailable or as needing elevation.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using CydeLix.Core;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>
/// The result cache and the two stored completion payloads live on the instance, so they carry over
/// between CollectAsync calls made on the same collector.
/// </summary>
public sealed class FactsCollector
{
    /// <summary>Upper bound spent gathering facts for one conversation.</summary>
    public static readonly TimeSpan Budget = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Lifetime for fast-changing facts; CachedCallAsync also applies it to any cached null result,
    /// whatever ttl the caller asked for.
    /// </summary>
    public static readonly TimeSpan LiveTtl = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Lifetime for slow-changing catalogs; Peek always measures a cached entry's age against this
    /// value.
    /// </summary>
    public static readonly TimeSpan CatalogTtl = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Lifetime for settings-like facts that change only when the user edits them.
    /// </summary>
    public static readonly TimeSpan ConfigTtl = TimeSpan.FromMinutes(1);

    private readonly RpcRouter _router;
    /// <summary>
    /// When set, gaming profiles come from this delegate instead of the gaming.profiles RPC.
    /// </summary>
    private readonly Func<CancellationToken, Task<GameProfile[]>>? _profiles;
    /// <summary>
    /// When set, shader caches come from this delegate instead of the gaming.shaderCaches RPC.
    /// </summary>
    private readonly Func<CancellationToken, Task<ShaderCache[]>>? _shaderCaches;
    /// <summary>
    /// When set, boost state is read synchronously from this delegate instead of the gaming.state
    /// RPC.
    /// </summary>
    private readonly Func<BoostState>? _boost;
    /// <summary>
    /// Supplies NowUtc and every cache age comparison, so tests can move time without waiting.
    /// </summary>
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// Guards only _lastClean and _lastDuplicates; the cache is a concurrent dictionary and needs
    /// no lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by Key(method, params) with ordinal comparison, so keys differing only in case are
    /// separate entries; Invalidate clears it all at once.
    /// </summary>
    private readonly ConcurrentDictionary<string, CacheEntry> _cache
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Payloads are kept as JsonElement and deserialized into fact types only when a request reads
    /// them.
    /// </summary>
    private JsonElement? _lastClean;
    private JsonElement? _lastDuplicates;
    /// <summary>
    /// Replaced with a new array rather than mutated, so a reader of LiveProcessNames always sees a
    /// complete list.
    /// </summary>
    private string[] _liveProcessNames = Array.Empty<string>();

    public FactsCollector(RpcRouter router,
        Func<CancellationToken, Task<GameProfile[]>>? profiles = null,
        Func<CancellationToken, Task<ShaderCache[]>>? shaderCaches = null,
        Func<BoostState>? boost = null,
        Func<DateTime>? clock = null)
    {
        // The router is both the RPC target and, through Has, the check for whether a method
        // exists.
        _router = router;
        _profiles = profiles;
        _shaderCaches = shaderCaches;
        _boost = boost;
        // Without an injected clock, cache ages and NowUtc use UTC wall time.
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public RpcRouter Router => _router;

    /// <summary>
    /// Process names seen in the most recent monitor.processes result.
    /// </summary>
    public IReadOnlyList<string> LiveProcessNames => _liveProcessNames;

    /// <summary>
    /// Called for every server notification, so a finished analysis can answer
    /// the next question without an RPC round-trip. Stale is fine — the facts
    /// carry their age.
    /// </summary>
    public void Observe(string eventName, object? payload)
    {
        // A finished job or scan, or a changed ignore list, leaves the cached facts behind.
        if (eventName.EndsWith(".complete", StringComparison.Ordinal) || eventName == "ignore.changed")
            Invalidate();
        // A null payload still triggers the invalidation above before this return.
        if (payload is null)
            return;
        // Only these two completion events are kept. Beyond the invalidation above, all other
        // notifications, and null payloads, are ignored.
        if (eventName is not ("cleaner.complete" or "duplicates.complete"))
            return;
        // A payload that fails to serialize is logged, and the stored element from the previous
        // completion stays in place.
        try
        {
            // Serialized with the same RpcJson options that LoadCleanAsync and LoadDuplicates
            // later deserialize with, so both sides read one shape.
            var element = JsonSerializer.SerializeToElement(payload, RpcJson.Options);
            lock (_gate)
            {
                // The only event names reaching this point are cleaner.complete and
                // duplicates.complete, so the else branch is always the duplicates payload.
                if (eventName == "cleaner.complete")
                    _lastClean = element;
                else
                    _lastDuplicates = element;
            }
        }
        catch (Exception ex)
        {
            Log.Debug($"Copilot could not record {eventName}: {ex.Message}");
        }
    }

    /// <summary>Called when the router reports a change, so cached facts would lie.</summary>
    public void Invalidate() => _cache.Clear();

    /// <summary>
    /// Gathers everything the request asks for inside the shared budget. Each fact
    /// may be missing afterwards — callers must treat the record as partial and
    /// never assume a fact that was not reported available.
    /// </summary>
    public async Task<CopilotFacts> CollectAsync(FactRequest request, CancellationToken ct)
    {
        // NowUtc is sampled once, before any fetch starts, so every fact is dated against the same
        // instant.
        var f = new CopilotFacts { NowUtc = _clock(), IsElevated = Platform.IsElevated };
        var needs = request.Needs;
        // FactNeeds is a flag set; Wants is true when any bit of n is set in the request.
        bool Wants(FactNeeds n) => (needs & n) != 0;

        // Each added task handles an unavailable method or an RPC error itself; the tasks are
        // awaited together further down.
        var tasks = new List<Task>();
        if (Wants(FactNeeds.Drives))
            tasks.Add(Fetch<FactDrive[]>("storage.drives", null, "Drive list", LiveTtl, f, v => f.Drives = v, ct));

        // Any of the four scan-related flags starts a single LoadScanAsync, so the scan summary is
        // loaded only once for all of them.
        if (Wants(FactNeeds.Scan) || Wants(FactNeeds.LargeFiles) || Wants(FactNeeds.OldFiles)
            || Wants(FactNeeds.Folder))
        {
            tasks.Add(LoadScanAsync(request, f, wantLarge: Wants(FactNeeds.LargeFiles),
                wantOld: Wants(FactNeeds.OldFiles), wantFolder: Wants(FactNeeds.Folder), ct));
        }

        if (Wants(FactNeeds.Snapshot))
            tasks.Add(Fetch<FactSnapshot>("monitor.snapshot", null, "Live monitor", LiveTtl, f,
                v => f.Snapshot = v, ct));

        if (Wants(FactNeeds.Processes) || Wants(FactNeeds.AllProcesses))
        {
            // AllProcesses asks for 400 rows including system processes; plain Processes asks for
            // 60 without them.
            var all = Wants(FactNeeds.AllProcesses);
            tasks.Add(Fetch<FactProcess[]>("monitor.processes",
                new { sort = "cpu", limit = all ? 400 : 60, includeSystem = all }, "Running processes", LiveTtl, f,
                v =>
                {
                    f.Processes = v;
                    // A null or empty result leaves the previously recorded process names in
                    // place.
                    if (v is { Length: > 0 })
                        _liveProcessNames = v.Select(p => p.Name).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                }, ct));
        }

        if (Wants(FactNeeds.Hardware))
            tasks.Add(Fetch<FactHardware>("monitor.hardware", null, "Hardware summary", CatalogTtl, f,
                v => f.Hardware = v, ct));

        if (Wants(FactNeeds.Categories))
            tasks.Add(Fetch<FactCleanCategoryDef[]>("cleaner.categories", null, "Cleaner catalog", CatalogTtl, f,
                v => f.Categories = v, ct));

        if (Wants(FactNeeds.Recommendations))
            tasks.Add(Fetch<FactRecommendation[]>("recommendations.list", null, "Recommendations", LiveTtl, f,
                v => f.Recommendations = v, ct));

        if (Wants(FactNeeds.Trends))
            tasks.Add(Fetch<FactTrends>("reports.trends", null, "Free-space history", LiveTtl, f,
                v => f.Trends = v, ct));

        // The asOf selector dates this source with the report's GeneratedUtc instead of leaving it
        // undated.
        if (Wants(FactNeeds.Dna))
            tasks.Add(Fetch<FactDna>("reports.dna", null, "System DNA", CatalogTtl, f,
                v => f.Dna = v, ct, v => v?.GeneratedUtc));

        if (Wants(FactNeeds.Undo))
            tasks.Add(Fetch<FactUndo[]>("safety.undo.list", null, "Undo journal", LiveTtl, f,
                v => f.Undo = v, ct));

        if (Wants(FactNeeds.Audit))
            tasks.Add(Fetch<FactAuditPage>("safety.audit", new { offset = 0, limit = 200 }, "Audit log", LiveTtl, f,
                v => f.Audit = v?.Entries, ct));

        if (Wants(FactNeeds.Reports))
            tasks.Add(Fetch<FactReport[]>("reports.list", null, "Reports", LiveTtl, f, v => f.Reports = v, ct));

        if (Wants(FactNeeds.Clean))
            tasks.Add(LoadCleanAsync(request.AnalysisId, f, ct));
        // Synchronous: it reads the stored duplicates payload and makes no RPC, so nothing is
        // added to tasks.
        if (Wants(FactNeeds.Duplicates))
            LoadDuplicates(f);

        // Startup & services (read-only enumeration).
        if (Wants(FactNeeds.Startup))
            tasks.Add(Fetch<FactStartupItem[]>("startup.list", null, "Startup items", LiveTtl, f,
                v => f.Startup = v, ct));
        if (Wants(FactNeeds.Services))
            tasks.Add(Fetch<FactService[]>("startup.services", null, "Services (cached)", CatalogTtl, f,
                v => f.Services = v, ct));

        // Debloat & safety.
        if (Wants(FactNeeds.Debloat))
            tasks.Add(Fetch<FactDebloatCatalog>("debloat.catalog", null, "Debloat catalog", CatalogTtl, f,
                v => f.Debloat = v, ct));
        if (Wants(FactNeeds.RestorePoints))
            tasks.Add(Fetch<FactRestorePointStatus>("safety.restorePointStatus", null, "Restore points", LiveTtl, f,
                v => f.RestorePoints = v, ct));
        if (Wants(FactNeeds.Quarantine))
            tasks.Add(Fetch<FactQuarantine>("safety.quarantine.list", null, "Vault", LiveTtl, f,
                v => f.Quarantine = v, ct));

        // Optimize & virtual disks.
        if (Wants(FactNeeds.Volumes))
            tasks.Add(Fetch<VolumeInfo[]>("optimize.volumes", null, "Volumes", CatalogTtl, f,
                v => f.Volumes = v, ct));
        // The virtual-disk scan runs synchronously inside the delegate and never reads the budget
        // token Local passes in.
        if (Wants(FactNeeds.Wsl))
            tasks.Add(Local("Virtual disks", CatalogTtl, f, _ =>
            {
                f.Wsl = ScanVirtualDisks();
                return Task.CompletedTask;
            }, ct));

        // Memory diagnostics.
        if (Wants(FactNeeds.MemStatus))
            tasks.Add(Fetch<FactMemoryStatus>("memory.status", null, "Memory status", LiveTtl, f,
                v => f.MemStatus = v, ct, v => v?.SampledUtc));
        if (Wants(FactNeeds.MemProcesses))
            tasks.Add(Fetch<FactMemProcess[]>("memory.processes", new { limit = 25 },
                "Process memory", LiveTtl, f, v => f.MemProcesses = v, ct));
        if (Wants(FactNeeds.MemPools))
            tasks.Add(Fetch<FactPools>("memory.pools", new { limit = 15, sort = "nonPaged" },
                "Kernel pools", LiveTtl, f, v => f.MemPools = v, ct));
        if (Wants(FactNeeds.MemPageFile))
            tasks.Add(Fetch<FactPageFile>("memory.pageFile", null, "Page file settings", ConfigTtl, f,
                v => f.MemPageFile = v, ct));
        if (Wants(FactNeeds.MemHardware))
            tasks.Add(Fetch<FactMemHardware>("memory.hardware", null, "Memory modules", CatalogTtl, f,
                v => f.MemHardware = v, ct));
        if (Wants(FactNeeds.MemDiagnostics))
            tasks.Add(Fetch<FactMemDiagnostics>("memory.diagnostics", null, "Memory diagnostics", CatalogTtl, f,
                v => f.MemDiagnostics = v, ct));

        // Drivers.
        if (Wants(FactNeeds.DrvHealth))
            tasks.Add(Fetch<FactDriverHealth>("drivers.health", null, "Driver health", CatalogTtl, f,
                v => f.DriverHealth = v, ct));
        if (Wants(FactNeeds.DrvDevices))
            tasks.Add(Fetch<FactDevice[]>("drivers.devices", new { includeHidden = true }, "Device list", ConfigTtl, f,
                v => f.Devices = v, ct));
        if (Wants(FactNeeds.DrvStore))
            tasks.Add(Fetch<FactDriverStore>("drivers.store", null, "Driver store", ConfigTtl, f,
                v => f.DriverStore = v, ct));

        // Thermals.
        if (Wants(FactNeeds.ThermalSensors))
            tasks.Add(Fetch<FactThermalSnapshot>("thermal.sensors", null,
                "Temperature sensors", LiveTtl, f, v => f.Thermal = v, ct, v => v?.SampledUtc));
        if (Wants(FactNeeds.ThermalAlerts))
            tasks.Add(Fetch<FactThermalAlert[]>("thermal.alerts", new { limit = 10 },
                "Temperature alerts", LiveTtl, f, v => f.ThermalAlerts = v, ct));
        if (Wants(FactNeeds.ThermalSettings))
            tasks.Add(Fetch<FactThermalSettings>("thermal.settings.get", null, "Temperature alert settings",
                ConfigTtl, f, v => f.ThermalSettings = v, ct));

        // Settings + app-level state.
        if (Wants(FactNeeds.IgnoreList))
            tasks.Add(Fetch<FactIgnoreEntry[]>("ignore.list", null, "Ignore list", LiveTtl, f,
                v => f.IgnoreEntries = v, ct));
        if (Wants(FactNeeds.UpdateStatus))
            tasks.Add(Fetch<FactUpdateStatus>("app.update.status", null, "Update status", ConfigTtl, f,
                v => f.UpdateStatus = v, ct));

        if (Wants(FactNeeds.MemAgent))
            tasks.Add(Fetch<FactMemoryAgent>("memory.agent", null, "Memory manager features", CatalogTtl, f,
                v => f.MemAgent = v, ct));
        if (Wants(FactNeeds.DrvMinifilters))
            tasks.Add(Fetch<FactMinifilters>("drivers.minifilters", null, "File system filters", CatalogTtl, f,
                v => f.Minifilters = v, ct));
        if (Wants(FactNeeds.DrvBootImpact))
            tasks.Add(Fetch<FactBootImpact>("drivers.bootImpact", null, "Startup delays", CatalogTtl, f,
                v => f.BootImpact = v, ct));
        if (Wants(FactNeeds.DrvKnownUpdates))
            tasks.Add(Fetch<FactKnownUpdates>("drivers.knownUpdates", null, "Known driver updates", CatalogTtl, f,
                v => f.KnownUpdates = v, ct, v => v?.CheckedUtc));
        if (Wants(FactNeeds.AppSettings))
            tasks.Add(Fetch<FactAppSettings>("app.getSettings", null, "App settings", ConfigTtl, f,
                v => f.AppSettings = v, ct));

        if (Wants(FactNeeds.Gaming))
        {
            // For each gaming fact, an injected local provider takes precedence over its RPC
            // method.
            if (_shaderCaches is not null)
                tasks.Add(Local("Shader caches", CatalogTtl, f, async token => f.ShaderCaches = await _shaderCaches(token).ConfigureAwait(false), ct));
            else
                tasks.Add(Fetch<ShaderCache[]>("gaming.shaderCaches", null, "Shader caches", CatalogTtl, f, v => f.ShaderCaches = v, ct));
            if (_profiles is not null)
                tasks.Add(Local("Gaming profiles", CatalogTtl, f, async token =>
                    f.GameProfiles = await _profiles(token).ConfigureAwait(false), ct));
            else
                tasks.Add(Fetch<GameProfile[]>("gaming.profiles", null, "Gaming profiles", CatalogTtl, f,
                    v => f.GameProfiles = v, ct));
            if (_boost is not null)
            {
                // Boost state is read inline, before any task is awaited, and its source carries
                // no timestamp.
                f.Boost = _boost();
                f.AddSource("Gaming state", null);
            }
            else
                tasks.Add(Fetch<BoostState>("gaming.state", null, "Gaming state", LiveTtl, f, v => f.Boost = v, ct));
        }

        // Fetch the ignore list up front, if it is not already being collected,
        // so the process and driver passes below can tell the model what is guarded.
        Task<(FactIgnoreEntry[]? Value, bool Elevation)>? ignoreForProcesses = null;
        // This runs before the tasks are awaited, so f.IgnoreEntries is already set only when the
        // ignore.list Fetch completed synchronously, for example from a cache hit.
        if (f.IgnoreEntries is null
            && (Wants(FactNeeds.Processes) || Wants(FactNeeds.AllProcesses)
                || Wants(FactNeeds.MemProcesses) || Wants(FactNeeds.DrvStore)))
        {
            // This result is used only for flagging below and is never stored on f, so it adds no
            // source entry.
            ignoreForProcesses = CachedCallAsync<FactIgnoreEntry[]>("ignore.list", null, LiveTtl, ct);
        }

        // Only what is awaited here counts: a task that fails still leaves the facts assigned by
        // tasks that finished.
        try
        {
            // Awaited together and bounded: one stuck method never holds the turn.
            var all = ignoreForProcesses is null
                ? Task.WhenAll(tasks)
                : Task.WhenAll(tasks.Append(ignoreForProcesses));
            // WhenAll waits for every task, including failed ones, before rethrowing the first
            // failure.
            await all.ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures other than cancellation are logged and the partial record is still
            // returned.
            Log.Debug($"Copilot fact collection: {ex.Message}");
        }

        // A cancelled caller always gets OperationCanceledException here, even if every task had
        // already finished.
        ct.ThrowIfCancellationRequested();

        // Flag processes and driver packages the user has excluded, so they are
        // never presented as something to act on.
        var ignored = f.IgnoreEntries
            ?? (ignoreForProcesses?.IsCompletedSuccessfully == true ? ignoreForProcesses.Result.Value : null);
        // Flagging is skipped when there are no ignore entries, so records keep their original
        // flags.
        if (ignored is { Length: > 0 })
        {
            if (f.Processes is { Length: > 0 } processes)
                f.Processes = processes.Select(p => IsOnIgnoreList(p, ignored) ? p with { OnIgnoreList = true } : p).ToArray();
            // Only the Packages array is replaced; the store's other fields are copied over
            // unchanged.
            if (f.DriverStore is { Packages: { Length: > 0 } } store)
                f.DriverStore = store with
                {
                    Packages = store.Packages.Select(p => IsProtectedPackage(p, ignored) ? p with { Protected = true } : p).ToArray(),
                };
        }
        return f;
    }

    /// <summary>True when the driver package is one the driver sweeps will never remove.</summary>
    public static bool IsProtectedPackage(FactDriverPackage p, IEnumerable<FactIgnoreEntry> entries)
        => entries.Any(e => string.Equals(e.Kind, "item", StringComparison.OrdinalIgnoreCase)
            && string.Equals(e.Namespace, "driverPackage", StringComparison.OrdinalIgnoreCase)
            && string.Equals(e.Mode, "protect", StringComparison.OrdinalIgnoreCase)
            && string.Equals(e.Value?.Trim(), p.PublishedName, StringComparison.OrdinalIgnoreCase));

    /// <summary>True when the process is one the user excluded from end/suspend/trim.</summary>
    public static bool IsOnIgnoreList(FactProcess p, IEnumerable<FactIgnoreEntry> entries)
    {
        // The process name loses a trailing .exe in any case, so "App.EXE" becomes "App"; a name
        // with no extension stays as it is.
        var bare = p.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? p.Name[..^4] : p.Name;
        foreach (var e in entries)
        {
            // Only program entries with a non-blank value can match; every other kind is skipped.
            if (!string.Equals(e.Kind, "program", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(e.Value))
                continue;
            // A path entry covers that exact image only.
            var value = e.Value.Trim();
            // A value containing either slash is treated as a full path, compared whole and
            // ignoring case with no normalization, and never falls back to a name match.
            if (value.Contains('\\') || value.Contains('/'))
            {
                // A process with no path cannot match a path entry.
                if (p.Path is { Length: > 0 } path && string.Equals(path, value, StringComparison.OrdinalIgnoreCase))
                    return true;
                continue;
            }
            // A bare-name entry matches with or without .exe, so "app" and "app.exe" both match a
            // process named "APP.exe".
            var name = value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? value[..^4] : value;
            if (string.Equals(name, bare, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        // No program entry matched by path or by name.
        return false;
    }

    /// <summary>
    /// Which virtual-environment engines are present and where. Static so it can be
    /// exercised without a running service.
    /// </summary>
    public static FactWsl ScanVirtualDisks()
    {
        // Splits PATH on semicolons and checks each trimmed directory for the file; a bad
        // directory counts as a miss, and any other error makes the whole check false.
        bool OnPath(string exe)
        {
            try
            {
                return (Environment.GetEnvironmentVariable("PATH") ?? "")
                    .Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Any(dir => { try { return File.Exists(Path.Combine(dir.Trim(), exe)); } catch { return false; } });
            }
            catch
            {
                return false;
            }
        }

        // Filled by the Probe closure below from every matching file found.
        var disks = new List<FactVirtualDisk>();
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // With no local application data folder no disks are probed, and detection rests only on
        // PATH, Program Files and the System folder.
        if (!string.IsNullOrEmpty(local))
        {
            // Errors are swallowed per file and per directory, so an unreadable file or folder
            // shortens the list instead of failing the scan.
            void Probe(string dir, string pattern, string kind, SearchOption option)
            {
                try
                {
                    if (!Directory.Exists(dir))
                        return;
                    foreach (var file in Directory.EnumerateFiles(dir, pattern, option))
                    {
                        try
                        {
                            var info = new FileInfo(file);
                            disks.Add(new FactVirtualDisk(info.FullName, info.Length, kind, info.LastWriteTimeUtc));
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // WSL2 keeps one large ext4.vhdx per distro under Packages\<Name>_<publisher>\LocalState.
            Probe(Path.Combine(local, "wsl"), "ext4.vhdx", "wsl", SearchOption.AllDirectories);
            // Any .vhdx under this folder is recorded with the docker kind, at any depth.
            Probe(Path.Combine(local, "Docker", "wsl"), "*.vhdx", "docker", SearchOption.AllDirectories);
            // Package folders are chosen by distribution-name substrings in the folder name, and
            // only the top level of each LocalState folder is probed.
            try
            {
                var packages = Path.Combine(local, "Packages");
                if (Directory.Exists(packages))
                    foreach (var pkg in Directory.EnumerateDirectories(packages)
                                 .Where(d => Path.GetFileName(d).Contains("Ubuntu", StringComparison.OrdinalIgnoreCase)
                                          || Path.GetFileName(d).Contains("Debian", StringComparison.OrdinalIgnoreCase)
                                          || Path.GetFileName(d).Contains("Linux", StringComparison.OrdinalIgnoreCase)
                                          || Path.GetFileName(d).Contains("Kali", StringComparison.OrdinalIgnoreCase)
                                          || Path.GetFileName(d).Contains("openSUSE", StringComparison.OrdinalIgnoreCase)
                                          || Path.GetFileName(d).Contains("Fedora", StringComparison.OrdinalIgnoreCase)))
                        Probe(Path.Combine(pkg, "LocalState"), "ext4.vhdx", "wsl", SearchOption.TopDirectoryOnly);
            }
            catch { }
        }

        // The docker flag is set by any of three signs: the executable on PATH, an install folder
        // under Program Files, or a disk already found with that kind.
        var docker = OnPath("docker.exe")
            || Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Docker", "Docker"))
            || disks.Any(d => d.Kind == "docker");
        // The wsl flag is set by a found disk of that kind or by wsl.exe in the System folder.
        var wsl = disks.Any(d => d.Kind == "wsl")
            || File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wsl.exe"));

        // Disks are ordered largest first, so the biggest file comes first in the fact.
        return new FactWsl(disks.OrderByDescending(d => d.Bytes).ToArray(), docker, wsl);
    }

    /// <summary>
    /// Picks a scan, loads its summary, then fetches large files, old files and a folder node in
    /// parallel for the same scan id.
    /// </summary>
    private async Task LoadScanAsync(FactRequest request, CopilotFacts f, bool wantLarge, bool wantOld, bool wantFolder, CancellationToken ct)
    {
        // Resolve the scan to use, preferring one of the drive root the user is
        // actually looking at.
        var id = request.ScanId;
        // Without an explicit ScanId, a scan is chosen from the storage history.
        if (string.IsNullOrEmpty(id))
        {
            var (history, _) = await CachedCallAsync<FactScanHistory[]>("storage.history", null, CatalogTtl, ct).ConfigureAwait(false);
            if (history is null)
            {
                f.AddUnavailable("Storage scan");
                return;
            }
            f.History = history;
            // Only scans currently loaded are candidates, newest start time first.
            var loaded = history.Where(x => x.IsLoaded).OrderByDescending(x => x.StartedUtc).ToList();
            var letter = request.DriveLetter;
            // A drive letter matches when a root starts with it, ignoring case: letter "D" matches
            // root "D:\".
            var match = letter is { Length: > 0 }
                ? loaded.FirstOrDefault(x => x.Roots is { } roots &&
                    roots.Any(r => r.StartsWith(letter, StringComparison.OrdinalIgnoreCase)))
                : null;
            // With no letter, or no scan of that drive, the newest loaded scan is used.
            id = (match ?? loaded.FirstOrDefault())?.ScanId;
            if (id is null)
            {
                f.AddUnavailable("Storage scan");
                return;
            }
        }

        // The scanId is part of the cache key, so each scan's summary is cached separately.
        var (summary, _) = await CachedCallAsync<FactScanSummary>("storage.summary", new { scanId = id }, CatalogTtl, ct).ConfigureAwait(false);
        if (summary is null)
        {
            f.AddUnavailable("Storage scan");
            return;
        }
        f.Summary = summary;
        // Roots of up to three characters lose trailing backslashes, so roots "C:\" and "D:\Data"
        // give the label "C:, D:\Data"; a summary without roots is labelled "drive".
        var label = summary.Roots is { Length: > 0 }
            ? string.Join(", ", summary.Roots.Select(r => r.Length <= 3 ? r.TrimEnd('\\') : r))
            : "drive";
        // A default StartedUtc means the start time is unknown, so the source is left undated.
        f.AddSource($"Scan of {label}", summary.StartedUtc == default ? null : summary.StartedUtc);

        var extra = new List<Task>();
        if (wantLarge)
        {
            // The large-file threshold is 40 MiB, which is 41,943,040 bytes.
            extra.Add(Task.Run(async () =>
            {
                var (files, _) = await CachedCallAsync<FactFile[]>("storage.largeFiles",
                    new { scanId = id, minBytes = 40L * 1024 * 1024 }, CatalogTtl, ct).ConfigureAwait(false);
                if (files is not null)
                    f.LargeFiles = files;
            }, ct));
        }
        if (wantOld)
        {
            extra.Add(Task.Run(async () =>
            {
                // Old files default to 365 days without change, at most 40 results of at least 10
                // MiB each.
                var (files, _) = await CachedCallAsync<FactFile[]>("storage.oldFiles",
                    new { scanId = id, olderThanDays = request.OlderThanDays ?? 365, limit = 40, minBytes = 10L * 1024 * 1024 },
                    CatalogTtl, ct).ConfigureAwait(false);
                if (files is not null)
                    f.OldFiles = files;
            }, ct));
        }
        if (wantFolder)
        {
            var fp = request.FolderPath;
            // With no folder path the folder fact is skipped silently, without being reported
            // unavailable.
            if (fp is { Length: > 0 })
            {
                extra.Add(Task.Run(async () =>
                {
                    var (node, _) = await CachedCallAsync<FactNode>("storage.getNode",
                        new { scanId = id, path = fp, depth = 1, maxChildren = 12 }, CatalogTtl, ct).ConfigureAwait(false);
                    if (node is not null)
                        f.Folder = node;
                }, ct));
            }
        }

        // These detail fetches only fill properties; a null result adds no source and no
        // unavailable entry.
        if (extra.Count > 0)
        {
            try { await Task.WhenAll(extra).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { Log.Debug($"Copilot scan details: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Prefers fresh results fetched by analysis id, then falls back to the payload stored from the
    /// last cleaner.complete notification.
    /// </summary>
    private async Task LoadCleanAsync(string? analysisId, CopilotFacts f, CancellationToken ct)
    {
        // With no analysis id, or when the RPC returns nothing, the stored payload is read
        // instead.
        if (!string.IsNullOrEmpty(analysisId))
        {
            var (results, _) = await CachedCallAsync<FactCleanResults>(
                "cleaner.results", new { analysisId }, LiveTtl, ct).ConfigureAwait(false);
            if (results is not null)
            {
                f.Clean = results;
                f.AddSource("Last junk analysis", results.CompletedUtc == default ? null : results.CompletedUtc);
                return;
            }
        }

        JsonElement? last;
        // The element is copied out under the lock and deserialized outside it, so Observe is
        // never blocked by parsing.
        lock (_gate) last = _lastClean;
        if (last is null)
        {
            f.AddUnavailable("Junk analysis");
            return;
        }
        try
        {
            // A payload that deserializes to null adds neither a source nor an unavailable entry.
            f.Clean = JsonSerializer.Deserialize<FactCleanResults>(last.Value, RpcJson.Options);
            if (f.Clean is not null)
                f.AddSource("Last junk analysis", f.Clean.CompletedUtc == default ? null : f.Clean.CompletedUtc);
        }
        catch (Exception ex)
        {
            Log.Debug($"cleaner.complete payload unreadable: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads only the payload stored from the last duplicates.complete notification; duplicates are
    /// never fetched by RPC.
    /// </summary>
    private void LoadDuplicates(CopilotFacts f)
    {
        JsonElement? last;
        lock (_gate) last = _lastDuplicates;
        if (last is null)
        {
            f.AddUnavailable("Duplicate scan");
            return;
        }
        try
        {
            // Unlike the clean path, CompletedUtc is passed to AddSource without a default-value
            // check.
            f.Duplicates = JsonSerializer.Deserialize<FactDuplicates>(last.Value, RpcJson.Options);
            if (f.Duplicates is not null)
                f.AddSource("Last duplicate scan", f.Duplicates.CompletedUtc);
        }
        catch (Exception ex)
        {
            Log.Debug($"duplicates.complete payload unreadable: {ex.Message}");
        }
    }

    /// <summary>Fetches one fact, degrading gracefully if the backend method is unavailable.</summary>
    private async Task Fetch<T>(string method, object? @params, string source, TimeSpan ttl, CopilotFacts f,
        Action<T> assign, CancellationToken ct, Func<T, DateTime?>? asOf = null) where T : class
    {
        // Elevation is checked first, so a blocked call is reported as needing elevation rather
        // than as unavailable.
        var (value, elevation) = await CachedCallAsync<T>(method, @params, ttl, ct).ConfigureAwait(false);
        if (elevation)
        {
            f.AddNeedsElevation(source);
            return;
        }
        if (value is null)
        {
            f.AddUnavailable(source);
            return;
        }
        assign(value);
        // Without an asOf selector the source carries no timestamp.
        f.AddSource(source, asOf?.Invoke(value));
    }

    /// <summary>Runs a local read (no RPC), bounded, degrading to unavailable on throw.</summary>
    private static async Task Local(string source, TimeSpan ttl, CopilotFacts f,
        Func<CancellationToken, Task> work, CancellationToken ct)
    {
        // The linked token fires after Budget or when the caller cancels, but only work that
        // observes it stops early.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Budget);
        try
        {
            await work(cts.Token).ConfigureAwait(false);
            f.AddSource(source, null);
        }
        catch (Exception)
        {
            f.AddUnavailable(source);
        }
    }

    /// <summary>
    /// Parameters become part of the key, so monitor.processes with limit 60 and with limit 400 are
    /// two separate cache entries.
    /// </summary>
    private static string Key(string method, object? @params)
        => @params is null ? method : method + " " + RpcJson.Serialize(@params);

    /// <summary>
    /// NeedsElevation is cached alongside the value, so a blocked call is reported the same way on
    /// a cache hit.
    /// </summary>
    private sealed record CacheEntry(DateTime FetchedUtc, object? Value, bool NeedsElevation);

    /// <summary>
    /// A cached call plus flags saying whether the call needed elevation, so the
    /// model can tell "Windows blocked this" apart from "this is unknown".
    /// </summary>
    public async Task<(T? Value, bool NeedsElevation)> CachedCallAsync<T>(string method, object? @params, TimeSpan ttl, CancellationToken ct) where T : class
    {
        var key = Key(method, @params);
        var now = _clock();
        // A null result, whether unavailable or blocked, expires after LiveTtl: a failed hardware
        // call cached at 0s is retried after 10s, while a successful one is kept for 5 minutes.
        if (_cache.TryGetValue(key, out var hit) && now - hit.FetchedUtc < (hit.Value is null ? LiveTtl : ttl))
            return (hit.Value as T, hit.NeedsElevation);

        var (value, elevation) = await CallAsync<T>(method, @params, ct).ConfigureAwait(false);
        // The timestamp is the one taken before the call, and cancellation propagates out of
        // CallAsync before this line, so a cancelled call leaves no entry.
        _cache[key] = new CacheEntry(now, value, elevation);
        return (value, elevation);
    }

    /// <summary>A cached call's result if one is held, without issuing an RPC.</summary>
    public T? Peek<T>(string method, object? @params = null) where T : class
    {
        // The age is always measured against CatalogTtl and the elevation flag is ignored; a miss,
        // an expired entry or a different stored type gives null.
        var key = Key(method, @params);
        return _cache.TryGetValue(key, out var hit) && _clock() - hit.FetchedUtc < CatalogTtl
            ? hit.Value as T
            : null;
    }

    /// <summary>Returns the value and sets NeedsElevation when the server returned -32001.</summary>
    public async Task<(T? Value, bool NeedsElevation)> CallAsync<T>(string method, object? @params, CancellationToken ct) where T : class
    {
        // An unregistered method returns unavailable without any RPC, and CachedCallAsync caches
        // that outcome like any other null.
        if (!_router.Has(method))
            return (null, false);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked token cancels the RPC after Budget, which is 3 seconds.
        cts.CancelAfter(Budget);
        try
        {
            // A hard stop just past the token budget, in case a method ignores
            // cancellation and would otherwise hold the whole turn.
            var value = await _router.InvokeAsync<T>(method, @params, cts.Token)
                .WaitAsync(Budget + TimeSpan.FromMilliseconds(250), ct).ConfigureAwait(false);
            return (value, false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (RpcException rpc) when (rpc.Code == -32001)
        {
            Log.Debug($"Copilot fact {method} needs elevation: {rpc.Message}");
            return (null, true);
        }
        catch (Exception ex)
        {
            // Every other failure is logged and reported as unavailable, not as needing elevation.
            Log.Debug($"Copilot fact {method} unavailable: {ex.Message}");
            return (null, false);
        }
    }
}
