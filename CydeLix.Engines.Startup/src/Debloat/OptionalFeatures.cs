/*
 * Reads Windows optional features by running DISM /Get-Features with English output and parsing
 * the name and state pairs into OptionalFeature records, cached for five minutes behind a
 * semaphore. The listing is attempted only when the process is elevated; in that case, and
 * whenever DISM fails, GetAsync returns null rather than an empty list. SetEnabledAsync runs DISM
 * enable or disable, clears the cache and reports a restart-required exit as success.
 */
using CydeLix.Core;
using CydeLix.Core.Logging;
using CydeLix.Engines.Startup.Abstractions;

namespace CydeLix.Engines.Startup.Debloat;

public sealed record OptionalFeature(string Name, string State)
{
    /// <summary>
    /// Any state text beginning with Enabled counts as enabled; Disabled and all other values count
    /// as not enabled.
    /// </summary>
    public bool IsEnabled => State.StartsWith("Enabled", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Windows optional features (<c>WindowsOptionalFeature</c>) via <c>DISM /Get-Features</c>.</summary>
public sealed class OptionalFeatures
{
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(5);

    private readonly IProcessRunner _runner;
    private readonly Func<bool> _isElevated;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private IReadOnlyList<OptionalFeature>? _cache;
    private DateTime _cachedAt;

    public OptionalFeatures(IProcessRunner? runner = null, Func<bool>? isElevated = null)
    {
        _runner = runner ?? HiddenProcessRunner.Instance;
        _isElevated = isElevated ?? (() => Platform.IsElevated);
    }

    public void Invalidate() => _cache = null;

    public async Task<IReadOnlyList<OptionalFeature>?> GetAsync(CancellationToken ct)
    {
        // Elevation is checked before the cache, so a cached list is never returned to an
        // unelevated caller.
        if (!_isElevated()) return null;
        if (_cache is not null && DateTime.UtcNow - _cachedAt < Ttl) return _cache;
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Rechecked inside the lock because another caller may have refreshed the cache while
            // this one waited.
            if (_cache is not null && DateTime.UtcNow - _cachedAt < Ttl) return _cache;
            // /English keeps the labels fixed, so ParseDismFeatures can match them whatever the
            // system language.
            var run = await _runner.RunAsync(HiddenProcessRunner.System32("dism.exe"),
                "/Online /Get-Features /English", TimeSpan.FromSeconds(90), ct).ConfigureAwait(false);
            if (!run.Ok)
            {
                Log.Warn("DISM /Get-Features failed: " + run.FailureText());
                return null;
            }
            var features = ParseDismFeatures(run.StdOut);
            _cache = features;
            _cachedAt = DateTime.UtcNow;
            return features;
        }
        finally { _lock.Release(); }
    }

    /// <summary><c>/English</c> output repeats: <c>Feature Name : X</c> then <c>State : Enabled</c>.</summary>
    public static IReadOnlyList<OptionalFeature> ParseDismFeatures(string text)
    {
        var list = new List<OptionalFeature>();
        string? name = null;
        // Each line is split at its first colon; lines with no colon, or with one at the start,
        // are skipped.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var sep = line.IndexOf(':');
            if (sep <= 0) continue;
            var key = line[..sep].Trim();
            var value = line[(sep + 1)..].Trim();
            // For example, "Feature Name : TelnetClient" followed by "State : Disabled" adds
            // (TelnetClient, Disabled); a second name before any State replaces the first, and a
            // State with no pending name is ignored.
            if (key.Equals("Feature Name", StringComparison.OrdinalIgnoreCase)) name = value;
            else if (key.Equals("State", StringComparison.OrdinalIgnoreCase) && name is not null)
            {
                list.Add(new OptionalFeature(name, value));
                name = null;
            }
        }
        return list;
    }

    public async Task<ProcessResult> SetEnabledAsync(string featureName, bool enabled, CancellationToken ct)
    {
        // Only letters, digits, hyphens, underscores and dots are allowed, because the name is
        // placed unquoted into the DISM argument string.
        if (featureName is not null && featureName.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '.'))
            throw new ArgumentException("Invalid feature name.", nameof(featureName));
        // On enable, /All also enables the parent features the feature depends on; disable passes
        // no such flag.
        var args = enabled
            ? $"/Online /Enable-Feature /FeatureName:{featureName} /All /NoRestart /English"
            : $"/Online /Disable-Feature /FeatureName:{featureName} /NoRestart /English";
        var r = await _runner.RunAsync(HiddenProcessRunner.System32("dism.exe"), args, TimeSpan.FromMinutes(10), ct).ConfigureAwait(false);
        Invalidate();
        // 3010 = restart required, which is success for this purpose.
        return r.ExitCode == 3010 && !r.TimedOut ? r with { ExitCode = 0 } : r;
    }
}
