/*
 * These tests drive the memory module through the router, with Safety registered first. They cover
 * clamping and saving the guard settings, finding which driver files carry a pool tag, listing
 * crash minidumps, which optimize commands need elevation, and undo entries that Safety passes to
 * the memory handler. Tests that need the SystemRoot variable change it only inside
 * WithSystemRoot, which puts the old value back afterwards.
 */
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Jobs;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Engines.Memory;
using CydeLix.Engines.Safety;

namespace CydeLix.Tests.Memory;

/// <summary>
/// The module wired the way Program.Main wires it: Safety first (it supplies the undo journal),
/// then memory, both registered on the router. The tests that point SystemRoot at a scratch
/// folder run alone (ProcessEnvironmentCollection).
/// </summary>
[Collection(nameof(ProcessEnvironmentCollection))]
public class MemoryModuleTests
{
    /// <summary>
    /// Passing in services built on an existing root lets a test start again over the same saved
    /// files.
    /// </summary>
    private static AppServices Start(AppServices? services = null)
    {
        services ??= AppServices.CreateForTests();
        new SafetyModule(services).Register(services.Router);
        new MemoryModule(services).Register(services.Router);
        return services;
    }

    /// <summary>
    /// build fills a fresh scratch tree before SystemRoot points at it. The finally restores the
    /// previous value even when run throws.
    /// </summary>
    private static async Task WithSystemRoot(Action<string> build, Func<Task> run)
    {
        var root = Path.Combine(Path.GetTempPath(), "CydeLixMemoryTests", Guid.NewGuid().ToString("N"));
        build(root);
        var saved = Environment.GetEnvironmentVariable("SystemRoot");
        Environment.SetEnvironmentVariable("SystemRoot", root);
        try { await run(); }
        finally { Environment.SetEnvironmentVariable("SystemRoot", saved); }
    }

    [Fact]
    public async Task Guard_settings_are_clamped_saved_and_read_by_the_next_start_and_a_bad_value_is_refused()
    {
        var services = Start();
        // An intervalSec of 0 is clamped up to 2 and freeBelowMb 300 is kept. StandbyAboveMb,
        // which is not given, keeps 1024.
        var saved = await services.Router.InvokeAsync<MemorySettings>("memory.settings.set",
            new { standbyGuard = new { enabled = true, intervalSec = 0, freeBelowMb = 300 } });
        Assert.Equal((true, 2, 300, 1024), (saved!.StandbyGuard.Enabled, saved.StandbyGuard.IntervalSec, saved.StandbyGuard.FreeBelowMb, saved.StandbyGuard.StandbyAboveMb));

        // A string where a number belongs is refused with InvalidParams, and it leaves the saved
        // settings as they were.
        var bad = await Assert.ThrowsAsync<RpcException>(() => services.Router.InvokeAsync<MemorySettings>("memory.settings.set",
            new { standbyGuard = new { intervalSec = "often" } }));
        Assert.Equal(RpcErrorCodes.InvalidParams, bad.Code);

        // Fresh services on the same root stand for a restart, which must read back exactly what
        // was saved.
        var restarted = Start(AppServices.CreateForTests(services.Paths.Root));
        Assert.Equal(saved, await restarted.Router.InvokeAsync<MemorySettings>("memory.settings.get"));
        Assert.Contains(services.Audit.All(), e => e.Action == "memory.settings.set" && e.Outcome == AuditOutcome.Success);
    }

    [Fact]
    public async Task Pool_tag_owners_are_the_drivers_that_carry_the_tag_with_the_known_owner_first()
    {
        var services = Start();
        PoolTagOwners? owners = null;
        await WithSystemRoot(root =>
        {
            // The four files test one case each. The tag straddles a chunk boundary in aaa.sys,
            // tcpip.sys holds the tag, other.sys holds a different tag, and notes.txt is not a
            // .sys file.
            var drivers = Directory.CreateDirectory(Path.Combine(root, "System32", "drivers")).FullName;
            // The tag straddles the 1 MB read boundary in one file.
            var big = new byte[(1 << 20) + 8];
            "TcpE"u8.CopyTo(big.AsSpan((1 << 20) - 2));
            File.WriteAllBytes(Path.Combine(drivers, "aaa.sys"), big);
            File.WriteAllBytes(Path.Combine(drivers, "tcpip.sys"), [1, 2, .. "TcpE"u8, 3]);
            File.WriteAllBytes(Path.Combine(drivers, "other.sys"), "TcpX"u8.ToArray());
            File.WriteAllBytes(Path.Combine(drivers, "notes.txt"), "TcpE"u8.ToArray());
        }, async () => owners = await services.Router.InvokeAsync<PoolTagOwners>("memory.poolTagOwners", new { tag = "TcpE" }));

        // tcpip.sys ranks first as the tag's known owner, then aaa.sys, whose split tag was still
        // found. other.sys is not a candidate.
        Assert.Equal(["tcpip.sys", "aaa.sys"], owners!.Candidates.Select(c => c.File));
        // Three .sys files were read; notes.txt was never examined.
        Assert.Equal(3, owners.FilesExamined);
        // "Toolong" is longer than a four-character pool tag, so it is refused.
        var bad = await Assert.ThrowsAsync<RpcException>(() => services.Router.InvokeAsync<PoolTagOwners>("memory.poolTagOwners", new { tag = "Toolong" }));
        Assert.Equal(RpcErrorCodes.InvalidParams, bad.Code);
    }

