/*
 * Lists installed Store app packages by running Get-AppxPackage through PowerShell and parsing its
 * compressed JSON into AppxPackage records. The listing is cached for five minutes behind a
 * semaphore, so concurrent callers share one run. Match filters that list by name pattern and
 * skips framework packages. For packages that may already be gone, the staging subkeys under the
 * AppxAllUserStore registry key are searched by name and publisher hash, and
 * FindRegisterableManifest turns those hits into candidate WindowsApps manifest paths. RemoveAsync
 * and RegisterAsync run the matching PowerShell cmdlets and drop the cache, so the next GetAsync
 * lists again.
 */
using System.Text;
using System.Text.Json;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Startup.Abstractions;
using Microsoft.Win32;

namespace CydeLix.Engines.Startup.Debloat;

public sealed record AppxPackage(
    string Name,
    string PackageFullName,
    string? PackageFamilyName,
    string? InstallLocation,
    bool NonRemovable,
    bool IsFramework)
{
    /// <summary>
    /// Null when the listing gave no install location, so callers must check it before using it as
    /// a file path.
    /// </summary>
    public string? ManifestPath => InstallLocation is null ? null : Path.Combine(InstallLocation, "AppxManifest.xml");
}

/// <summary>
/// Inventory of installed Store apps (<c>Get-AppxPackage</c>, run hidden), plus lookups in the
/// AppxAllUserStore staging keys for packages still listed there.
/// </summary>
public sealed class AppxInventory
{
    /// <summary>
    /// A cached listing older than this is refreshed on the next GetAsync even if Invalidate was
    /// never called.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(5);
    private const string AllUserStore = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore";

    private readonly IProcessRunner _runner;
    private readonly IRegistry _registry;
    /// <summary>
    /// Serialises the PowerShell listing so concurrent callers wait for one run instead of each
    /// starting their own.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private IReadOnlyList<AppxPackage>? _cache;
    private DateTime _cachedAt;

    public AppxInventory(IProcessRunner? runner = null, IRegistry? registry = null)
    {
        _runner = runner ?? HiddenProcessRunner.Instance;
        _registry = registry ?? WindowsRegistry.Instance;
    }

    /// <summary>
    /// Clearing the reference is enough, because both cache checks in GetAsync treat null as stale.
    /// </summary>
    public void Invalidate() => _cache = null;

