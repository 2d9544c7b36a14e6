/*
 * Reads every Windows service from WMI into ServiceRow records, then builds a ServiceInfo for each
 * by adding the ServiceNotes category, risk and recommendation. A start type is changed by running
 * sc.exe config. SetStartTypeAsync runs its checks in a fixed order before anything is changed:
 * the ignore list, the notes table, elevation, then the service's live state. A change that
 * succeeds is audited and journaled with the old start type, and RevertAsync passes that journaled
 * value back through the same ConfigureAsync.
 */
using System.Diagnostics;
using System.Management;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Engines.Startup.Abstractions;

namespace CydeLix.Engines.Startup.Services;

/// <summary>One Win32_Service row, as read.</summary>
internal sealed record ServiceRow(string Name, string DisplayName, string? Description, string? State, string? StartMode,
    bool DelayedAutoStart, string? PathName, string? Account, int ProcessId);

/// <summary>
/// Windows services: read through WMI (<c>Win32_Service</c>), start types changed with
/// <c>sc.exe config</c>, each change journaled so it can be undone.
/// </summary>
internal sealed class ServiceEngine(AppServices services, IProcessRunner runner)
{
    /// <summary>The journal action: Target is the service name, PreviousValue its old start type.</summary>
    public const string StartTypeAction = "service.startType";
    /// <summary>
    /// Query reads each of these properties by name, so this list and the reads in Query must name
    /// the same properties; StartName becomes ServiceRow.Account.
    /// </summary>
    private const string Columns = "Name, DisplayName, Description, State, StartMode, DelayedAutoStart, PathName, StartName, ProcessId";

