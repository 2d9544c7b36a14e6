using System.Diagnostics;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Text.Json;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;

namespace CydeLix.Engines.Memory;

internal static class MmAgentMath
{
    /// <summary>SetAgent carries this when it records an Apply, so Undo can find it.</summary>
    public const string UndoAction = "mmagent.restore";

    /// <summary>
    /// The order here does not matter. Membership decides Available in FromValues.
    /// </summary>
    public static readonly MemoryAgentFeature[] All =
    {
        MemoryAgentFeature.MemoryCompression,
        MemoryAgentFeature.PageCombining,
        MemoryAgentFeature.ApplicationLaunchPrefetching,
        MemoryAgentFeature.ApplicationPreLaunch,
    };

    /// <summary>The PascalCase name the cmdlets and CIM parameters expect.</summary>
    public static string Name(MemoryAgentFeature f) => f.ToString();

    /// <summary>Plain words for errors and undo labels.</summary>
    public static string Label(MemoryAgentFeature f) => f switch
    {
        MemoryAgentFeature.MemoryCompression => "memory compression",
        MemoryAgentFeature.PageCombining => "page combining",
        MemoryAgentFeature.ApplicationLaunchPrefetching => "application launch prefetching",
        _ => "application pre-launch",
    };

    /// <summary>Every switch except pre-launch needs a restart to take effect.</summary>
    public static bool NeedsRestart(MemoryAgentFeature f) => f != MemoryAgentFeature.ApplicationPreLaunch;

    /// <summary>One switch’s current state, null when Windows did not report it.</summary>
    public static bool? Get(MemoryAgentInfo i, MemoryAgentFeature f) => f switch
    {
        MemoryAgentFeature.MemoryCompression => i.MemoryCompression,
        MemoryAgentFeature.PageCombining => i.PageCombining,
        MemoryAgentFeature.ApplicationLaunchPrefetching => i.ApplicationLaunchPrefetching,
        _ => i.ApplicationPreLaunch,
    };

    /// <summary>
    /// Build the state from the four switches, whatever shaped them.
    /// Windows reports them as CIM booleans through one path and as JSON from a survey
    /// through the other, so both funnels land here.
    /// </summary>
    public static MemoryAgentInfo FromValues(Func<string, object?> value, SysMainInfo sysMain)
    {
        // Reads each switch through the supplied lookup, so CIM and JSON sources share one
        // conversion.
        bool? Read(string name)
        {
            var v = value(name);
            // Anything that is not a boolean, and not a string spelling one, counts as not
            // reported. This includes null, numbers and DBNull.
            return v switch
            {
                bool b => b,
                string s when bool.TryParse(s, out var parsed) => parsed,
                _ => null,
            };
        }

        var info = new MemoryAgentInfo
        {
            MemoryCompression = Read("MemoryCompression"),
            PageCombining = Read("PageCombining"),
            ApplicationLaunchPrefetching = Read("ApplicationLaunchPrefetching"),
            ApplicationPreLaunch = Read("ApplicationPreLaunch"),
            SysMain = sysMain,
        };
        // Available is true when at least one of the four switches was reported. If all four are
        // null, the info is unavailable.
        return info with { Available = All.Any(f => Get(info, f) is not null) };
    }

    /// <summary>Build the state from the JSON the PowerShell survey returns.</summary>
    public static MemoryAgentInfo? FromJson(string json, SysMainInfo sysMain)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // ConvertTo-Json of one object gives a JSON object. Any other shape, such as an array,
            // is rejected.
            if (root.ValueKind != JsonValueKind.Object) return null;

            // PowerShell emits real booleans.
            var info = FromValues(n =>
            {
                if (!root.TryGetProperty(n, out var el)) return null;
                return el.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => (object?)null,
                };
            }, sysMain);
            // An object with none of the four properties as booleans is treated like unparsable
            // JSON. The result is null, so the caller falls back.
            return info.Available ? info : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The service state shaped the way the rest of the app talks about services.</summary>
    public static SysMainInfo SysMainFrom(string? status, string? startType)
    {
        var state = status switch
        {
            "Running" => SysMainStatus.Running,
            "Stopped" => SysMainStatus.Stopped,
            _ => SysMainStatus.Unknown,
        };
        // Matching ignores case. An unrecognised or null start type becomes null and does not
        // throw.
        var start = startType?.ToLowerInvariant() switch
        {
            "automatic" => "automatic",
            "manual" => "manual",
            "disabled" => "disabled",
            "boot" => "boot",
            "system" => "system",
            _ => null,
        };
        // A disabled start type is the strongest statement the service makes about itself.
        if (start == "disabled") state = SysMainStatus.Disabled;
        return new SysMainInfo(state, start);
    }
}

