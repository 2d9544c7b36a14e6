/*
 * Exercises the cleaner's RPC calls against an in-memory registry, an in-memory Recycle Bin and a
 * real temp folder. The calls covered are listing categories, analysing, paging items, previewing,
 * and executing either permanently or by quarantine, followed by undo. Each test builds its own
 * services and registers Safety before Cleaner. Analysis finishes in the background, so
 * AnalyzeAsync polls the recording event sink for the matching completion event before most tests
 * go on.
 */
using System.Text.Json;
using CydeLix.Core;
using CydeLix.Core.Ignore;
using CydeLix.Core.Jobs;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Cleaner;
using CydeLix.Engines.Cleaner.Rules;
using CydeLix.Engines.Safety;
using CydeLix.Stubs.Cleaner;

namespace CydeLix.Tests.Cleaner;

public sealed class CleanerModuleTests : IDisposable
{
    /// <summary>
    /// An uninstall entry whose install location is not on disk, which the analysis is expected to
    /// report under registry leftovers.
    /// </summary>
    private const string GoneKey = @"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\GoneApp";
    /// <summary>
    /// The three categories most tests analyse and select: user temp, registry leftovers and the
    /// Recycle Bin.
    /// </summary>
    private static readonly string[] Picked = ["windows.temp.user", "leftovers.registry", "recyclebin"];