    public async Task<IReadOnlyList<AppxPackage>> GetAsync(CancellationToken ct, bool force = false)
    {
        // Fast path without the lock; force skips both this check and the one repeated after the
        // lock is acquired.
        if (!force && _cache is not null && DateTime.UtcNow - _cachedAt < Ttl) return _cache;
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Rechecked inside the lock because another caller may have filled the cache while
            // this one waited.
            if (!force && _cache is not null && DateTime.UtcNow - _cachedAt < Ttl) return _cache;
            var run = await _runner.RunAsync(
                HiddenProcessRunner.PowerShellPath,
                HiddenProcessRunner.PowerShellArguments(
                    "Get-AppxPackage | Select-Object Name,PackageFullName,PackageFamilyName,InstallLocation,NonRemovable,IsFramework | ConvertTo-Json -Compress"),
                TimeSpan.FromSeconds(60), ct).ConfigureAwait(false);
            // A failed run throws rather than returning an empty list, so callers can tell an
            // empty system from a listing that could not run.
            if (!run.Ok) throw RpcException.Unsupported("Installed Store apps could not be listed: " + run.FailureText());
            var packages = ParseJson(run.StdOut);
            _cache = packages;
            _cachedAt = DateTime.UtcNow;
            return packages;
        }
        finally { _lock.Release(); }
    }

    /// <summary>Parses <c>ConvertTo-Json -Compress</c> output: a single object or an array of objects.</summary>
    public static IReadOnlyList<AppxPackage> ParseJson(string json)
    {
        var text = json.Trim();
        // Empty or whitespace-only output becomes an empty list without any parsing.
        if (text.Length == 0) return Array.Empty<AppxPackage>();
        var list = new List<AppxPackage>();
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // ConvertTo-Json emits a bare object when exactly one package is listed and an array
            // otherwise, so both shapes are accepted; any other root kind yields an empty list.
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in root.EnumerateArray()) Add(element, list);
            }
            else if (root.ValueKind == JsonValueKind.Object)
            {
                Add(root, list);
            }
        }
        catch (JsonException e)
        {
            // Parse fails before any entry is added, so malformed JSON is only logged and an empty
            // list is returned.
            Log.Warn("Appx inventory JSON could not be parsed: " + e.Message);
        }
        return list;
    }

    private static void Add(JsonElement el, List<AppxPackage> list)
    {
        if (el.ValueKind != JsonValueKind.Object) return;
        var name = Str(el, "Name");
        var full = Str(el, "PackageFullName");
        // Entries lacking a name or full name are dropped, since matching and removal both depend
        // on them.
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(full)) return;
        list.Add(new AppxPackage(
            name,
            full,
            Str(el, "PackageFamilyName"),
            Str(el, "InstallLocation"),
            NonRemovable: Bool(el, "NonRemovable"),
            IsFramework: Bool(el, "IsFramework")));
    }

    private static string? Str(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Accepts JSON true or the string "true" in any case; a missing property, false, a number or
    /// any other string all read as false.
    /// </summary>
    private static bool Bool(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var v) &&
        (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && string.Equals(v.GetString(), "true", StringComparison.OrdinalIgnoreCase)));

    /// <summary>Packages whose name matches <paramref name="pattern"/> (exact, or trailing <c>*</c> prefix). Framework packages are never selected.</summary>
    public static IEnumerable<AppxPackage> Match(IEnumerable<AppxPackage> packages, string pattern)
    {
        // For example, "Microsoft.Bing*" becomes the prefix "Microsoft.Bing" and matches
        // "Microsoft.BingWeather"; without the star, the name must equal the pattern, ignoring
        // case.
        var prefix = pattern.EndsWith('*');
        var p = prefix ? pattern[..^1] : pattern;
        return packages.Where(x => !x.IsFramework && (prefix
            ? x.Name.StartsWith(p, StringComparison.OrdinalIgnoreCase)
            : x.Name.Equals(p, StringComparison.OrdinalIgnoreCase)));
    }

    // ---- identity ----

    /// <summary>
    /// Parses an <c>AppxAllUserStore</c> PackageFullName: <c>&lt;Name&gt;_&lt;Version&gt;[_&lt;Arch&gt;]_[&lt;ResourceId&gt;]_&lt;PublisherIdHash&gt;</c>.
    /// The hash is the last underscore segment; an empty 4th segment means no resource id.
    /// </summary>
    public static (string Name, string Version, string Arch, string PublisherHash)? ParseFullName(string packageFullName)
    {
        var parts = packageFullName.Split('_');
        if (parts.Length < 5) return null;
        return (parts[0], parts[1], parts[2], parts[^1]);
    }

    /// <summary>
    /// True when a package with the same name and publisher hash is still listed in the staging keys
    /// (<c>Applications</c>/<c>Staged</c>/<c>InboxApplications</c>).
    /// </summary>
    public bool IsStagedForAllUsers(string packageFullName) => StagedFullNames(packageFullName).Any();

    private IEnumerable<string> StagedFullNames(string packageFullName)
    {
        var id = ParseFullName(packageFullName);
        if (id is null) yield break;
        var (name, version, _, pubHash) = id.Value;
        // Exact identity (same version) first, then any other version of the same app.
        var exactName = new List<string>();
        var other = new List<string>();
        // Each subkey is read from the 64-bit registry view; one that cannot be read is skipped
        // rather than failing the whole lookup.
        foreach (var sub in new[] { "Applications", "Staged", "InboxApplications" })
        {
            IReadOnlyList<string> keys;
            try { keys = _registry.GetSubKeyNames(RegistryHive.LocalMachine, AllUserStore + @"\" + sub, RegistryView.Registry64); }
            catch { continue; }
            foreach (var key in keys)
            {
                // A key counts only if it starts with the package name plus an underscore and ends
                // with the same publisher hash, so an app of the same name from another publisher
                // is excluded.
                if (!key.StartsWith(name + "_", StringComparison.OrdinalIgnoreCase) ||
                    !key.EndsWith("_" + pubHash, StringComparison.OrdinalIgnoreCase)) continue;
                // Keys with the same version go in the first list so they are yielded before keys
                // for other versions.
                if (key.StartsWith(name + "_" + version + "_", StringComparison.OrdinalIgnoreCase)) exactName.Add(key);
                else other.Add(key);
            }
        }
        // Nothing runs until enumeration begins; all registry reads then finish before the first
        // key is yielded.
        foreach (var key in exactName.Concat(other)) yield return key;
    }

    /// <summary>
    /// Finds an <c>AppxManifest.xml</c> to use as the registration source for a package. Prefers the recorded
    /// install location, then any directory under <c>%ProgramFiles%\WindowsApps</c> for a staged package of the same identity.
    /// </summary>
    public string? FindRegisterableManifest(AppxPackage package)
    {
        // The recorded install location wins only when its manifest file exists on disk.
        if (package.ManifestPath is not null && File.Exists(package.ManifestPath)) return package.ManifestPath;
        // A full name that ParseFullName rejects cannot be compared with staged keys, so there is
        // nothing to search.
        if (ParseFullName(package.PackageFullName) is not ({ } name, _, _, _)) return null;
        // Falls back to the default Program Files path when the variable is unset.
        var windowsApps = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files", "WindowsApps");
        foreach (var full in StagedFullNames(package.PackageFullName))
        {
            if (ParseFullName(full) is not ({ } _, _, var arch, _)) continue;
            // A neutral staged entry may have its files under another architecture, so the
            // package's own architecture and then x64, x86, arm64 and neutral are tried, with
            // Distinct dropping repeats; any other staged architecture is tried alone.
            foreach (var candidateArch in (arch == "neutral" ? new[] { ParseFullName(package.PackageFullName)!.Value.Arch, "x64", "x86", "arm64", "neutral" } : new[] { arch }).Distinct())
            {
                // Builds <Name>_<Version>_<Arch>__<PublisherHash>, where the double underscore
                // stands for an empty resource id.
                var manifest = Path.Combine(windowsApps, $"{ParseFullName(full)!.Value.Name}_{ParseFullName(full)!.Value.Version}_{candidateArch}__{ParseFullName(full)!.Value.PublisherHash}", "AppxManifest.xml");
                // File.Exists errors are swallowed so that one unreadable candidate does not end
                // the search.
                try { if (File.Exists(manifest)) return manifest; } catch { }
            }
        }
        return null;
    }

    public async Task<ProcessResult> RemoveAsync(string packageFullName, CancellationToken ct)
    {
        // Single quotes are doubled so the full name stays inside one PowerShell single-quoted
        // string, and -ErrorAction Stop turns a cmdlet error into a failure of the script.
        var script = "Remove-AppxPackage -Package '" + packageFullName.Replace("'", "''") + "' -ErrorAction Stop";
        var r = await _runner.RunAsync(HiddenProcessRunner.PowerShellPath,
            HiddenProcessRunner.PowerShellArguments(script), TimeSpan.FromMinutes(3), ct).ConfigureAwait(false);
        // The cache is dropped whether or not removal succeeded, because the result is returned
        // unchecked.
        Invalidate();
        return r;
    }

    public async Task<ProcessResult> RegisterAsync(string manifestPath, CancellationToken ct)
    {
        // The manifest path is quoted the same way as the full name in RemoveAsync.
        var script = "Add-AppxPackage -DisableDevelopmentMode -Register '" + manifestPath.Replace("'", "''") + "' -ErrorAction Stop";
        var r = await _runner.RunAsync(HiddenProcessRunner.PowerShellPath,
            HiddenProcessRunner.PowerShellArguments(script), TimeSpan.FromMinutes(3), ct).ConfigureAwait(false);
        Invalidate();
        return r;
    }
}
