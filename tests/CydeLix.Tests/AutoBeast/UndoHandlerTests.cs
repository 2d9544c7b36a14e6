/*
 * Feeds AutoBeastUndoHandler one run's undo steps against a fake system probe and a fake process
 * runner. The handler should put the changes back in reverse order: hibernation, registry values,
 * Storage Sense values and a cycled service are restored. The irreversible tool step is passed
 * over without an attempt. The failing cleanup command is counted and reported, and the remaining
 * steps still run after it.
 */
using CydeLix.Core;
using CydeLix.Core.Safety;
using CydeLix.Engines.AutoBeast.Execution;
using CydeLix.Engines.AutoBeast.Platform;
using CydeLix.Stubs.AutoBeast;

namespace CydeLix.Tests.AutoBeast;

public class UndoHandlerTests
{
    private const string StorageSense = @"HKCU\Software\Microsoft\Windows\CurrentVersion\StorageSense\Parameters\StoragePolicy";

    [Fact]
    public async Task A_runs_system_changes_are_put_back_in_reverse_and_irreversible_steps_passed_over()
    {
        // The fake starts in the state the run left behind: FontCache stopped and the registry
        // holding the changed values.
        var probe = new FakeSystemProbe();
        probe.Services["FontCache"] = false;
        probe.RegistryWrite(@"HKCU\Software\Test", "Changed", 9, "DWord");
        probe.RegistryWrite(@"HKCU\Software\Test", "Added", 1, "DWord");
        probe.RegistryWrite(StorageSense, "01", 1, "DWord");
        probe.RegistryWrite(StorageSense, "2048", 7, "DWord");
        var runner = new FakeProcessRunner();
        runner.Tools["powercfg.exe"] = _ => new ProcessResult(0, "");
        // cleanup.exe exits with 2, so its undo step fails and the handler reports that as
        // LastError.
        runner.Tools["cleanup.exe"] = _ => new ProcessResult(2, "refused");
        var handler = new AutoBeastUndoHandler(AppServices.CreateForTests(), probe, runner);
        // Order matters: the handler walks these from last to first, which is why cleanup.exe
        // heads runner.Calls and powercfg comes after it.
        UndoStep[] steps =
        [
            new("autobeast", "hibernate.off", "hibernate", "reduced", "40"),
            new("autobeast", "registry.write", @"HKCU\Software\Test::Changed", "5", "DWord"),
            new("autobeast", "registry.write", @"HKCU\Software\Test::Added", "", "missing"),
            new("autobeast", "storageSense.enabled", "storageSense", null, """{"01":"0","2048":null}"""),
            new("autobeast", "service.cycled", "FontCache"),
            new("autobeast", "tool.irreversible", "windows.webcache"),
            new("autobeast", "command.undo", "cleanup.exe", "/restore"),
        ];
        var entry = new UndoEntry { Id = "u1", Kind = UndoKind.AutoBeast, Description = "run" };

        var result = await handler.HandleAsync(entry, steps, null, CancellationToken.None);

        // Of seven steps, the irreversible one is skipped, leaving 6 attempted; the failed cleanup
        // leaves 5 reverted.
        Assert.Equal((6, 5), (result.Attempted, result.Reverted));
        Assert.Contains("exit code 2", result.LastError);
        // The hibernate step replays as three powercfg calls, in this order: turn on, set the
        // type, set the size.
        Assert.Equal(["cleanup.exe /restore", "powercfg.exe /hibernate on", "powercfg.exe /hibernate /type reduced", "powercfg.exe /hibernate /size 40"], runner.Calls);
        Assert.Equal(5, probe.RegistryRead(@"HKCU\Software\Test", "Changed"));
        // A step whose prior kind is "missing" deletes the value rather than writing an old one
        // back.
        Assert.Null(probe.RegistryRead(@"HKCU\Software\Test", "Added"));
        // The JSON map restores "01" to 0 and removes "2048", whose prior value is null.
        Assert.Equal((0, (object?)null), (probe.RegistryRead(StorageSense, "01"), probe.RegistryRead(StorageSense, "2048")));
        Assert.True(probe.Service("FontCache")!.Running);
    }
}