/// <summary>
/// The four MMAgent switches: memory compression, page combining, application launch
/// prefetching, and application pre-launch.
///
/// They are driven by the PS_MMAgent CIM provider and the Memory Management cmdlets,
/// which require elevation.
///
/// CIM is read first (no child process to trust, no parsing), PowerShell is the fallback.
/// </summary>
internal sealed class MemoryAgent
{
    /// <summary>The provider’s namespace.</summary>
    private const string Scope = @"root\Microsoft\Windows\PS_MMAgent";
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PsTimeout = TimeSpan.FromSeconds(20);

    private readonly AppServices _services;
    // SysMain is one service and MMAgent is one provider. Only one read at a time —
    // concurrent callers wait for it and take the result.
    private readonly object _gate = new();
    private MemoryAgentInfo? _cached;
    private DateTime _cachedAt = DateTime.MinValue;

    public MemoryAgent(AppServices services) => _services = services;

    /// <summary>The current switch states, cached for a short while.</summary>
    public MemoryAgentInfo Get()
    {
        lock (_gate)
        {
            // A cached result is reused for 30 seconds. This applies whether the state was read
            // elevated or unelevated.
            if (_cached is not null && DateTime.UtcNow - _cachedAt < CacheFor) return _cached;

            var sysMain = ReadSysMain();

            MemoryAgentInfo info;
            if (!Platform.IsElevated)
            {
                // PS_MMAgent is admin-only. Instead of asking for elevation just to show
                // state, derive what Windows reveals to anyone: the "Memory Compression"
                // process only runs while compression is on.
                var rows = ProcessTable.Read(TimeSpan.FromSeconds(2));
                // A failed process read leaves compression null, meaning not reported, rather than
                // false. Pid 0 is excluded.
                var compression = rows is null ? (bool?)null
                    : rows.Any(p =>
                        p.Pid != 0
                        && p.ImageName.Equals("Memory Compression", StringComparison.OrdinalIgnoreCase));
                info = new MemoryAgentInfo
                {
                    Available = false,
                    SysMain = sysMain,
                    MemoryCompression = compression,
                    Reason = "Windows shows these settings only to administrators. Restart CydeLix as administrator to read and change them. Memory compression is shown from whether Windows is running its compression process.",
                };
            }
            else
            {
                info = ReadElevated(sysMain);
            }

            _cached = info;
            _cachedAt = DateTime.UtcNow;
            return info;
        }
    }

    /// <summary>Forget the cached state, so the next read reflects what was just changed.</summary>
    internal void Invalidate()
    {
        lock (_gate) _cached = null;
    }

    private MemoryAgentInfo ReadElevated(SysMainInfo sysMain)
    {
        // CIM first. The provider reports a boolean per switch.
        try
        {
            using var root = new ManagementClass(new ManagementScope(Scope), new ManagementPath("PS_MMAgent"), null);
            // No arguments, and a timeout that can actually expire.
            using var output = root.InvokeMethod(
                "Get", null,
                new InvokeMethodOptions(null, TimeSpan.FromSeconds(10)));
            if (output?["cmdletOutput"] is ManagementBaseObject mo)
            {
                // A property the provider cannot read counts as not reported.
                var cim = MmAgentMath.FromValues(n =>
                {
                    // A property missing from the provider's output throws here. That throw
                    // becomes null, so one missing switch does not discard the others.
                    try { return mo[n]; }
                    catch { return null; }
                }, sysMain);
                // If CIM answered but reported no switch, this falls through to PowerShell rather
                // than returning an empty state.
                if (cim.Available) return cim;
            }
        }
        catch (Exception ex)
        {
            Log.Debug("MMAgent CIM read failed, trying PowerShell: " + ex.Message);
        }

        // Fallback when the provider could not be read.
        var (code, stdout) = RunPowerShell("Get-MMAgent | Select-Object " +
            "ApplicationLaunchPrefetching,ApplicationPreLaunch,MemoryCompression,PageCombining | ConvertTo-Json -Compress");
        if (code == 0)
        {
            var fromPs = MmAgentMath.FromJson(stdout, sysMain);
            if (fromPs is not null) return fromPs;
        }

        // This is reached when CIM failed and PowerShell failed, timed out, or returned nothing
        // usable.
        return new MemoryAgentInfo
        {
            Available = false,
            SysMain = sysMain,
            Reason = "Windows did not report the memory manager features on this PC. The Memory Management module may be missing.",
        };
    }

