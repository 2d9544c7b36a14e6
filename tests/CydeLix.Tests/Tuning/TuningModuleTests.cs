using System.Text.Json;
using CydeLix.Core;
using CydeLix.Core.Jobs;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Engines.Safety;
using CydeLix.Engines.Tuning;
using CydeLix.Engines.Tuning.Gaming;
using CydeLix.Engines.Tuning.Optimize;
using CydeLix.Stubs.Tuning;

namespace CydeLix.Tests.Tuning;

public sealed class TuningModuleTests
{
    /// <summary>
    /// Without services, this builds a fresh set with Safety registered, because boosts journal to
    /// its undo list. Passing the same services and fakes stands for the app starting again over
    /// the same state.
    /// </summary>
    private static (AppServices Services, TuningModule Module, FakeSystemTweaks Tweaks, FakeDriveTools Drives) Start(
        AppServices? services = null, FakeSystemTweaks? tweaks = null, FakeDriveTools? drives = null)
    {
        if (services is null)
        {
            services = AppServices.CreateForTests();
            new SafetyModule(services).Register(services.Router);
        }
        tweaks ??= new FakeSystemTweaks();
        drives ??= new FakeDriveTools();
        // The drive fake fills both drive seams.
        var module = new TuningModule(services, tweaks, drives, drives);
        module.Register(services.Router);
        return (services, module, tweaks, drives);
    }

    /// <summary>
    /// The presence of this file marks a boost that is still applied.
    /// </summary>
    private static string Marker(AppServices s) => Path.Combine(s.Paths.Root, TuningModule.ActiveBoostFileName);

    [Fact]
    public async Task Profiles_are_saved_listed_and_deleted_and_a_built_in_is_reset()
    {
        var (services, _, _, _) = Start();
        var router = services.Router;

        var saved = await router.InvokeAsync<GameProfile>("gaming.saveProfile",
            new { name = "Raid night", suspendList = new[] { "Dropbox.exe", "explorer", "" } });
        Assert.StartsWith("gp-", saved!.Id);
        Assert.Equal(["Dropbox"], saved.SuspendList);
        // Saving under a built-in id renames that built-in in place.
        await router.InvokeAsync<GameProfile>("gaming.saveProfile", new { id = "balanced", name = "Balanced (mine)" });

        var listed = await router.InvokeAsync<GameProfile[]>("gaming.profiles");
        // The built-ins keep their fixed order ahead of saved profiles.
        Assert.Equal(["competitive", "balanced", "streaming", saved.Id], listed!.Select(p => p.Id));
        Assert.Equal("Balanced (mine)", listed[1].Name);

        await router.InvokeAsync<object>("gaming.deleteProfile", new { id = saved.Id });
        // Deleting a built-in resets it to its default instead of removing it.
        await router.InvokeAsync<object>("gaming.deleteProfile", new { id = "balanced" });
        listed = await router.InvokeAsync<GameProfile[]>("gaming.profiles");
        Assert.Equal(["Competitive", "Balanced", "Streaming"], listed!.Select(p => p.Name));
        // A saved profile, once deleted, is NotFound.
        var missing = await Assert.ThrowsAsync<RpcException>(() => router.InvokeAsync<object>("gaming.deleteProfile", new { id = saved.Id }));
        Assert.Equal(RpcErrorCodes.NotFound, missing.Code);
    }

