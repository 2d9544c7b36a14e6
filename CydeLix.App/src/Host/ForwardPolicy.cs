using CydeLix.Core.Files;

namespace CydeLix.App.Host;

/// <summary>What a command line asks the instance that is already open to do.</summary>
internal static class ForwardPolicy
{
    /// <summary>
    /// Profile runs take precedence over analyze paths: a command line carrying both is treated as
    /// a profile run, and a network analyze path is rejected rather than shown.
    /// </summary>
    public static ForwardedAction Decide(CommandLineOptions o, bool instanceElevated, bool clientElevated)
    {
        if (o.RunProfileId != null)
        {
            // An elevated instance asked by a non-elevated client confirms before running the profile.
            if (!instanceElevated || clientElevated) return ForwardedAction.RunProfile;
            return ForwardedAction.ConfirmProfile;
        }
        // An analyze request for a network path gets RejectedPath instead of Analyze.
        if (o.AnalyzePath != null)
            return IsNetworkPath(o.AnalyzePath) ? ForwardedAction.RejectedPath : ForwardedAction.Analyze;
        return ForwardedAction.Show;
    }

    /// <summary>A network path is never forwarded for analysis.</summary>
    public static bool IsNetworkPath(string path) => NetworkPath.IsNetwork(path);
}