    /// <summary>
    /// The SysMain service, read without elevation. Start type is in the service control
    /// database and query rights are enough to read it.
    /// </summary>
    private static SysMainInfo ReadSysMain()
    {
        try
        {
            using var sc = new ServiceController("SysMain");
            // Start modes outside the five named ones map to null, meaning unknown start type.
            var start = sc.StartType switch
            {
                ServiceStartMode.Automatic => "automatic",
                ServiceStartMode.Manual => "manual",
                ServiceStartMode.Disabled => "disabled",
                ServiceStartMode.Boot => "boot",
                ServiceStartMode.System => "system",
                _ => null,
            };
            // Transitional states such as StartPending map to null, which SysMainFrom reports as
            // Unknown.
            var status = sc.Status switch
            {
                ServiceControllerStatus.Stopped => "Stopped",
                ServiceControllerStatus.Running => "Running",
                _ => null,
            };
            return MmAgentMath.SysMainFrom(status, start);
        }
        catch (Exception ex)
        {
            Log.Debug("SysMain state unavailable: " + ex.Message);
            // If the service is missing or cannot be queried, the result is Unknown and does not
            // throw.
            return new SysMainInfo(SysMainStatus.Unknown, null);
        }
    }

    /// <summary>Change one switch. Elevated, named in the undo record, confirmed on the result.</summary>
    public async Task<SystemChangeResult> SetAsync(SetAgentRequest req,
        Func<string, IReadOnlyList<UndoStep>, CancellationToken, Task<string?>> record, CancellationToken ct)
    {
        // This throws before any read or write when the process is not elevated.
        Platform.RequireElevation("Changing a memory manager feature");

        // A feature outside the known set must be a named error, not a CIM
        // parameter that cannot be found.
        if (!Enum.IsDefined(req.Feature))
            throw RpcException.InvalidParams("Choose one of the memory manager features.");

        var label = MmAgentMath.Label(req.Feature);

        // Drop the cache first, so the previous value comes from a fresh read and not one up to 30
        // seconds old. That value is what undo restores.
        Invalidate();
        var current = Get();
        var previous = MmAgentMath.Get(current, req.Feature);

        // A switch Windows did not report cannot be changed here.
        if (previous is null)
            throw RpcException.InvalidParams($"Windows did not report {label} on this PC, so it cannot be changed here.");

        // Asking for the state that is already set returns success without writing, auditing or
        // recording undo.
        if (previous == req.Enabled)
            return new SystemChangeResult(true, $"{Cap(label)} is already {(req.Enabled ? "on" : "off")}.");

        var (ok, warn) = Apply(req.Feature, req.Enabled);
        // Drop the cache again after the write. Without this, the next Get within 30 seconds would
        // still show the old state.
        Invalidate();

        if (!ok)
        {
            _services.Audit.Append("memory.setAgent", label, AuditOutcome.Failure, null, warn, AuditActor.User);
            return new SystemChangeResult(false, $"{Cap(label)} could not be changed: {warn}");
        }

        // Undo is recorded only after a successful Apply. It stores the previous state as "true"
        // or "false" under the feature's PascalCase name.
        var undo = await record(
            $"Memory manager: {label} {(req.Enabled ? "on" : "off")}",
            new[] { new UndoStep("memory", MmAgentMath.UndoAction, MmAgentMath.Name(req.Feature), previous.Value ? "true" : "false", label) },
            ct).ConfigureAwait(false);

        var restart = MmAgentMath.NeedsRestart(req.Feature);
        _services.Audit.Append("memory.setAgent", label, AuditOutcome.Success, null, $"{(req.Enabled ? "On" : "Off")}; previously {(previous.Value ? "on" : "off")}.{(restart ? " Applies after a restart." : "")}", AuditActor.User);
        return new SystemChangeResult(true,
            $"{Cap(label)} is now {(req.Enabled ? "on" : "off")}.{(restart ? " Windows applies this after a restart." : "")}",
            undo, restart ? true : null);
    }