    [Fact]
    public async Task A_boost_applies_the_profile_journals_it_and_ending_it_reverses_everything()
    {
        var (services, module, tweaks, _) = Start();
        tweaks.AddProcess(100, "OneDrive");
        tweaks.AddProcess(101, "Discord");

        // Competitive suspends both background processes, turns toasts off and holds one timer
        // period.
        var state = await services.Router.InvokeAsync<BoostState>("gaming.boost", new { profileId = "competitive" });

        Assert.True(state!.Active);
        Assert.Equal(PowerCfg.HighPerformance, tweaks.ActiveScheme);
        Assert.True(tweaks.IsSuspended(100) && tweaks.IsSuspended(101));
        Assert.Equal(0, tweaks.ToastsEnabled);
        Assert.Equal(1, tweaks.TimerPeriods);
        // One journal entry covers the whole boost.
        var entry = Assert.Single(await services.Undo!.ListAsync());
        Assert.Equal(UndoKind.Gaming, entry.Kind);
        Assert.True(File.Exists(Marker(services)));
        Assert.True(module.Boost.IsActive);

        // Ending the boost returns every setting to its state before the boost, deletes the marker
        // and pushes gaming.state.
        var ended = await services.Router.InvokeAsync<BoostState>("gaming.endBoost");

        Assert.False(ended!.Active);
        Assert.Equal(PowerCfg.Balanced, tweaks.ActiveScheme);
        Assert.False(tweaks.IsSuspended(100) || tweaks.IsSuspended(101));
        Assert.Equal(1, tweaks.ToastsEnabled);
        Assert.Equal(0, tweaks.TimerPeriods);
        Assert.False(File.Exists(Marker(services)));
        Assert.Contains(((RecordingEventSink)services.Router.Sink).Events, e => e.Item1 == "gaming.state");
    }

    [Fact]
    public async Task Undo_of_a_boost_whose_process_is_gone_replays_the_journal()
    {
        var (services, _, tweaks, drives) = Start();
        tweaks.AddProcess(100, "OneDrive");
        await services.Router.InvokeAsync<BoostState>("gaming.boost", new { profileId = "balanced" });
        var entry = Assert.Single(await services.Undo!.ListAsync());

        // A new process of the app: the boost engine that started the session is gone.
        Start(services, tweaks, drives);
        var job = await services.Router.InvokeAsync<JobHandle>("safety.undo.apply", new { id = entry.Id });
        await services.Jobs.WaitAsync(job!.JobId);

        Assert.Equal(PowerCfg.Balanced, tweaks.ActiveScheme);
        Assert.False(tweaks.IsSuspended(100));
        Assert.False(File.Exists(Marker(services)));
    }

    [Fact]
    public async Task Start_recovers_a_boost_an_unexpected_exit_left_applied()
    {
        var (services, _, tweaks, drives) = Start();
        tweaks.AddProcess(100, "OneDrive");
        await services.Router.InvokeAsync<BoostState>("gaming.boost", new { profileId = "streaming" });
        Assert.True(File.Exists(Marker(services)));

        var (_, restarted, _, _) = Start(services, tweaks, drives);
        using var stop = new CancellationTokenSource();
        // The assertions run right after StartAsync returns, so recovery must be done by then.
        await restarted.StartAsync(stop.Token);
        stop.Cancel();

        Assert.Equal(PowerCfg.Balanced, tweaks.ActiveScheme);
        Assert.False(tweaks.IsSuspended(100));
        Assert.False(File.Exists(Marker(services)));
        // Recovery marks the journal entry as reverted.
        Assert.True(Assert.Single(await services.Undo!.ListAsync()).Reverted);
    }

    [Fact]
    public async Task A_boost_with_an_unknown_profile_is_refused_and_changes_nothing()
    {
        var (services, _, tweaks, _) = Start();
        // The request is refused before anything is applied, so the scheme and the undo list stay
        // untouched.
        var ex = await Assert.ThrowsAsync<RpcException>(() => services.Router.InvokeAsync<BoostState>("gaming.boost", new { profileId = "nope" }));
        Assert.Equal(RpcErrorCodes.NotFound, ex.Code);
        Assert.Equal(PowerCfg.Balanced, tweaks.ActiveScheme);
        Assert.Empty(await services.Undo!.ListAsync());
    }

    [Fact]
    public async Task Volumes_are_listed_with_trim_state_and_optimizing_needs_elevation()
    {
        var (services, _, _, drives) = Start();
        drives.Volumes.Add(new FakeDriveTools.Volume { Letter = "C", Kind = DriveKind.Ssd });
        drives.Volumes.Add(new FakeDriveTools.Volume { Letter = "D", Kind = DriveKind.Hdd, FileSystem = "NTFS", Fragmentation = 30 });
        // Trim is off for the machine; C is an SSD and D a 30% fragmented HDD.
        drives.TrimDisabled = true;

        // With analyze = false, C gets Trim and D is advised Analyze rather than Defrag.
        var volumes = await services.Router.InvokeAsync<VolumeInfo[]>("optimize.volumes", new { analyze = false });

        Assert.Equal(["C", "D"], volumes!.Select(v => v.Letter));
        Assert.True(volumes[0].TrimSupported);
        Assert.False(volumes[0].TrimEnabled);
        Assert.Equal(OptimizeRecommendation.Trim, volumes[0].Recommendation);
        Assert.Equal(OptimizeRecommendation.Analyze, volumes[1].Recommendation);
        // Not elevated here, as on a standard account: the run is refused before anything starts.
        var ex = await Assert.ThrowsAsync<RpcException>(() => services.Router.InvokeAsync<JobHandle>("optimize.run", new { letter = "D", mode = "defrag" }));
        Assert.Equal(RpcErrorCodes.NeedsElevation, ex.Code);
    }

