using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CydeLix.Core.Logging;
using CydeLix.Engines.AutoBeast.Detection;
using CydeLix.Engines.AutoBeast.Execution;

namespace CydeLix.Engines.AutoBeast.Platform;

/// <summary>
/// "Is this a good time to touch the machine?" checks. A gate that
/// cannot be evaluated reports "not gated" and writes one Debug line.
/// </summary>
public sealed class SystemGates
{
    // --- well-known value locations (HKLM; the probe is host-wide) ---

    public const string CbsKey = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing";
    public const string AutoUpdateKey = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update";
    public const string SessionManagerKey = @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager";
    public const string SetupKey = @"HKLM\SYSTEM\Setup";
    public const string UpdateResultsKey = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Results\Install";
    public const string AutoUpdateResultsKey = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Install";
    public const string WindowsUpdatePolicyKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
    public const string EnrollmentsKey = @"HKLM\SOFTWARE\Microsoft\Enrollments";

    /// <summary>Skip reasons.</summary>
    public const string RebootPendingReason = "Windows is waiting for a restart to finish installing updates";
    public const string SetupInProgressReason = "Windows Setup is running";
    public const string ServicingBusyReason = "Windows is servicing components right now (TiWorker); try again in a few minutes";
    public const string ManagedDeviceReason = "this PC is managed by an organisation";

    public const string CacheKey = "gates";

    private const string SetupProcessPrefix = "mediacreationtool";

    public static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan UninstallWindowCacheFor = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan DismTimeout = TimeSpan.FromSeconds(60);

    private static readonly string[] SetupProcesses =
        ["setuphost", "setupprep", "windows10upgraderapp"];