    public IReadOnlyList<ServiceInfo> List()
    {
        var rows = Query("SELECT " + Columns + " FROM Win32_Service");
        // Memory is only shown for a process that hosts this one service; a shared svchost's
        // figure belongs to all of its services.
        var shared = rows.Where(r => r.ProcessId > 0).GroupBy(r => r.ProcessId).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
        // Ignored services are dropped and the rest are sorted by display name, ignoring case.
        // Example: two rows with ProcessId 1200 get null memory. A lone row with ProcessId 900
        // gets its working set. A stopped row with ProcessId 0 is never grouped, and WorkingSet(0)
        // returns null.
        return rows.Where(r => !services.Ignore.IsIgnoredItem("service", r.Name))
            .Select(r => Describe(r, shared.Contains(r.ProcessId) ? null : WorkingSet(r.ProcessId), services.Ignore.IsProtectedItem("service", r.Name)))
            .OrderBy(s => s.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public ServiceInfo? Get(string name)
    {
        // Backslashes are doubled and quotes escaped so the name fits inside the WQL string
        // literal; a'b is sent as a\'b.
        var row = Query($"SELECT {Columns} FROM Win32_Service WHERE Name = '{name.Replace(@"\", @"\\").Replace("'", @"\'")}'").FirstOrDefault();
        // Returns null when WMI has no such service. Memory is not measured for a single lookup.
        return row is null ? null : Describe(row, null, services.Ignore.IsProtectedItem("service", row.Name));
    }

    /// <summary>Start types of every service, by name, for the debloat catalogue.</summary>
    public Dictionary<string, ServiceStartType> StartTypes() =>
        Query("SELECT " + Columns + " FROM Win32_Service")
            .ToDictionary(r => r.Name, r => ParseStartMode(r.StartMode, r.DelayedAutoStart), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A service missing from the notes table falls back to category Other and risk High.
    /// IsMicrosoft holds only when the executable's publisher contains "Microsoft", ignoring case.
    /// </summary>
    internal static ServiceInfo Describe(ServiceRow row, long? memoryBytes, bool protectedByUser)
    {
        var startType = ParseStartMode(row.StartMode, row.DelayedAutoStart);
        var note = ServiceNotes.Find(row.Name);
        var exe = CommandLine.ExecutablePath(row.PathName);
        return new ServiceInfo
        {
            Name = row.Name,
            DisplayName = row.DisplayName,
            Description = row.Description,
            Status = ParseState(row.State),
            StartType = startType,
            Path = exe,
            Account = row.Account,
            IsMicrosoft = CommandLine.Publisher(exe)?.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) == true,
            Category = note?.Category ?? ServiceCategory.Other,
            SafeToDisable = note?.Risk ?? RiskTier.High,
            Recommendation = ServiceNotes.Recommend(note, startType),
            MemoryBytes = memoryBytes,
            Pid = row.ProcessId > 0 ? row.ProcessId : null,
            // Boot and system starts are drivers' territory; they are never changed from here.
            IsProtected = note?.Essential == true || startType is ServiceStartType.Boot or ServiceStartType.System || protectedByUser,
        };
    }

    /// <summary>
    /// Win32_Service reports StartMode as text; anything unrecognised, including null and "Manual",
    /// becomes Manual. "Auto" with DelayedAutoStart true gives AutomaticDelayed.
    /// </summary>
    internal static ServiceStartType ParseStartMode(string? mode, bool delayed) => mode switch
    {
        "Auto" => delayed ? ServiceStartType.AutomaticDelayed : ServiceStartType.Automatic,
        "Disabled" => ServiceStartType.Disabled,
        "Boot" => ServiceStartType.Boot,
        "System" => ServiceStartType.System,
        _ => ServiceStartType.Manual,
    };

    /// <summary>
    /// A null or unrecognised state is Unknown, not an error.
    /// </summary>
    private static ServiceStatus ParseState(string? state) => state switch
    {
        "Running" => ServiceStatus.Running,
        "Stopped" => ServiceStatus.Stopped,
        "Start Pending" or "Continue Pending" => ServiceStatus.Starting,
        "Stop Pending" => ServiceStatus.Stopping,
        "Paused" or "Pause Pending" => ServiceStatus.Paused,
        _ => ServiceStatus.Unknown,
    };

    // ---------------- change ----------------

    public async Task<ChangeResult> SetStartTypeAsync(SetServiceStartTypeRequest req, CancellationToken ct)
    {
        var name = req.Name?.Trim() ?? "";
        if (name.Length == 0) throw RpcException.InvalidParams("A service name is required.");
        // The Disable flag overrides whatever StartType the request carries.
        var target = req.Disable ? ServiceStartType.Disabled : req.StartType;
        // ConfigureAsync has no sc.exe value for Boot or System and would throw, so the request is
        // refused here as invalid instead.
        if (target is ServiceStartType.Boot or ServiceStartType.System)
            throw RpcException.InvalidParams("A service can be set to automatic, delayed, manual or disabled.");
        if (services.Ignore.IsProtectedItem("service", name))
        {
            // The refusal is audited as Skipped before the exception is thrown.
            services.Audit.Append("startup.setServiceStartType", name, AuditOutcome.Skipped, null, Startup.StartupEngine.IgnoreRefusal);
            throw RpcException.InvalidParams(Startup.StartupEngine.IgnoreRefusal);
        }
        // The table answers before anything is read: part of Windows is never changed, and a
        // service rated high (or not rated at all) is never disabled.
        var note = ServiceNotes.Find(name);
        if (note?.Essential == true) throw RpcException.Unsupported(name + " is part of Windows itself, so its start type is not changed.");
        // Example: Spooler is rated Medium, so it may be disabled. An unlisted service counts as
        // High, so it may be set to manual but not disabled.
        if (target == ServiceStartType.Disabled && (note?.Risk ?? RiskTier.High) == RiskTier.High)
            throw RpcException.Unsupported(name + " is not safe to disable; set it to manual instead.");
        // Elevation is only demanded after the table checks, so those refusals reach an unelevated
        // caller too.
        Platform.RequireElevation("Changing a service's start type");

        // The service is read again so the current start type and protection come from the live
        // system; svc.Name is the name WMI returns.
        var svc = Get(name) ?? throw RpcException.NotFound("Service " + name);
        if (svc.IsProtected) throw RpcException.Unsupported(svc.DisplayName + " starts with the system and is not changed from here.");
        // Asking for the current start type changes nothing and writes no audit or journal entry.
        if (svc.StartType == target) return new ChangeResult(false, null);

        var run = await ConfigureAsync(svc.Name, target, ct).ConfigureAwait(false);
        // On failure the attempt is audited and thrown, and nothing is journaled, so there is
        // nothing to undo.
        if (!run.Ok)
        {
            services.Audit.Append("startup.setServiceStartType", svc.Name, AuditOutcome.Failure, null, run.FailureText());
            throw RpcException.Unsupported($"{svc.DisplayName} could not be changed: {run.FailureText()}");
        }
        services.Audit.Append("startup.setServiceStartType", svc.Name, AuditOutcome.Success, null, $"{svc.StartType} -> {target}");
        // PreviousValue is the enum name, such as "Automatic", which RevertAsync parses back with
        // Enum.TryParse.
        var undoId = await StartupModule.JournalAsync(services, UndoKind.Service, $"{svc.DisplayName} set to {Label(target)}",
            [new UndoStep("startup", StartTypeAction, svc.Name, svc.StartType.ToString())]).ConfigureAwait(false);
        return new ChangeResult(true, undoId);
    }

    /// <summary>Sets a start type with <c>sc.exe config</c>, which also sets or clears the delayed flag.</summary>
    public Task<ProcessResult> ConfigureAsync(string name, ServiceStartType type, CancellationToken ct)
    {
        // sc.exe calls manual "demand"; "delayed-auto" also sets the delayed flag, and the other
        // values clear it.
        var start = type switch
        {
            ServiceStartType.Automatic => "auto",
            ServiceStartType.AutomaticDelayed => "delayed-auto",
            ServiceStartType.Disabled => "disabled",
            ServiceStartType.Manual => "demand",
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Only automatic, delayed, manual or disabled can be set."),
        };
        // sc.exe requires the space after "start=". The name is quoted and the run is given 30
        // seconds.
        return runner.RunAsync(HiddenProcessRunner.System32("sc.exe"), $"config \"{name}\" start= {start}", TimeSpan.FromSeconds(30), ct);
    }

    public async Task RevertAsync(UndoStep step, CancellationToken ct)
    {
        if (!Enum.TryParse<ServiceStartType>(step.PreviousValue, ignoreCase: true, out var previous))
            throw new InvalidOperationException("The journal entry holds no start type for " + step.Target + ".");
        // A journaled value that parses to Boot or System makes ConfigureAsync throw
        // ArgumentOutOfRangeException.
        var run = await ConfigureAsync(step.Target, previous, ct).ConfigureAwait(false);
        if (!run.Ok) throw new InvalidOperationException($"{step.Target} could not be set back to {Label(previous)}: {run.FailureText()}");
    }

    /// <summary>
    /// Example: AutomaticDelayed becomes "automatic (delayed)" and Disabled becomes "disabled".
    /// </summary>
    private static string Label(ServiceStartType type) => type == ServiceStartType.AutomaticDelayed ? "automatic (delayed)" : type.ToString().ToLowerInvariant();

    private static List<ServiceRow> Query(string wql)
    {
        using var searcher = new ManagementObjectSearcher(wql);
        using var results = searcher.Get();
        var rows = new List<ServiceRow>();
        // Each WMI object is disposed after it is read. DisplayName falls back to Name, a missing
        // or null DelayedAutoStart reads as false, and a missing ProcessId becomes 0.
        foreach (var o in results.Cast<ManagementBaseObject>())
            using (o)
                rows.Add(new ServiceRow(
                    (string)o["Name"], o["DisplayName"] as string ?? (string)o["Name"], o["Description"] as string,
                    o["State"] as string, o["StartMode"] as string, o["DelayedAutoStart"] is true,
                    o["PathName"] as string, o["StartName"] as string, o["ProcessId"] is uint pid ? (int)pid : 0));
        return rows;
    }

    private static long? WorkingSet(int pid)
    {
        if (pid <= 0) return null;
        // A process that has exited or cannot be opened yields null rather than an exception.
        try { using var p = Process.GetProcessById(pid); return p.WorkingSet64; }
        catch { return null; }
    }
}