    [Fact]
    public async Task Diagnostics_list_the_minidumps_newest_first_and_note_the_logs_it_could_not_read()
    {
        var services = Start();
        MemoryDiagnostics? diagnostics = null;
        await WithSystemRoot(root =>
        {
            var dir = Directory.CreateDirectory(Path.Combine(root, "Minidump")).FullName;
            // The two .dmp files are 9 days and 1 day old. readme.txt is not a dump and must be
            // left out.
            foreach (var (name, daysAgo) in new[] { ("old.dmp", 9), ("new.dmp", 1), ("readme.txt", 0) })
            {
                var path = Path.Combine(dir, name);
                File.WriteAllText(path, name);
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysAgo));
            }
        }, async () => diagnostics = await services.Router.InvokeAsync<MemoryDiagnostics>("memory.diagnostics"));

        Assert.Equal(["new.dmp", "old.dmp"], diagnostics!.Minidumps.Select(d => Path.GetFileName(d.Path)));
        // The event logs can't be read here, so the diagnostics carry notes saying so instead of
        // failing.
        Assert.NotEmpty(diagnostics.Notes);
    }

    /// <summary>
    /// purgeStandby and flushFileCache fail with NeedsElevation when not elevated. emptyWorkingSets
    /// runs either way, and its audit outcome follows its Ok flag.
    /// </summary>
    [Theory]
    [InlineData("purgeStandby", true)]
    [InlineData("flushFileCache", true)]
    [InlineData("emptyWorkingSets", false)]
    public async Task Only_the_working_set_trim_runs_without_elevation(string command, bool needsElevation)
    {
        var services = Start();
        var call = services.Router.InvokeAsync<MemoryOptimizeResult>("memory.optimize", new { command });
        if (needsElevation)
            Assert.Equal(RpcErrorCodes.NeedsElevation, (await Assert.ThrowsAsync<RpcException>(() => call)).Code);
        else
        {
            var ok = (await call)!.Ok;
            Assert.Contains(services.Audit.All(), e => e.Action == "memory.optimize" && e.Target == "EmptyWorkingSets"
                && e.Outcome == (ok ? AuditOutcome.Success : AuditOutcome.Failure));
        }
    }

    [Theory]
    [InlineData("registry.restore", "CrashControl|CrashDumpEnabled", "dword:7", false)]
    [InlineData("process.memoryPriority", "4242", "5", true)]
    public async Task Memory_undo_entries_reach_the_memory_handler_which_asks_elevation_only_for_system_changes(
        string action, string target, string previous, bool runs)
    {
        var services = Start();
        // A memory undo step holds an action, a target, the previous value, and a process
        // identity, here "app.exe|1". Undo is set because Safety was registered.
        var entry = await services.Undo!.RecordAsync(UndoKind.Memory, "A memory change",
            [new UndoStep("memory", action, target, previous, "app.exe|1")]);

        var handle = await services.Router.InvokeAsync<JobHandle>("safety.undo.apply", new { id = entry.Id });
        var result = await services.Jobs.WaitAsync(handle!.JobId);

        // registry.restore touches system settings, so it fails with NeedsElevation, recorded as a
        // string code, and leaves no memory.undo audit entry. process.memoryPriority runs.
        Assert.Equal(runs, result.Errors.Count == 0);
        Assert.Equal(runs, services.Audit.All().Any(e => e.Action == "memory.undo"));
        if (!runs) Assert.Equal(RpcErrorCodes.NeedsElevation.ToString(), Assert.Single(result.Errors).Code);
    }
}
