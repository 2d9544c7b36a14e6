/*
 * Makes a recent restore point the precondition for an irreversible change. RequireAsync asks the
 * service to ensure one and returns a note describing it. Otherwise it works out a readable reason
 * and then either throws an RPC error carrying ErrorFlag or, when the caller has already
 * acknowledged, returns a note that the change proceeds without a point.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;

namespace CydeLix.Engines.Drivers;

// The rule for an action the user cannot undo with one click: a restore point comes
// before it. When one cannot be made, the action is held back and says so, unless the
// action was asked for again while saying that no restore point exists.
internal static class RestorePointGate
{
    // The error flag the user interface reads to offer the choice.
    public const string ErrorFlag = "needsRestorePointAck";

    /// <summary>
    /// OperationCanceledException from either service call propagates; any other exception only
    /// shapes the reason text. With a null service, the method goes straight to the reason "restore
    /// points are not available here".
    /// </summary>
    public static async Task<string> RequireAsync(IRestorePointService? service, string description, bool acknowledged, CancellationToken ct)
    {
        RestorePoint? point = null;
        string? failure = null;
        if (service is not null)
        {
            try { point = await service.EnsureRecentAsync(description, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { failure = ex.Message; Log.Warn("Restore point could not be created: " + ex.Message); }
        }
        if (point is not null)
        {
            return Describe(point);
        }

        var reason = await ReasonAsync(service, failure, ct).ConfigureAwait(false);
        if (!acknowledged)
        {
            // -32602 is the JSON-RPC invalid-params code. The data dictionary lets the caller
            // offer the choice and resend with acknowledged set to true.
            throw new RpcException(-32602,
                "No restore point could be made first: " + reason + ". Nothing was changed. Turn on System Protection, or confirm that you want to continue without a restore point.",
                new Dictionary<string, object?> { [ErrorFlag] = true });
        }
        return NoPointNote(reason);
    }

    /// <summary>
    /// A positive Sequence is shown by number; zero or less falls back to the unnumbered wording.
    /// </summary>
    internal static string Describe(RestorePoint p)
        => p.Sequence > 0
            ? $"Restore point #{p.Sequence} ({p.CreatedUtc.ToLocalTime():g}) is in place."
            : $"A restore point was made ({p.CreatedUtc.ToLocalTime():g}).";

    internal static string NoPointNote(string reason) => "No restore point was made (" + reason + "); you chose to continue without one.";

    private static async Task<string> ReasonAsync(IRestorePointService? service, string? failure, CancellationToken ct)
    {
        string? reason = null;
        if (service is not null)
        {
            try { reason = (await service.StatusAsync(ct).ConfigureAwait(false)).Reason; }
            catch (Exception ex) when (ex is not OperationCanceledException) { Log.Debug("Restore point status unavailable: " + ex.Message); }
        }
        return Reason(service is null, reason, failure);
    }

    /// <summary>
    /// The status reason wins over the creation failure. For example, ("Protection is off.",
    /// "Access denied.") gives "Protection is off", while (null, "Access denied.") gives "Windows
    /// could not create one (Access denied)".
    /// </summary>
    internal static string Reason(bool unavailable, string? statusReason, string? failure)
    {
        if (unavailable)
        {
            return "restore points are not available here";
        }
        if (!string.IsNullOrWhiteSpace(statusReason))
        {
            return statusReason.Trim().TrimEnd('.');
        }
        if (!string.IsNullOrWhiteSpace(failure))
        {
            return "Windows could not create one (" + failure.Trim().TrimEnd('.') + ")";
        }
        return "automatic restore points are turned off in Settings, or Windows could not create one";
    }
}
