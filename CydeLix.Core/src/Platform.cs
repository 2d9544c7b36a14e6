using System.Security.Principal;
using CydeLix.Core.Rpc;

namespace CydeLix.Core;

public static class Platform
{
    /// <summary>Whether the current process token is elevated (Administrator).</summary>
    public static bool IsElevated => Elevated.Value;

    public static bool IsWindows =>
        System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);

    public static bool IsDev { get; set; }

    public static string Version { get; set; } = "1.2.0";

    /// <summary>The SID of the user running the current process.</summary>
    public static string? CurrentUserSid => UserSid.Value;

    /// <summary>The SID of the user that launched this process; null when it was not supplied.</summary>
    public static string? LaunchedBySid { get; set; }

    /// <summary>Whether this process runs as a different user than the one that launched it.</summary>
    public static bool IsCrossUserElevation
    {
        get
        {
            var launchedBy = LaunchedBySid;
            // Without a launching SID there is nothing to compare against, so this reports
            // same-user.
            if (launchedBy is null || launchedBy.Length == 0) return false;
            var current = CurrentUserSid;
            // An unknown current SID also counts as same-user; SIDs are compared ignoring case.
            return current is not null && current.Length > 0 &&
                   !string.Equals(launchedBy, current, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static void RequireElevation(string action)
    { if (!IsElevated) throw RpcException.NeedsElevation(action);}

    public static void RequireSameUser(string action)
    { if (IsCrossUserElevation) throw RpcException.CrossUserElevation(action);}

    /// <summary>
    /// Computed once per process; any failure, including on a non-Windows host, reads as not
    /// elevated.
    /// </summary>
    private static readonly Lazy<bool> Elevated = new(() =>
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    });

    /// <summary>
    /// Null when the identity cannot be read or has no user SID.
    /// </summary>
    private static readonly Lazy<string?> UserSid = new(() =>
    {
        try { using var id = WindowsIdentity.GetCurrent(); return id.User?.Value; }
        catch { return null; }
    });
}
