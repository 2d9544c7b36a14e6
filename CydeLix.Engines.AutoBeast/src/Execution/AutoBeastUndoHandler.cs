/*
 * Walks one undo entry's steps in reverse and dispatches on each Action tag: tool runs through the
 * process runner, registry restores and service starts through ISystemProbe, or a nested apply on
 * the undo journal. After the steps, it restores the run's vault batch. Every step it tries counts
 * as attempted, and it counts as reverted when its revert returns null. Any exception other than
 * cancellation becomes that step's error, and the loop moves on to the next step. Only the last
 * error survives; it is logged and returned with the two counts.
 */
using System.Globalization;
using System.Text.Json;
using CydeLix.Core;
using CydeLix.Core.Logging;
using CydeLix.Core.Safety;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Engines.AutoBeast.Execution;

/// <summary>
/// Reverses one AutoBeast run: every undo step its remediators recorded (tags in
/// <see cref="AutoBeastUndo"/>) and the run's vault batch. Irreversible tool steps are passed over;
/// the journal never holds them, but an older entry might.
/// </summary>
public sealed class AutoBeastUndoHandler
{
    /// <summary>
    /// Every tool run below, whether powercfg, DISM or a recorded command, gets this five-minute
    /// limit.
    /// </summary>
    private static readonly TimeSpan ToolTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);

    private readonly AppServices _services;
    private readonly ISystemProbe _probe;
    private readonly IProcessRunner _runner;

    public AutoBeastUndoHandler(AppServices services, ISystemProbe probe, IProcessRunner runner)
    {
        _services = services;
        _probe = probe;
        _runner = runner;
    }

    /// <summary>
    /// lastError is overwritten by each failure, so when several steps fail, only the message of
    /// the last one is returned.
    /// </summary>
    public async Task<UndoHandlerResult> HandleAsync(UndoEntry entry, IReadOnlyList<UndoStep> steps,
        string? quarantineBatchId, CancellationToken ct)
    {
        int attempted = 0, reverted = 0;
        string? lastError = null;

        // Later changes are undone first, so a value written twice ends at its oldest state.
        foreach (var step in steps.Reverse())
        {
            // Cancellation is checked before each step and propagates, which leaves the remaining,
            // older steps and the vault batch untouched.
            ct.ThrowIfCancellationRequested();
            // Irreversible steps are not counted in attempted, so they never show up as failures.
            if (step.Action == AutoBeastUndo.Irreversible) continue;
            attempted++;
            // The catch below also covers parse errors from RestoreValue, such as a non-numeric
            // DWORD, recording "Action Target: message" for that step.
            try
            {
                var error = await RevertAsync(step, ct).ConfigureAwait(false);
                if (error is null) reverted++;
                else lastError = error;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { lastError = $"{step.Action} {step.Target}: {e.Message}"; }
        }

        // The whole batch counts as one attempt, however many vault items it holds.
        if (!string.IsNullOrEmpty(quarantineBatchId))
        {
            attempted++;
            var error = await RestoreBatchAsync(quarantineBatchId, ct).ConfigureAwait(false);
            if (error is null) reverted++;
            else lastError = error;
        }

        if (lastError is not null) Log.Warn($"AutoBeast undo {entry.Id}: {lastError}");
        return new UndoHandlerResult(attempted, reverted, lastError);
    }

    /// <summary>Reverses one step; null on success, else why it did not.</summary>
    private async Task<string?> RevertAsync(UndoStep step, CancellationToken ct)
    {
        switch (step.Action)
        {
            case AutoBeastUndo.HibernateOff:
            {
                // Hibernation is switched on first, and a failure there stops this step. The type
                // is restored only when PreviousValue is "reduced" or "full". The size is set only
                // if no earlier command failed and Extra parses to a positive integer; for
                // example, "75" runs "/hibernate /size 75".
                var error = await ToolAsync("powercfg.exe", "/hibernate on", ct).ConfigureAwait(false);
                if (error is not null) return error;
                // The type and size recorded before hibernation was turned off are put back.
                if (step.PreviousValue is "reduced" or "full")
                    error = await ToolAsync("powercfg.exe", "/hibernate /type " + step.PreviousValue, ct).ConfigureAwait(false);
                if (error is null && int.TryParse(step.Extra, NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent) && percent > 0)
                    error = await ToolAsync("powercfg.exe", "/hibernate /size " + percent.ToString(CultureInfo.InvariantCulture), ct).ConfigureAwait(false);
                return error;
            }
            case AutoBeastUndo.ReservedStorageDisabled:
                return await ToolAsync("DISM.exe", "/Online /Set-ReservedStorageState /State:Enabled /English", ct).ConfigureAwait(false);
            case AutoBeastUndo.RegistryWrite:
            {
                // Target has the form key::name and is split at the last "::"; for example,
                // "HKCU\X::Y" gives key "HKCU\X" and name "Y".
                var split = step.Target.LastIndexOf("::", StringComparison.Ordinal);
                if (split < 0) return "registry step without a value name: " + step.Target;
                RestoreValue(step.Target[..split], step.Target[(split + 2)..], step.PreviousValue,
                    step.Extra == RegistryAction.MissingMarker ? null : step.Extra ?? "String");
                return null;
            }
            case AutoBeastUndo.StorageSense:
            {
                // Extra is a JSON object that maps value names to their old values, and a null or
                // missing Extra is treated as "{}", which restores nothing. A null value is
                // deleted, and any other value is written back as a DWORD under StorageSenseKey.
                var originals = JsonSerializer.Deserialize<Dictionary<string, string?>>(step.Extra ?? "{}") ?? new();
                foreach (var (name, value) in originals)
                    RestoreValue(ProbeAction.StorageSenseKey, name, value, value is null ? null : "DWord");
                return null;
            }
            case AutoBeastUndo.ServiceCycled:
                // The run restarted the service itself; this makes sure it is running again.
                return await _probe.StartServiceAsync(step.Target, ServiceTimeout, ct).ConfigureAwait(false)
                    ? null : $"the {step.Target} service did not start";
            case AutoBeastUndo.CleanerSubJob:
                // An empty Extra means there is nothing for the journal to apply, so the step
                // counts as reverted.
                if (string.IsNullOrEmpty(step.Extra)) return null;
                if (_services.Undo is not { } journal) return "the undo journal is not available";
                await journal.ApplyAsync(step.Extra, ct).ConfigureAwait(false);
                return null;
            // For a recorded command, Target is the file to run and PreviousValue holds its
            // arguments, with null treated as none.
            case CommandAction.CommandUndo:
                return await ToolAsync(step.Target, step.PreviousValue ?? "", ct).ConfigureAwait(false);
            default:
                // An unknown tag is counted as attempted but not reverted.
                return "unknown undo step " + step.Action;
        }
    }

    /// <summary>Puts a registry value back: deleted when it did not exist before, else written with its old kind.</summary>
    private void RestoreValue(string key, string name, string? previous, string? kind)
    {
        // A null kind deletes the value. Otherwise a DWORD or QWORD is parsed from previous, with
        // null read as "0", and any other kind writes previous as a string, or "" when null.
        if (kind is null)
        {
            _probe.RegistryDelete(key, name);
            return;
        }
        object value = kind.ToLowerInvariant() switch
        {
            "dword" => int.Parse(previous ?? "0", CultureInfo.InvariantCulture),
            "qword" => long.Parse(previous ?? "0", CultureInfo.InvariantCulture),
            _ => previous ?? "",
        };
        _probe.RegistryWrite(key, name, value, kind);
    }

    private async Task<string?> ToolAsync(string file, string args, CancellationToken ct)
    {
        // The result is null when the run is Ok. Otherwise it is the recorded command line plus
        // "timed out" or the exit code, followed by up to the last 300 characters of the output.
        var run = await _runner.RunAsync(file, args, ToolTimeout, ct).ConfigureAwait(false);
        return run.Ok ? null : $"{RemediationSupport.CommandLine(file, args)} failed: "
            + (run.TimedOut ? "timed out" : $"exit code {run.ExitCode}") + (RemediationSupport.Tail(run.Output) is { Length: > 0 } t ? " " + t : "");
    }

    /// <summary>Restores every vault item the run moved (its batch is the run's job id).</summary>
    private async Task<string?> RestoreBatchAsync(string batchId, CancellationToken ct)
    {
        // An empty batch counts as success. A partial restore reports the shortfall; for example,
        // 3 of 5 items restored gives "2 of 5 vault items could not be restored".
        if (_services.Quarantine is not { } vault) return "the vault is not available";
        var ids = await vault.IdsForBatchAsync(batchId, ct).ConfigureAwait(false);
        if (ids.Count == 0) return null;
        var restored = await vault.RestoreAsync(ids, null, ct).ConfigureAwait(false);
        return restored.Count == ids.Count ? null : $"{ids.Count - restored.Count} of {ids.Count} vault items could not be restored";
    }
}
