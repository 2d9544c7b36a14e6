/*
 * Exercises the undo journal through direct calls and RPC. Entries are recorded with RecordAsync
 * and applied through safety.undo.apply, which returns a job that is awaited on the job service.
 * The results are then read back through safety.undo.list, a second journal opened on the same
 * file, or ListAsync. Each test builds fresh services with Start and registers any handler or
 * expiry probe it needs before recording.
 */
using CydeLix.Core.Jobs;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Engines.Safety;
using static CydeLix.Tests.Safety.SafetyTestKit;

namespace CydeLix.Tests.Safety;

public class UndoTests
{
    [Fact]
    public async Task Apply_routes_an_entry_to_the_handler_of_its_kind_once()
    {
        var (services, _) = Start();
        var seen = new List<(UndoEntry Entry, IReadOnlyList<UndoStep> Steps)>();
        // The handler captures what it receives and reports every step as undone, so the test can
        // check that the recorded entry and its steps reach it unchanged.
        services.Undo!.RegisterHandler(UndoKind.Service, (entry, steps, _, _) =>
        {
            seen.Add((entry, steps));
            return Task.FromResult(UndoHandlerResult.All(steps.Count));
        });
        var recorded = await services.Undo.RecordAsync(UndoKind.Service, "Spooler set to manual",
            [new UndoStep("startup", "service.startType", "Spooler", "auto")]);

        var handle = await services.Router.InvokeAsync<JobHandle>("safety.undo.apply", new { id = recorded.Id });
        Assert.Equal(1, (await services.Jobs.WaitAsync(handle!.JobId)).Succeeded);

        var (entry, steps) = Assert.Single(seen);
        Assert.Equal((recorded.Id, "Spooler"), (entry.Id, steps[0].Target));
        Assert.True(Assert.Single((await services.Router.InvokeAsync<IReadOnlyList<UndoEntry>>("safety.undo.list"))!).Reverted);
        // A second apply on an entry that is already reverted is refused with InvalidParams rather
        // than running the handler again.
        var again = await Assert.ThrowsAsync<RpcException>(() =>
            services.Router.InvokeAsync<JobHandle>("safety.undo.apply", new { id = recorded.Id }));
        Assert.Equal(RpcErrorCodes.InvalidParams, again.Code);
    }

    [Fact]
    public async Task An_entry_without_a_handler_restores_its_vault_batch()
    {
        var (services, _) = Start();
        var file = Write(TempDir(), "cache.bin", "data");
        await services.Quarantine!.QuarantineAsync(file, QuarantineSource.Cleaner, batchId: "job-1");
        // Clean has no handler and no steps here, so the entry's item count of 1 comes from the
        // file quarantined under batch job-1, and applying the entry restores that file's content.
        var recorded = await services.Undo!.RecordAsync(UndoKind.Clean, "Cleaned 1 item", [], quarantineBatchId: "job-1");
        Assert.Equal(1, recorded.ItemCount);

        var handle = await services.Router.InvokeAsync<JobHandle>("safety.undo.apply", new { id = recorded.Id });

        Assert.Equal(1, (await services.Jobs.WaitAsync(handle!.JobId)).Succeeded);
        Assert.Equal("data", File.ReadAllText(file));
    }

    [Fact]
    public async Task A_partial_undo_stays_open_with_its_progress_across_a_restart()
    {
        var (services, _) = Start();
        // The handler's result gives the job one success and one failure, as checked below, so the
        // entry stays open instead of being marked reverted.
        services.Undo!.RegisterHandler(UndoKind.Settings, (_, _, _, _) =>
            Task.FromResult(new UndoHandlerResult(2, 1, "The key is locked")));
        var recorded = await services.Undo.RecordAsync(UndoKind.Settings, "Two tweaks",
            [new UndoStep("tuning", "registry", "a"), new UndoStep("tuning", "registry", "b")]);

        var handle = await services.Router.InvokeAsync<JobHandle>("safety.undo.apply", new { id = recorded.Id });
        var result = await services.Jobs.WaitAsync(handle!.JobId);
        Assert.Equal((1, 1), (result.Succeeded, result.Failed));

        // A second journal over the same file stands for a restart, so the partial count and the
        // last error must have been written to disk.
        var reopened = new UndoJournal(services.Paths.Journal, null, null);
        var entry = reopened.Get(recorded.Id)!;
        Assert.Equal((false, 1, "The key is locked"), (entry.Reverted, entry.PartialRevertedCount, entry.LastError));
        // MarkRevertedAsync returns true only for the call that closes the entry; the repeat
        // returns false.
        Assert.True(await reopened.MarkRevertedAsync(recorded.Id, "ended elsewhere"));
        Assert.False(await reopened.MarkRevertedAsync(recorded.Id, "twice"));
        Assert.True(reopened.Get(recorded.Id)!.Reverted);
    }

    [Fact]
    public async Task An_expiry_probe_marks_entries_that_can_no_longer_be_undone()
    {
        var (services, _) = Start();
        // The probe gives a reason only for target 42, so ListAsync marks that entry not
        // reversible with the reason as its LastError and leaves the entry for 7 reversible.
        services.Undo!.RegisterExpiryProbe(UndoKind.Monitor, (_, steps) => steps[0].Target == "42" ? "The process has exited." : null);
        var gone = await services.Undo.RecordAsync(UndoKind.Monitor, "Lowered 42", [new UndoStep("monitor", "priority", "42")]);
        await services.Undo.RecordAsync(UndoKind.Monitor, "Lowered 7", [new UndoStep("monitor", "priority", "7")]);

        var list = await services.Undo.ListAsync();

        Assert.Equal(["The process has exited."], list.Where(e => !e.Reversible).Select(e => e.LastError));
        Assert.Equal(gone.Id, list.Single(e => !e.Reversible).Id);
    }
}
