using System.Collections.Concurrent;
using System.Diagnostics;
using CydeLix.Core.Files;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Cleaner.Platform;
using CydeLix.Engines.Cleaner.Rules;

namespace CydeLix.Engines.Cleaner.Analysis;

/// <summary>
/// Runs a cleanup analysis. <see cref="CategoryScanner"/> scans the categories in parallel, with bounded
/// parallelism. Progress is pumped to the UI at ~8/s through the RPC router. The full item lists travel back
/// with the finished result, so <c>cleaner.clean</c> can re-verify exactly what was reported.
///
/// The session outlives the request that started it: it runs on its own task with its own
/// <see cref="CancellationTokenSource"/>.
/// </summary>
public sealed class Analyzer
{
    /// <summary>Items per category in the first result. The cap keeps the payload small.</summary>
    public const int FirstPageSize = 50;

    private static readonly TimeSpan PumpInterval = TimeSpan.FromMilliseconds(125);

    private readonly CleanerEnvironment _env;
    private readonly CategoryScanner _scanner;
    private readonly RpcRouter _router;

    public Analyzer(CleanerEnvironment env, CategoryScanner scanner, RpcRouter router)
    {
        _env = env;
        _scanner = scanner;
        _router = router;
    }

    /// <summary>Creates the session and starts the background run. The session holds the run's task.</summary>
    public AnalysisSession Start(IReadOnlyList<CleanRule> rules, bool measureCommands)
    {
        // The result keeps "an-" plus the first 11 hex digits of the GUID, 14 characters in all.
        var id = $"an-{Guid.NewGuid():N}"[..14];
        var session = new AnalysisSession(id, rules, _env.MaxItemsPerCategory, measureCommands);
        // The task is assigned after the session exists, and the run reads only the session, so
        // the caller can hold the session before the run completes.
        session.Task = Task.Run(() => RunAsync(session));
        return session;
    }

    // ---------- run ----------

