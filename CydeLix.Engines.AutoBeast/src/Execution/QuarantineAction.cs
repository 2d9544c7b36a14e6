/*
 * Moves a vector's remaining files into the vault. RemediateAsync reads the catalog spec, refuses
 * when a listed locking process is running, and then hands off to RunAsync. RunAsync detects
 * again, skips when nothing is left to act on, and stops the named services, recording an undo
 * step for each. It then moves the fresh paths through RemediationSupport and builds the result
 * from the tally. When restartServices is set, it starts the stopped services again in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CydeLix.Core.Jobs;
using CydeLix.Core.Safety;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Detection;

namespace CydeLix.Engines.AutoBeast.Execution;

// The default remedy for a vector's files: move them into the vault.
internal sealed class QuarantineAction : IRemediator
{
    private readonly QuarantineRemediator _spec;

    public QuarantineAction(QuarantineRemediator spec)
    {
        _spec = spec;
    }

    public Task<RemediationResult> RemediateAsync(RemediationContext ctx)
    {
        // A null or empty StopService gives an empty list, so no service is stopped; otherwise the
        // list holds that one name.
        var stop = _spec.StopService is { Length: > 0 } s ? new[] { s } : Array.Empty<string>();

        // Each spec name is lowercased before the Contains check, and the first running match
        // skips the whole run before any file moves.
        var running = ctx.Probe.RunningProcesses();
        foreach (var p in _spec.LockingProcesses ?? Array.Empty<string>())
            if (running.Contains(p.ToLowerInvariant()))
                return Task.FromResult(RemediationResult.Skipped(
                    $"{p}.exe is running and holds these files; close it and run again."));

        // The spec path never lets root entries move, and it stops and restarts services with the
        // defaults.
        return RunAsync(ctx, stop, quarantineRootEntries: false, pruneEmptyDirs: _spec.PruneEmptyDirs,
            allowPermanentDelete: _spec.AllowPermanentDelete);
    }

    /// <summary>
    /// Moves what a fresh detection still finds into the vault. <paramref name="services"/> are
    /// stopped first when <paramref name="stopServices"/> is set and started again afterwards when
    /// <paramref name="restartServices"/> is; <paramref name="allowMissingProcess"/> passes over a
    /// named service that is not installed. <paramref name="quarantineRootEntries"/> lets the
    /// probe's own locations move even inside a protected tree.
    /// </summary>
    public static async Task<RemediationResult> RunAsync(
        RemediationContext ctx, IReadOnlyList<string> services, bool stopServices = true,
        bool quarantineRootEntries = false, bool restartServices = true, bool allowMissingProcess = false,
        bool pruneEmptyDirs = true, bool allowPermanentDelete = false)
    {
        ctx.Progress?.Invoke(0, "checking what is still there");
        // Files may have changed since the scan, so detection runs again; WhyNotActionable returns
        // a reason to skip, or null.
        var fresh = await RemediationSupport.RedetectAsync(ctx, false).ConfigureAwait(false);
        var gone = RemediationSupport.WhyNotActionable(ctx, fresh);
        if (gone != null) return RemediationResult.Skipped(gone);

        if (fresh.Paths.Count == 0)
            return RemediationResult.Skipped(
                $"Nothing left to remove: the {ctx.Vector.ItemNoun}s were cleaned since the scan.");

        var undo = new List<UndoStep>();
        var stopped = new List<string>();
        try
        {
            // StopServicesAsync adds each service it stops to `stopped`, so the finally block
            // restarts those even when a later one fails and the run is skipped.
            var stopError = stopServices
                ? await RemediationSupport.StopServicesAsync(ctx, services, stopped, allowMissingProcess).ConfigureAwait(false)
                : null;
            if (stopError != null)
                return RemediationResult.Skipped(
                    $"Could not stop the {stopError} service, so its files were left in place. Stop it from services.msc and run again.");
            foreach (var svc in stopped) undo.Add(RemediationSupport.ServiceStep(svc));

            var evidencePaths = fresh.Evidence.Select(e => e.Path).ToArray();
            // Fresh paths and evidence paths are merged and deduplicated ignoring case, so "C:\A"
            // and "c:\a" count once; without the flag the allow list is null.
            var allow = quarantineRootEntries
                ? fresh.Paths.Concat(evidencePaths).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                : null;

            var tally = await RemediationSupport.MoveToVaultAsync(ctx, fresh.Paths,
                new VaultOptions(allowPermanentDelete, pruneEmptyDirs, allow, Roots: evidencePaths))
                .ConfigureAwait(false);

            // The result is treated as permanent deletion only when the context is not
            // quarantining and deletion was allowed.
            var result = RemediationSupport.FromTally(ctx, tally,
                !ctx.Quarantine && allowPermanentDelete);
            // The service undo steps replace any UndoSteps that FromTally set.
            return result with { UndoSteps = undo };
        }
        finally
        {
            if (restartServices) await RemediationSupport.StartServicesAsync(ctx, stopped).ConfigureAwait(false);
        }
    }
}
