using System.Runtime.InteropServices;
using CydeLix.App.Host;
using CydeLix.Core;

namespace CydeLix.App.Bridge;

/// <summary>Snapshot of the host environment, sent in the bundle push at first mount.</summary>
public sealed record AppInfo
{
    /// <summary>
    /// All members marked required must be set in the object initializer or construction fails to
    /// compile. The last two properties stay optional and default to false and an empty string.
    /// </summary>
    public required string Version { get; init; }
    /// <summary>
    /// This holds independently of IsCrossUserElevation. A process can be elevated under the
    /// logged-in user's own account, with this true and that false.
    /// </summary>
    public required bool IsElevated { get; init; }
    public required string MachineName { get; init; }
    public required string OsVersion { get; init; }
    public required string DataDir { get; init; }
    public required HardwareTier HardwareTier { get; init; }
    public required string CpuName { get; init; }
    public required int LogicalCores { get; init; }
    /// <summary>
    /// This is a long because byte totals pass the int limit. For example, 16 GiB is 17,179,869,184
    /// bytes, far above 2,147,483,647.
    /// </summary>
    public required long TotalMemoryBytes { get; init; }
    /// <summary>
    /// This is in milliseconds, so one hour of uptime is 3,600,000. It is a long so that long
    /// uptimes do not overflow.
    /// </summary>
    public required long UptimeMs { get; init; }
    public required bool IsDev { get; init; }
    /// <summary>True when running as a separate elevated account (e.g. administrator) rather than the logged-in user.</summary>
    public bool IsCrossUserElevation { get; init; }
    /// <summary>Windows account name of the elevated user, lower-cased (no domain). Used by the renderer to detect cross-user identity.</summary>
    public string UserName { get; init; } = "";
}

/// <summary>Request for a specific action on the frameless WPF window (window:action).</summary>
public sealed record WindowActionRequest(WindowAction Action);

/// <summary>Event (Host → UI) containing the minimal state needed to mirror the window title bar.</summary>
public sealed record WindowStateDto(bool Maximized, bool Focused);

/// <summary>Result of the UAC elevation request for the entire app (app:restart-elevated).</summary>
public sealed record RestartElevatedResult(bool Started);

/// <summary>Generic request carrying only a path (used by app:open-url and fs:reveal).</summary>
public sealed record PathRequest(string Path);

/// <summary>
/// State read from the OS on each app:get-integrations. The OS
/// is the source of truth — nothing is cached on the renderer side and there are no per-flow mutexes
/// here: the renderer (single-threaded JS) fully serializes the calls. StartWithWindows is true only
/// if the app's own Run entry is enabled; <see cref="ForeignStartupEntry"/> reflects any dubious entry
/// that Windows originally recorded under the app's own name.
/// </summary>
public sealed record IntegrationState(
    bool ContextMenu,
    bool StartWithWindows,
    bool IsElevated,
    ForeignStartupEntry? ForeignStartupEntry = null);

/// <summary>
/// Optional partial change on app:toggle-integration. If a property is null, that integration is
/// left untouched. Lets the renderer consent to the removal of a dubious startup entry as part of
/// the same persisted toggle, while keeping the toggle itself independent of the delete choice.
/// </summary>
public sealed record IntegrationPatch(
    bool? ContextMenu = null,
    bool? StartWithWindows = null,
    bool? RemoveForeignStartupEntry = null);