    private async Task RunAsync(AnalysisSession session)
    {
        var sw = Stopwatch.StartNew();
        var ct = session.Cts.Token;

        // The pump runs on its own task and emits progress at a fixed cadence, but only when something changed.
        var pumpStop = new CancellationTokenSource();
        var pump = Task.Run(
            async () =>
            {
                while (!pumpStop.IsCancellationRequested)
                {
                    try { await Task.Delay(PumpInterval, pumpStop.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                    // Exchange clears the flag as it reads it. A change that lands during the emit
                    // sets it again and is picked up on the next tick, so no update is lost.
                    if (Interlocked.Exchange(ref session.Dirty, 0) == 1)
                    {
                        EmitProgress(session, sw);
                    }
                }
            });

        try
        {
            EmitProgress(session, sw);
            var options = new ParallelOptions { MaxDegreeOfParallelism = _env.MaxParallelism, CancellationToken = ct };
            await Parallel.ForEachAsync(session.Categories, options, async (cat, token) =>
            {
                // Several categories run at once, so this only shows the category that started
                // most recently.
                session.CurrentCategoryId = cat.Rule.Id;
                Volatile.Write(ref session.Dirty, 1);
                try
                {
                    await _scanner.ScanAsync(session, cat, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Rethrowing lets a cancel stop the whole ForEachAsync. Without it, the
                    // general catch would record the cancel as a failed category.
                    throw; // cancellation propagates and is reported as such
                }
                catch (Exception ex)
                {
                    // A broken category must never tank the whole analysis.
                    Log.Error($"Cleaner category {cat.Rule.Id} failed", ex);
                    cat.SkippedReason = "Could not be analyzed: " + ex.Message;
                }
                // This is reached on success and on a caught failure, so a failed category still
                // counts toward CategoriesDone.
                cat.Done = true;
                Interlocked.Increment(ref session.CategoriesDone);
                Volatile.Write(ref session.Dirty, 1);
            }).ConfigureAwait(false);

            // Finalize runs only once every category has finished, because it rewrites each
            // category's item list and totals.
            Finalize(session);
            session.Status = AnalysisStatus.Completed;
        }
        catch (OperationCanceledException)
        {
            // Anything the scanner harvested before the cancel is still a usable preview.
            try { Finalize(session); }
            catch (Exception ex) { Log.Warn($"Analysis {session.Id} could not be finalized after cancel: {ex.Message}"); }
            session.Status = AnalysisStatus.Cancelled;
            session.Error = "Analysis was cancelled.";
        }
        catch (Exception ex)
        {
            Log.Error($"Analysis {session.Id} crashed", ex);
            try { Finalize(session); } catch { /* best effort */ }
            session.Status = AnalysisStatus.Failed;
            session.Error = ex.Message;
        }
        finally
        {
            // The pump is stopped and awaited before the final emit, so no late periodic progress
            // event follows it.
            pumpStop.Cancel();
            try { await pump.ConfigureAwait(false); } catch { /* a late pump emit is harmless */ }
            session.CompletedUtc = DateTime.UtcNow;
            // This final progress event goes out whether the run completed, was cancelled or
            // failed, so the UI always sees the end counts.
            EmitProgress(session, sw);
            // Results can still be null on a completed run if Finalize threw; in that case the
            // generic failure message is sent.
            if (session.Status == AnalysisStatus.Completed && session.Results is not null)
            {
                _router.Emit("cleaner.complete", session.Results);
            }
            else
            {
                _router.Emit("cleaner.error", new { analysisId = session.Id, message = session.Error ?? "Analysis failed." });
            }
            Log.Info($"Cleaner analysis {session.Id} {session.Status.ToString().ToLowerInvariant()} in {sw.ElapsedMilliseconds} ms: " +
                     $"{session.ItemsFound:N0} items, {ByteSize.Format(session.BytesFound, 1)}");
        }
    }

    /// <summary>Emits a progress event. Safe to call from any thread.</summary>
    private void EmitProgress(AnalysisSession session, Stopwatch sw)
    {
        _router.Emit("cleaner.progress", new CleanAnalyzeProgress
        {
            AnalysisId = session.Id,
            CategoryId = session.CurrentCategoryId,
            CategoriesDone = Volatile.Read(ref session.CategoriesDone),
            CategoriesTotal = session.Categories.Count,
            ItemsFound = Interlocked.Read(ref session.ItemsFound),
            BytesFound = Interlocked.Read(ref session.BytesFound),
            ElapsedMs = sw.ElapsedMilliseconds
        });
    }

    // ---------- results ----------

    /// <summary>Converts the session's scanned state into the <see cref="CleanResults"/> that <c>cleaner.clean</c>
    /// re-verifies. <see cref="ToResult"/> shapes each category.</summary>
    public static void Finalize(AnalysisSession session)
    {
        // A path reported by more than one category stays only in the first one, in category order.
        var freedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Ordering by Index makes "first category wins" independent of the order in which scans
        // finished.
        foreach (var cat in session.Categories.OrderBy(c => c.Index))
        {
            if (cat.Items.Count == 0) continue;

            var kept = new List<AnalyzedItem>(cat.Items.Count);
            foreach (var item in cat.Items)
            {
                // Only files are de-duplicated; other kinds pass through even when a path
                // repeats. The set ignores case, so two paths that differ only in case
                // count as one.
                if (item.Kind is CleanItemKind.File && !freedPaths.Add(item.Path))
                {
                    // Double count: an earlier category already frees this same path. Drop it so the
                    // numbers shown agree with what the clean will reclaim.
                    cat.TotalBytes -= item.SizeBytes;
                    cat.TotalCount -= item.UnitCount;
                    continue;
                }
                kept.Add(item);
            }

            // Enumeration order depends on thread timing; sorting by size (descending) gives a canonical order,
            // so the ids assigned below stay the same for the same scan.
            kept.Sort((a, b) => b.SizeBytes.CompareTo(a.SizeBytes));
            // The list is cleared and refilled in place rather than replaced, so any other holder
            // of cat.Items sees the kept items.
            cat.Items.Clear();
            cat.Items.AddRange(kept);
            for (var li = 0; li < cat.Items.Count; li++)
            {
                // Ids come from the category index and the position after sorting, so they depend
                // on that sort having run first.
                cat.Items[li].Id = AnalysisSession.ItemId(cat.Index, li);
            }
        }

        // The session counters and the result's totals must be the same numbers: sum the de-duplicated categories.
        long bytesTotal = 0, countTotal = 0;
        foreach (var c in session.Categories)
        {
            // Clamping at zero keeps a total that went negative after de-duplication from lowering
            // the session total.
            bytesTotal += Math.Max(0, c.TotalBytes);
            countTotal += Math.Max(0, c.TotalCount);
        }
        // The scan workers count these up as they go. Overwriting them here makes the final
        // progress event show the same totals as the result.
        Interlocked.Exchange(ref session.BytesFound, bytesTotal);
        Interlocked.Exchange(ref session.ItemsFound, countTotal);

        session.Results = new CleanResults
        {
            AnalysisId = session.Id,
            CompletedUtc = DateTime.UtcNow,
            TotalBytes = bytesTotal,
            TotalCount = countTotal,
            Categories = session.Categories.Select(ToResult).ToArray()
        };
    }

    /// <summary>Builds the result for one category. Even an empty category is returned.</summary>
    public static CleanCategoryResult ToResult(CategoryState cat)
    {
        var rule = cat.Rule;
        return new CleanCategoryResult
        {
            Id = rule.Id,
            Name = rule.Name,
            Group = rule.Group,
            RiskTier = rule.RiskTier,
            Bytes = Math.Max(0, cat.TotalBytes),
            Count = Math.Max(0, cat.TotalCount),
            Confidence = cat.WeightedConfidence(),

            Items = cat.Items.Take(FirstPageSize).Select(i => i.ToDto(rule.Id)).ToArray(),
            HasMore = cat.Items.Count > FirstPageSize,

            // Elevation is needed when the category requires it or any of its items does.
            RequiresElevation = cat.RequiresElevation || cat.Items.Any(i => i.NeedsElevation),
            SkippedReason = cat.SkippedReason
        };
    }
}
