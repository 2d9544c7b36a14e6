/*
 * Defines the updater process's exit codes, with Of turning a swap outcome into its code, plus the
 * record that carries a swap's result.
 */
namespace CydeLix.App.Update;

/// <summary>Exit codes of the updater process.</summary>
internal static class SwapExit
{
    public const int Installed = 0;
    public const int Refused = 10;
    public const int FailedRestored = 11;
    public const int FailedNotRestored = 12;
    public const int Crashed = 13;

    /// <summary>
    /// Any outcome other than the three named ones falls through to FailedNotRestored (12).
    /// </summary>
    public static int Of(SwapOutcome o) => o switch
    {
        SwapOutcome.Installed => Installed,
        SwapOutcome.Refused => Refused,
        SwapOutcome.FailedRestored => FailedRestored,
        _ => FailedNotRestored,
    };
}

internal sealed record SwapResult(SwapOutcome Outcome, string? Error, string OldVersion);