    private static readonly Regex UninstallWindowPattern = new(
    @"Uninstall\s+Window\s*:\s*(\d+)",
    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private readonly ISystemProbe _probe;
    private readonly IProcessRunner _runner;
    private readonly object _lock = new();
    private readonly Dictionary<string, (DateTime At, object? Value)> _cache = new(StringComparer.Ordinal);

    private static readonly ConditionalWeakTable<ISystemProbe, SystemGates> Shared = new();

    public SystemGates(ISystemProbe probe, IProcessRunner runner)
    {
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
    }

    /// <summary>The gates instance shared through the detector context's cache.</summary>
    public static SystemGates For(DetectorContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // Every detector sharing one context cache gets the same instance and therefore the same
        // cached observations.
        return (SystemGates)ctx.Cache.GetOrAdd(CacheKey, _ => new SystemGates(ctx.Probe, ctx.Runner));
    }

    /// <summary>
    /// The gates instance for callers that have no
    /// <see cref="DetectorContext"/>: reused for the probe's lifetime.
    /// </summary>
    public static SystemGates For(ISystemProbe probe, IProcessRunner runner)
    {
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(runner);
        // The table is keyed on the probe only. A later call with the same probe but a different
        // runner still gets the instance built with the first runner.
        return Shared.GetValue(probe, _ => new SystemGates(probe, runner));
    }

    /// <summary>
    /// The EXECUTE-side gates: remediation contexts carry no
    /// <c>DetectorContext</c>.
    /// </summary>
    public static SystemGates For(RemediationContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        return For(ctx.Probe, ctx.Runner);
    }

    /// <summary>
    /// Forget every cached observation.
    /// </summary>
    public void Invalidate()
    {
        lock (_lock)
        {
            _cache.Clear();
        }
    }

    /// <summary>
    /// A restart is pending: servicing or Windows Update asked for one, or
    /// file rename operations are queued for the next boot.
    /// </summary>
    public (bool Blocked, string? Blocker) RebootPending()
    {
        var gated = Cached("rebootPending", CacheFor, () =>
        {
            if (_probe.RegistrySubKeys(CbsKey).Contains("RebootPending", StringComparer.OrdinalIgnoreCase))
                return true;

            if (_probe.RegistrySubKeys(AutoUpdateKey).Contains("RebootRequired", StringComparer.OrdinalIgnoreCase))
                return true;

            return _probe.RegistryRead(SessionManagerKey, "PendingFileRenameOperations") switch
            {
                string[] lines => lines.Any(l => !string.IsNullOrWhiteSpace(l)),
                string single => !string.IsNullOrWhiteSpace(single),
                byte[] multi => multi.Length > 0,
                null => false,
                _ => true,
            };
        });
        return (gated, gated ? RebootPendingReason : null);
    }

    /// <summary>
    /// Windows Setup (media creation tool, feature upgrade) is running: other
    /// rules must not touch the servicing stack underneath it.
    /// </summary>
    public (bool Blocked, string? Blocker) SetupInProgress()
    {
        var gated = Cached("setupInProgress", CacheFor, () =>
        {
            var processes = _probe.RunningProcesses();
            // Names are compared against the probe's process list exactly, with the
            // case-sensitivity of whatever collection it returns.
            if (SetupProcesses.Any(processes.Contains))
                return true;

            // the Media Creation Tool runs under its download's own name
            if (processes.Any(p => p.StartsWith(
                SetupProcessPrefix, StringComparison.OrdinalIgnoreCase)))
                return true;

            // SetupType is non-zero while an upgrade or feature update is running
            var setupType = ToInt(_probe.RegistryRead(SetupKey, "SetupType"));
            // A SetupType that is missing or unreadable is treated like 0, meaning not gated.
            return setupType is not null and not 0;
        });
        return (gated, gated ? SetupInProgressReason : null);
    }

    /// <summary>
    /// TiWorker is busy right now, applying servicing payloads.
    /// </summary>
    public (bool Blocked, string? Blocker) ServicingBusy()
    {
        var gated = Cached("servicingBusy", CacheFor,
    () => _probe.RunningProcesses().Contains("tiworker"));
        return (gated, gated ? ServicingBusyReason : null);
    }

    /// <summary>
    /// Whole days since the last successful update installation, or null if
    /// never / unreadable.
    /// </summary>
    public int? RecentUpdateDays()
    {
        return Cached<int?>("recentUpdateDays", CacheFor, () =>
        {
            foreach (var key in new[] { UpdateResultsKey, AutoUpdateResultsKey })
            {
                if (_probe.RegistryRead(key, "LastSuccessTime") is string ts && !string.IsNullOrWhiteSpace(ts))
                {
                    if (DateTime.TryParseExact(ts.Trim(), "yyyy-MM-dd HH:mm:ss",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var stamp)
                        || DateTime.TryParse(ts.Trim(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out stamp))
                    {
                        var days = (_probe.UtcNow - stamp).TotalDays;
                        // A stamp in the future, for example from clock skew, counts as 0 days
                        // rather than a negative value. 36.9 days floors to 36.
                        return days < 0 ? 0 : (int)Math.Floor(days);
                    }
                }
            }

            return null;
        });
    }

    /// <summary>
    /// Feature-update uninstall window: DISM /Get-OSUninstallWindow ("Uninstall
    /// Window : 10"). Elevated-only, and cached with its own, longer lifetime.
    /// </summary>
    public async Task<int?> OsUninstallWindowDaysAsync(CancellationToken ct = default)
    {
        // Without elevation the method returns null without running DISM or touching the cache.
        if (!_probe.IsElevated)
            return null;

        lock (_lock)
        {
            // The uninstall window has its own 10-minute lifetime instead of CacheFor. It is
            // checked by hand here because the DISM call is async and cannot go through Cached.
            if (_cache.TryGetValue("osUninstallWindow", out var entry)
            && _probe.UtcNow - entry.At < UninstallWindowCacheFor)
                return (int?)entry.Value;
        }

        int? days = null;
        try
        {
            var result = await _runner.RunAsync(
            "DISM.exe", "/Online /Get-OSUninstallWindow /English",
            DismTimeout, ct).ConfigureAwait(false);
            if (result.Ok)
            {
                // The pattern is case-insensitive and tolerates extra spaces, so "Uninstall Window
                // : 10" yields 10. Only the first match is used.
                var match = UninstallWindowPattern.Match(result.Output ?? "");
                if (match.Success
                && int.TryParse(match.Groups[1].Value, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var parsed) && parsed >= 0)
                    days = parsed;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Debug("autobeast: DISM /Get-OSUninstallWindow failed: " + ex.Message);
        }

        lock (_lock)
        {
            // A null result (DISM failed, output unparsed, or a negative number) is cached too, so
            // DISM is not rerun for 10 minutes.
            _cache["osUninstallWindow"] = (_probe.UtcNow, (object?)days);
        }

        return days;
    }

    /// <summary>
    /// The probe's battery state; false when it cannot be read.
    /// </summary>
    public bool HasBattery
    {
        get
        {
            try
            {
                return _probe.HasBattery;
            }
            catch (Exception ex)
            {
                Log.Debug("autobeast: battery state unknown: " + ex.Message);
                // A probe that throws reads as no battery, the same as a desktop.
                return false;
            }
        }
    }

    /// <summary>
    /// True when a WSUS server is set by policy or the device is enrolled
    /// for management.
    /// </summary>
    public bool IsManagedDevice()
    {
        return Cached("managedDevice", CacheFor, () =>
        {
            if (_probe.RegistryRead(WindowsUpdatePolicyKey, "WUServer") is string wsus && !string.IsNullOrWhiteSpace(wsus))
                return true;

            foreach (var guid in _probe.RegistrySubKeys(EnrollmentsKey))
            {
                var type = ToInt(_probe.RegistryRead($@"{EnrollmentsKey}\{guid}", "EnrollmentType"));
                // An EnrollmentType of 0 or a missing one does not mark the device as managed. The
                // first enrollment subkey with any other value does.
                if (type is not null and not 0)
                    return true;
            }

            return false;
        });
    }

    private T Cached<T>(string name, TimeSpan ttl, Func<T> compute)
    {
        lock (_lock)
        {
            // A cached value younger than the TTL wins even if it was a failure default. A gate
            // that threw is therefore reported as not gated for up to 30 seconds before it is
            // tried again.
            if (_cache.TryGetValue(name, out var entry)
            && _probe.UtcNow - entry.At < ttl)
                return entry.Value is T hit ? hit : default!;
        }

        // compute() runs outside the lock, so two callers can evaluate the same gate at the same
        // time. The last writer's value is the one cached.
        T result;
        try
        {
            result = compute();
        }
        catch (Exception ex)
        {
            Log.Debug($"autobeast: gate {name} could not be evaluated: {ex.Message}");
            // A failing check yields default(T): false for the bool gates and null for
            // RecentUpdateDays. Either way it counts as not blocking, as the class summary
            // promises.
            result = default!;
        }

        lock (_lock)
        {
            _cache[name] = (_probe.UtcNow, result);
        }

        return result;
    }

    private static int? ToInt(object? value) => value switch
    {
        int i => i,
        uint u => (int)u,
        long l when l is >= int.MinValue and <= int.MaxValue => (int)l,
        ulong ul when ul <= int.MaxValue => (int)ul,
        short s => s,
        byte b => b,
        string s => int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null,
        byte[] { Length: >= 4 } bytes => BitConverter.ToInt32(bytes, 0),
        _ => null,
    };
}
