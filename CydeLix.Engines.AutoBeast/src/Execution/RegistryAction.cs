using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CydeLix.Core.Jobs;
using CydeLix.Core.Safety;
using CydeLix.Engines.AutoBeast.Catalog;

namespace CydeLix.Engines.AutoBeast.Execution;

// Writes the policy values that keep an operator's choice applied. Machine
// wide keys need elevation, and an elevation under a different account writes
// into that account's hive rather than yours, which the refusal below spells
// out.
internal sealed class RegistryAction : IRemediator
{
    // What the undo log records when the value did not exist before.
    public const string MissingMarker = "missing";

    private readonly RegistryRemediator _spec;
    public RegistryAction(RegistryRemediator spec) => _spec = spec;

    public Task<RemediationResult> RemediateAsync(RemediationContext ctx) =>
        Task.FromResult(Run(ctx, _spec.Writes));

    // Why these writes cannot be applied as asked, or null. Machine hives need
    // administrator rights; a per-user hive must not belong to another account.
    public static string? WhyRefused(RemediationContext ctx, IEnumerable<RegistryWrite> writes)
    {
        // A write set can touch both hives, so both checks can apply.
        var keys = writes.Select(w => w.Key).ToArray();
        var machine = keys.Any(IsMachineHive);
        var user = keys.Any(IsUserHive);

        // The machine check comes first, so a mixed set without elevation reports missing rights
        // rather than the account mismatch.
        if (machine && !ctx.Probe.IsElevated)
            return ctx.Vector.Name + " writes machine-wide settings and needs administrator rights.";
        if (user && ctx.Probe.IsCrossUserElevation)
            return ctx.Vector.Name + " would change another account's settings: CydeLix was elevated with a different administrator account.";
        return null;
    }

    // Machine hives, matched without regard to case, in short or spelled out form.
    public static bool IsMachineHive(string key) =>
        key.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase) ||
        key.StartsWith("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Other hives, such as HKU or HKCR, match neither check and are never refused here.
    /// </summary>
    public static bool IsUserHive(string key) =>
        key.StartsWith("HKCU", StringComparison.OrdinalIgnoreCase) ||
        key.StartsWith("HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase);

    public static RemediationResult Run(RemediationContext ctx, IReadOnlyList<RegistryWrite> writes)
    {
        var refused = WhyRefused(ctx, writes);
        if (refused != null) return RemediationResult.Skipped(refused);

        var undo = new List<UndoStep>();
        var errors = new List<JobError>();
        int written = 0;
        foreach (var w in writes)
        {
            // Cancellation stops between writes; once a value has been written, the run ends
            // early and returns the undo steps recorded so far.
            if (ctx.CancellationToken.IsCancellationRequested)
            {
                if (undo.Count == 0) ctx.CancellationToken.ThrowIfCancellationRequested();
                break;
            }
            var label = w.Key + "::" + w.ValueName;
            try
            {
                // Record what is there now (or its absence) before changing it,
                // so undo can restore exactly that state later.
                var prior = ctx.Probe.RegistryRead(w.Key, w.ValueName);
                // The prior value is read before the write; if the read throws, nothing is written
                // for that value.
                ctx.Probe.RegistryWrite(w.Key, w.ValueName, w.Value, w.Kind);
                undo.Add(new UndoStep("autobeast", "registry.write", label,
                    prior?.ToString() ?? "", prior == null ? MissingMarker : w.Kind));
                written++;
            }
            catch (OperationCanceledException) { throw; }
            catch (UnauthorizedAccessException ex)
            { errors.Add(new JobError(label, $"{label}: access denied ({ex.Message}).", "accessDenied")); }
            catch (Exception ex) { errors.Add(new JobError(label, $"{label}: {ex.Message}", ex.GetType().Name)); }
        }

        // Example: 3 writes with 1 error give Partial; 0 of 3 written gives Failed.
        var outcome = errors.Count == 0 && written == writes.Count
            ? StepOutcome.Success
            : written == 0 ? StepOutcome.Failed : StepOutcome.Partial;

        var message = $"{written} of {writes.Count} registry value{(writes.Count == 1 ? "" : "s")} written; previous values recorded for undo."
                      + (errors.Count > 0 ? " " + errors[0].Message : "");

        return new RemediationResult
        {
            Outcome = outcome, Count = written, Message = message, UndoSteps = undo,
            Errors = errors.Take(50).ToArray(),
        };
    }
}