    /// <summary>
    /// Flip one switch through the provider, method Enable/Disable naming the feature as a
    /// boolean parameter. CIM first, PowerShell as the fallback.
    /// </summary>
    public (bool Ok, string Warn) Apply(MemoryAgentFeature feature, bool enabled)
    {
        var name = MmAgentMath.Name(feature);

        try
        {
            using var root = new ManagementClass(new ManagementScope(Scope), new ManagementPath("PS_MMAgent"), null);
            var method = enabled ? "Enable" : "Disable";
            using var input = root.GetMethodParameters(method);
            // The provider takes the feature as a boolean flag set to true. The method name alone
            // decides whether it is turned on or off.
            input[name] = true;
            using var output = root.InvokeMethod(method, input,
                new InvokeMethodOptions(null, TimeSpan.FromSeconds(15)));

            // Zero is success; anything else is reported, not assumed.
            var rv = output?["ReturnValue"];
            // A missing ReturnValue counts as success. Only a non-zero value falls through to the
            // PowerShell retry.
            if (rv is null || Convert.ToUInt32(rv) == 0) return (true, "");
            Log.Debug($"MMAgent CIM {method} returned {rv}, trying PowerShell.");
        }
        catch (ManagementException mex) when (unchecked((int)mex.ErrorCode) == unchecked((int)0x80041003))
        {
            return (false, "Windows denied access to the memory manager settings.");
        }
        catch (Exception ex)
        {
            Log.Debug("MMAgent CIM write failed, trying PowerShell: " + ex.Message);
        }

        // The PowerShell result is tied to the exit code. -1 means the 20-second wait expired, and
        // -2 means the process never started.
        var (code, _) = RunPowerShell($"{(enabled ? "Enable" : "Disable")}-MMAgent -{name}");
        return code == 0
            ? (true, "")
            : (false, code == -1 ? "Windows PowerShell did not answer in time." : $"Windows PowerShell reported exit code {code}.");
    }

    /// <summary>Run a SystemRoot-anchored PowerShell command with a bounded wait.</summary>
    private static (int Code, string Stdout) RunPowerShell(string command)
    {
        try
        {
            // The full path under SystemRoot avoids picking up a powershell.exe found earlier on
            // PATH. If SystemRoot is unset, the default Windows directory is used.
            var psi = new ProcessStartInfo(Path.Combine(
                Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows",
                "System32", "WindowsPowerShell", "v1.0", "powershell.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // No user-profile modules, no policy surprises, the command as one argument.
            foreach (var a in new[]
            {
                "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", command,
            }) psi.ArgumentList.Add(a);

            using var p = Process.Start(psi);
            if (p is null) return (-2, "");

            // Both streams are drained while the process runs. Otherwise a full stderr pipe could
            // block the child until the timeout.
            var stdout = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            // The wait is bounded by PsTimeout, 20 seconds. On expiry the whole process tree is
            // killed and -1 is returned.
            if (!p.WaitForExit((int)PsTimeout.TotalMilliseconds))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return (-1, "");
            }
            // The process has already exited, so stdout completes promptly and blocking on it is
            // bounded.
            return (p.ExitCode, stdout.GetAwaiter().GetResult());
        }
        catch (Exception ex)
        {
            Log.Debug("PowerShell could not run: " + ex.Message);
            return (-2, "");
        }
    }

    /// <summary>
    /// Assumes a non-empty label. Every label that Label returns is non-empty, so s[0] and s[1..]
    /// cannot fail here.
    /// </summary>
    private static string Cap(string s) => char.ToUpperInvariant(s[0]) + s[1..];
}
