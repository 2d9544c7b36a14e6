using System.Globalization;
using CydeLix.Core.Safety;

namespace CydeLix.Engines.Tuning.Gaming;

/// <summary>
/// One reversible boost change. The captured pre-change value lives in <see cref="Previous"/>.
/// </summary>
public sealed record BoostStep(string Kind, string Target, string? Previous = null, string? Extra = null)
{
    public const string PowerScheme = "powerScheme";
    public const string Suspend = "suspend";
    public const string Notifications = "notifications";
    public const string TimerResolution = "timerResolution";
    public const string GpuPreference = "gpuPreference";
    public const string StandbyMemory = "standbyMemory";
    public const string Priority = "priority";

    /// <summary>UndoStep is domain-neutral; gaming steps use the domain "gaming".</summary>
    public UndoStep ToUndoStep() => new("gaming", Kind, Target, Previous, Extra);

    /// <summary>
    /// Kind is read back from UndoStep.Action, mirroring ToUndoStep; the domain is not checked
    /// here.
    /// </summary>
    public static BoostStep FromUndoStep(UndoStep s) => new(s.Action, s.Target, s.PreviousValue, s.Extra);

    /// <summary>
    /// Priority Extra = "name|startedTicks", or just the name when the start time is unknown.
    /// </summary>
    public static string? PriorityExtra(string name, DateTime? startedUtc) =>
        startedUtc is null ? name : name + "|" + startedUtc.Value.Ticks.ToString(CultureInfo.InvariantCulture);

    public static (string? Name, string? StartedTicks) ParsePriorityExtra(string? extra)
    {
        if (string.IsNullOrEmpty(extra)) return (null, null);
        // The last bar splits, so a name containing '|' stays intact, e.g. "a|b|638000" gives name
        // "a|b" and ticks "638000".
        var bar = extra.LastIndexOf('|');
        // A plain name with no bar yields no start time.
        return bar < 0 ? (extra, null) : (extra[..bar], extra[(bar + 1)..]);
    }
}

/// <summary>A reverse pass is "complete" only when every attempted boost change was reverted.</summary>
public sealed record BoostReverseResult(int Attempted, int Reverted, string? LastError, bool AccessDenied)
{
    /// <summary>
    /// Zero attempted counts as complete; Reverted above Attempted also passes.
    /// </summary>
    public bool Complete => Reverted >= Attempted;
}