    private readonly AppServices _services = AppServices.CreateForTests();
    private readonly MemoryRegistry _registry = new();
    private readonly MemoryRecycleBin _bin = new();
    // Rule templates are Windows paths ('/' becomes '\'), so %TEMP% maps to a bare folder name,
    // which has no separator to turn: a real folder under the test's working directory.
    private readonly string _temp = "cleaner-temp-" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Seeds one 4096-byte temp file, the orphaned uninstall key with its display name and
    /// location, and a C: bin holding 1000 bytes.
    /// </summary>
    public CleanerModuleTests()
    {
        Directory.CreateDirectory(_temp);
        File.WriteAllBytes(Path.Combine(_temp, "old.tmp"), new byte[4096]);
        _registry.Set(GoneKey, "DisplayName", "Gone App");
        _registry.Set(GoneKey, "InstallLocation", @"C:\Program Files\Gone App");
        _bin.Put(@"C:\", 1000, 3);
        var env = CleanerTestKit.Environment(_temp, _bin, _registry);
        // As Program.Main does: Safety first, so the vault and the undo journal are there.
        new SafetyModule(_services).Register(_services.Router);
        new CleanerModule(_services, env).Register(_services.Router);
    }

    public void Dispose()
    {
        // The folder is unique to each test; an IOException leaves it behind rather than failing
        // the test.
        try { Directory.Delete(_temp, recursive: true); } catch (IOException) { }
    }

    private RpcRouter Router => _services.Router;

    /// <summary>
    /// Polls up to 500 times, 20 ms apart, or about 10 seconds, for a cleaner.complete event
    /// carrying this analysis id; any cleaner.error event fails the test at once.
    /// </summary>
    private async Task<string> AnalyzeAsync()
    {
        var handle = await Router.InvokeAsync<AnalyzeHandle>("cleaner.analyze", new { categoryIds = Picked });
        var sink = (RecordingEventSink)Router.Sink;
        for (var i = 0; i < 500; i++)
        {
            if (sink.Events.Any(e => e.Item1 == "cleaner.complete" && e.Item2 is CleanResults r && r.AnalysisId == handle!.AnalysisId))
                return handle!.AnalysisId;
            Assert.DoesNotContain(sink.Events, e => e.Item1 == "cleaner.error");
            await Task.Delay(20);
        }
        throw new TimeoutException("The analysis did not complete.");
    }

    [Fact]
    public async Task Categories_list_the_catalogue_less_ignored_ones_and_hold_back_what_needs_elevation()
    {
        ((IgnoreList)_services.Ignore).Add(new IgnoreAddRequest { Kind = IgnoreKind.Item, Namespace = IgnoreNamespace.Cleaner, Value = "windows.iconcache" });

        // The catalogue minus the one ignored category: an ignore item in the Cleaner namespace
        // hides it from the listing.
        var categories = await Router.InvokeAsync<CleanCategory[]>("cleaner.categories");

        Assert.Equal(CleanRules.Catalog.Count - 1, categories!.Length);
        Assert.DoesNotContain(categories, c => c.Id == "windows.iconcache");
        // A category that needs elevation is still listed but off by default, while user temp is
        // on by default.
        var system = categories.Single(c => c.Id == "windows.temp.system");
        Assert.True(system.RequiresElevation);
        Assert.False(system.DefaultEnabled);
        Assert.True(categories.Single(c => c.Id == "windows.temp.user").DefaultEnabled);
    }

    [Fact]
    public async Task Analysis_finds_old_temp_files_orphaned_uninstall_entries_and_a_full_bin()
    {
        // The total is 4096 temp bytes plus 1000 bin bytes; the registry leftover adds an item but
        // no bytes to the total.
        var id = await AnalyzeAsync();

        var results = await Router.InvokeAsync<CleanResults>("cleaner.results", new { analysisId = id });
        var byId = results!.Categories.ToDictionary(c => c.Id);
        Assert.Equal(4096, byId["windows.temp.user"].Bytes);
        Assert.Equal(GoneKey, Assert.Single(byId["leftovers.registry"].Items).Path);
        Assert.Contains("Gone App", byId["leftovers.registry"].Items[0].Reason);
        Assert.Equal(1000, byId["recyclebin"].Bytes);
        Assert.Equal(4096 + 1000, results.TotalBytes);
        // Progress events are raised while the analysis runs.
        Assert.Contains(((RecordingEventSink)Router.Sink).Events, e => e.Item1 == "cleaner.progress");
    }

    [Fact]
    public async Task Items_page_through_a_category_and_preview_totals_a_selection()
    {
        // Four more 100-byte files give the user temp category five items in all.
        for (var i = 0; i < 4; i++) File.WriteAllBytes(Path.Combine(_temp, $"more{i}.tmp"), new byte[100]);
        var id = await AnalyzeAsync();

        // Offset 3 with limit 10 returns only the last 2 of 5 items, while Total still counts all
        // five.
        var page = await Router.InvokeAsync<CleanItemsPage>("cleaner.items",
            new { analysisId = id, categoryId = "windows.temp.user", offset = 3, limit = 10 });
        Assert.Equal(5, page!.Total);
        Assert.Equal(2, page.Items.Count);

        // Excluding one 100-byte item takes it off both totals: 4096 + 400 - 100 temp bytes, plus
        // 1000 bin bytes that are not quarantine-eligible, and the bin brings a Recycle Bin
        // warning.
        var preview = await Router.InvokeAsync<ImpactPreview>("cleaner.preview",
            new { analysisId = id, selection = new { categoryIds = Picked, excludeItemIds = new[] { page.Items[0].Id } } });
        Assert.Equal(4096 + 400 - 100 + 1000, preview!.Bytes);
        Assert.Equal(4096 + 400 - 100, preview.QuarantineEligibleBytes);
        Assert.True(preview.RestorePointRecommended);
        Assert.Contains(preview.Warnings, w => w.Contains("Recycle Bin"));
    }

    [Fact]
    public async Task Execute_without_a_selection_is_refused()
    {
        var id = await AnalyzeAsync();

        // Without a selection nothing is cleaned: the call fails with -32602 and the uninstall key
        // is still there.
        var ex = await Assert.ThrowsAsync<RpcException>(() => Router.InvokeAsync("cleaner.execute",
            JsonSerializer.SerializeToElement(new { analysisId = id })));
        Assert.Equal(-32602, ex.Code);
        Assert.True(_registry.KeyExists(GoneKey));
    }

    [Fact]
    public async Task Execute_deletes_permanently_as_a_job_and_skips_a_file_changed_since_the_analysis()
    {
        // changed.tmp is present when the analysis runs, and its write time is moved forward
        // before execute.
        var changed = Path.Combine(_temp, "changed.tmp");
        File.WriteAllBytes(changed, new byte[10]);
        var id = await AnalyzeAsync();
        // Written "now" on the environment's clock: too young for the rule's 1-day age.
        File.SetLastWriteTimeUtc(changed, DateTime.UtcNow.AddDays(2));

        // quarantine false deletes permanently, so the job result carries no undo id.
        var handle = await Router.InvokeAsync<JobHandle>("cleaner.execute", new
        {
            analysisId = id,
            selection = new { categoryIds = new[] { "windows.temp.user" } },
            options = new { quarantine = false },
        });
        var result = await _services.Jobs.WaitAsync(handle!.JobId);

        Assert.False(File.Exists(Path.Combine(_temp, "old.tmp")));
        Assert.Equal(4096, result.BytesReclaimed);
        // The changed file is skipped with error code "changed" and stays on disk, so only
        // old.tmp's 4096 bytes are reclaimed.
        Assert.Equal("changed", Assert.Single(result.Errors).Code);
        Assert.True(File.Exists(changed));
        Assert.Null(result.UndoId);
    }

    [Fact]
    public async Task Execute_quarantines_files_backs_up_registry_keys_and_undo_brings_both_back()
    {
        var id = await AnalyzeAsync();
        var file = Path.GetFullPath(Path.Combine(_temp, "old.tmp"));

        // With quarantine on, the file goes to the vault, the uninstall key is exported to one
        // .reg file in the journal and then removed, and the bin is emptied.
        var handle = await Router.InvokeAsync<JobHandle>("cleaner.execute", new
        {
            analysisId = id,
            selection = new { categoryIds = Picked },
            options = new { quarantine = true },
        });
        var result = await _services.Jobs.WaitAsync(handle!.JobId);

        Assert.Equal(0, result.Failed);
        Assert.False(File.Exists(file));
        Assert.False(_registry.KeyExists(GoneKey));
        Assert.Single(Directory.GetFiles(_services.Paths.Journal, "*.reg"));
        Assert.Equal(0, _bin.Query().Single().Bytes);
        Assert.Equal(file, Assert.Single((await _services.Quarantine!.ListAsync()).Items).OriginalPath);

        // Applying the run's UndoId is itself a job; once it ends, the uninstall entry and the
        // file are both back.
        var undo = await Router.InvokeAsync<JobHandle>("safety.undo.apply", new { id = result.UndoId });
        var undone = await _services.Jobs.WaitAsync(undo!.JobId);

        Assert.Equal(0, undone.Failed);
        Assert.Equal("Gone App", Assert.Single(_registry.UninstallEntries()).DisplayName);
        Assert.True(File.Exists(file));
    }
}