    [Fact]
    public async Task A_defrag_runs_as_a_job_and_its_report_is_parsed()
    {
        var services = AppServices.CreateForTests();
        var drives = new FakeDriveTools();
        drives.Volumes.Add(new FakeDriveTools.Volume { Letter = "D", Kind = DriveKind.Hdd, Fragmentation = 27 });
        // Built directly with elevation forced on, which gets past the router's NeedsElevation
        // refusal.
        var optimize = new OptimizeService(services, drives, drives, isElevated: () => true);

        // "d:" reaches defrag.exe as "D:".
        var job = await optimize.RunAsync(new OptimizeRequest("d:", OptimizeMode.Defrag), default);
        var result = await services.Jobs.WaitAsync(job.JobId);

        Assert.Equal(1, result.Succeeded);
        var report = Assert.IsType<OptimizeResult>(result.Data);
        Assert.Equal((27d, 0d), (report.FragmentationBefore, report.FragmentationAfter));
        Assert.Contains(drives.Commands, c => c == "defrag.exe D: /D /U");
        // The listing reflects the run: a last-optimized time and 0% fragmentation.
        var after = (await optimize.VolumesAsync(false, default)).Single();
        Assert.NotNull(after.LastOptimizedUtc);
        Assert.Equal(0, after.FragmentationPercent);
    }
}

/// <summary>Points the user's local application data folder at a temp folder for its tests.</summary>
[Collection(nameof(ProcessEnvironmentCollection))]
public sealed class ShaderCacheTests
{
    [Fact]
    public async Task Shader_caches_are_listed_with_sizes_and_cleared_as_a_job()
    {
        var local = Path.Combine(Path.GetTempPath(), "CydeLixTests", Guid.NewGuid().ToString("N"));
        var nvidia = Path.Combine(local, "NVIDIA", "DXCache");
        Directory.CreateDirectory(Path.Combine(nvidia, "sub"));
        File.WriteAllBytes(Path.Combine(nvidia, "a.bin"), new byte[1000]);
        File.WriteAllBytes(Path.Combine(nvidia, "sub", "b.bin"), new byte[500]);
        Directory.CreateDirectory(Path.Combine(local, "D3DSCache"));
        File.WriteAllBytes(Path.Combine(local, "D3DSCache", "c.bin"), new byte[200]);
        // On Linux and macOS, .NET takes the local application data folder from XDG_DATA_HOME. The
        // process environment is shared, and the collection keeps tests from changing it at the
        // same time.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
        try
        {
            var services = AppServices.CreateForTests();
            new TuningModule(services, new FakeSystemTweaks()).Register(services.Router);

            var caches = await services.Router.InvokeAsync<ShaderCache[]>("gaming.shaderCaches");
            // NVIDIA holds 1000 + 500 bytes over 2 files, the subfolder counted; D3D holds 200
            // bytes in 1 file.
            Assert.Equal([("nvidia-dx", 1500L, 2), ("d3d", 200L, 1)], caches!.Select(c => (c.Id, c.Bytes, c.FileCount)));

            var job = await services.Router.InvokeAsync<JobHandle>("gaming.clearShaderCaches", new { ids = new[] { "nvidia-dx" } });
            var result = await services.Jobs.WaitAsync(job!.JobId);

            Assert.Equal(1500, result.BytesReclaimed);
            // Its contents go, subfolder included, while the cache folder itself stays.
            Assert.Empty(Directory.EnumerateFileSystemEntries(nvidia));
            Assert.True(File.Exists(Path.Combine(local, "D3DSCache", "c.bin")));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
    }
}
