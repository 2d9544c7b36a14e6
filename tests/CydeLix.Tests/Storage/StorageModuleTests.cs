/*
 * Runs the storage module end to end on a real temporary tree. ScanAsync writes six files,
 * registers the safety and storage modules, starts storage.scan and then polls the router's
 * recording sink for the storage.complete event carrying that scan id. Tests query summaries,
 * nodes, file lists and history by scan id. They also run delete and archive jobs and check the
 * results on disk, in the pruned scan, in the quarantine vault and through undo.
 */
using System.Text.Json;
using CydeLix.Core;
using CydeLix.Core.Files;
using CydeLix.Core.Jobs;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Storage;
using CydeLix.Engines.Safety;
using CydeLix.Engines.Storage.Drives;
using CydeLix.Stubs.Storage;

namespace CydeLix.Tests.Storage;

public class StorageModuleTests
{
    /// <summary>
    /// A scanned tree of 6300 bytes: big.bin 3000; docs/ a.pdf 1000 + b.txt 600; photos/ p1.jpg 800
    /// + p2.jpg 700; old/ ancient.log 200, last written three years ago.
    /// </summary>
    private sealed class Scanned
    {
        public required AppServices Services { get; init; }
        public required StorageModule Module { get; init; }
        public required string Root { get; init; }
        public required string ScanId { get; init; }
        public RpcRouter Router => Services.Router;
        /// <summary>
        /// P builds a path under the scanned root, matching the full paths that the scan reports.
        /// </summary>
        public string P(params string[] parts) => Path.Combine([Root, .. parts]);
    }

    private static async Task<Scanned> ScanAsync()
    {
        // A new temporary folder on each call, so each test scans its own tree.
        var root = Directory.CreateTempSubdirectory("cydelix-storage-").FullName;
        void Write(string rel, int bytes) =>
            File.WriteAllBytes(Path.Combine(root, rel), new byte[bytes]);
        Directory.CreateDirectory(Path.Combine(root, "docs"));
        Directory.CreateDirectory(Path.Combine(root, "photos"));
        Directory.CreateDirectory(Path.Combine(root, "old"));
        Write("big.bin", 3000);
        Write("docs/a.pdf", 1000);
        Write("docs/b.txt", 600);
        Write("photos/p1.jpg", 800);
        Write("photos/p2.jpg", 700);
        Write("old/ancient.log", 200);
        // Backdating ancient.log puts it alone in the Older age bucket and beyond the 365-day
        // cutoff used below.
        File.SetLastWriteTimeUtc(Path.Combine(root, "old/ancient.log"), DateTime.UtcNow.AddYears(-3));

        var services = AppServices.CreateForTests();
        // Safety first, as Program.Main does: it supplies the vault and the undo journal.
        new SafetyModule(services).Register(services.Router);
        // Real directory lister and disk provider with two workers; only the temporary tree is
        // scanned.
        var module = new StorageModule(services, new ManagedDirectoryLister(), new WmiPhysicalDiskProvider(), workers: 2);
        module.Register(services.Router);
        var handle = await services.Router.InvokeAsync<ScanHandle>("storage.scan", new { roots = new[] { root } });
        // Completion is awaited through the event for this scan id, not through the handle.
        await WaitForEventAsync(services, "storage.complete", handle!.ScanId);
        return new Scanned { Services = services, Module = module, Root = root, ScanId = handle.ScanId };
    }

    private static async Task<object?> WaitForEventAsync(AppServices services, string name, string scanId)
    {
        // Test services must use a RecordingEventSink here; otherwise the cast throws.
        var sink = (RecordingEventSink)services.Router.Sink;
        // Polls up to 200 times at 25 ms, about five seconds, matching on both the event name and
        // the scanId in the payload, then throws TimeoutException.
        for (var i = 0; i < 200; i++)
        {
            foreach (var (evt, payload) in sink.Events)
                if (evt == name && RpcJson.ToElement(payload).GetProperty("scanId").GetString() == scanId)
                    return payload;
            await Task.Delay(25);
        }
        throw new TimeoutException($"No {name} for {scanId}");
    }

    [Fact]
    public async Task Scan_completes_with_totals_categories_and_ages_and_is_kept_in_history()
    {
        var s = await ScanAsync();

        var summary = await s.Router.InvokeAsync<ScanSummary>("storage.summary", new { scanId = s.ScanId });
        // 6300 is 3000 + 1000 + 600 + 800 + 700 + 200; the four directories are the root plus
        // docs, photos and old; documents are a.pdf and b.txt for 1600 and images are the two jpgs
        // for 1500.
        Assert.Equal(6300, summary!.TotalBytes);
        Assert.Equal(6, summary.FileCount);
        Assert.Equal(4, summary.DirCount);
        Assert.Contains(summary.ByCategory, c => c.Category == FileCategory.Document && c.Bytes == 1600);
        Assert.Contains(summary.ByCategory, c => c.Category == FileCategory.Image && c.Bytes == 1500);
        Assert.Contains(summary.ByExtension, e => e.Extension == "jpg" && e.Count == 2);
        Assert.Equal(200, summary.ByAge.Single(a => a.Bucket == AgeBucket.Older).Bytes);

        var history = await s.Router.InvokeAsync<ScanHistoryEntry[]>("storage.history");
        var entry = Assert.Single(history!, h => h.ScanId == s.ScanId);
        Assert.True(entry.IsLoaded);
        // The scan is also saved as a single scan-*.json file in the scans folder.
        Assert.Single(Directory.GetFiles(s.Services.Paths.Scans, "scan-*.json"));
    }

    [Fact]
    public async Task GetNode_lists_children_by_size_and_rolls_the_rest_into_other()
    {
        var s = await ScanAsync();

        // With maxChildren 2 the root keeps big.bin at 3000 and docs at 1600 and rolls photos at
        // 1500 and old at 200 into an (other) entry of 1700 bytes and count 2; depth 1 marks docs
        // as truncated.
        var node = await s.Router.InvokeAsync<JsonElement>("storage.getNode",
            new { scanId = s.ScanId, path = s.Root, depth = 1, maxChildren = 2 });

        Assert.Equal("dir", node.GetProperty("kind").GetString());
        Assert.Equal(6300, node.GetProperty("sizeBytes").GetInt64());
        var kids = node.GetProperty("children").EnumerateArray().ToArray();
        Assert.Equal(["big.bin", "docs", "(other)"], kids.Select(k => k.GetProperty("name").GetString()));
        Assert.Equal(["file", "dir", "other"], kids.Select(k => k.GetProperty("kind").GetString()));
        Assert.True(kids[1].GetProperty("depthTruncated").GetBoolean());
        Assert.Equal(1700, kids[2].GetProperty("sizeBytes").GetInt64());
        Assert.Equal(1700, node.GetProperty("otherBytes").GetInt64());
        Assert.Equal(2, node.GetProperty("otherCount").GetInt64());
    }

    [Fact]
    public async Task Large_old_and_search_queries_pick_the_right_files()
    {
        var s = await ScanAsync();

        // minBytes 700 and limit 3 keep the three largest files at or above 700, which are 3000,
        // 1000 and 800, so p2.jpg at 700 is cut by the limit.
        var large = await s.Router.InvokeAsync<FileEntry[]>("storage.largeFiles",
            new { scanId = s.ScanId, minBytes = 700, limit = 3 });
        Assert.Equal(["big.bin", "a.pdf", "p1.jpg"], large!.Select(f => f.Name));
        Assert.Equal(s.P("big.bin"), large[0].Path);

        // A category filter returns only the jpgs, largest first.
        var images = await s.Router.InvokeAsync<FileEntry[]>("storage.largeFiles",
            new { scanId = s.ScanId, category = "image" });
        Assert.Equal(["p1.jpg", "p2.jpg"], images!.Select(f => f.Name));

        var old = await s.Router.InvokeAsync<FileEntry[]>("storage.oldFiles", new { scanId = s.ScanId, olderThanDays = 365 });
        Assert.Equal(s.P("old", "ancient.log"), Assert.Single(old!).Path);

        // Search ignores case, so P2 finds p2.jpg.
        var found = await s.Router.InvokeAsync<FileEntry[]>("storage.search", new { scanId = s.ScanId, query = "P2" });
        Assert.Equal("jpg", Assert.Single(found!).Extension);
    }

    [Fact]
    public async Task Delete_quarantines_files_prunes_them_from_the_scan_and_the_vault_restores_them()
    {
        var s = await ScanAsync();
        string[] victims = [s.P("photos", "p1.jpg"), s.P("docs", "a.pdf")];

        // No quarantine flag is passed, and the job id then serves as the vault batch id used
        // below to find the files to restore.
        var job = await s.Router.InvokeAsync<JobHandle>("storage.delete", new { paths = victims });
        var result = await s.Services.Jobs.WaitAsync(job!.JobId);

        Assert.Equal((2, 0), (result.Succeeded, result.Failed));
        Assert.All(victims, p => Assert.False(File.Exists(p)));
        var summary = await s.Router.InvokeAsync<ScanSummary>("storage.summary", new { scanId = s.ScanId });
        // Removing 800 and 1000 bytes leaves 4 files and 4500 bytes in the pruned scan.
        Assert.Equal((4L, 4500L), (summary!.FileCount, summary.TotalBytes));
        var large = await s.Router.InvokeAsync<FileEntry[]>("storage.largeFiles", new { scanId = s.ScanId });
        Assert.DoesNotContain(large!, f => victims.Contains(f.Path));

        var ids = await s.Services.Quarantine!.IdsForBatchAsync(job.JobId);
        Assert.Equal(2, (await s.Services.Quarantine.RestoreAsync(ids)).Count);
        Assert.All(victims, p => Assert.True(File.Exists(p)));
    }

    [Theory]
    [InlineData("zip")]
    [InlineData("move")]
    public async Task Archive_takes_files_to_the_destination_and_undo_puts_them_back(string mode)
    {
        var s = await ScanAsync();
        var destination = Directory.CreateTempSubdirectory("cydelix-archive-").FullName;
        string[] files = [s.P("big.bin"), s.P("old", "ancient.log")];

        // deleteOriginals removes both source files; zip mode leaves one archive with two entries,
        // and move mode leaves the two files themselves.
        var job = await s.Router.InvokeAsync<JobHandle>("storage.archive",
            new { paths = files, destination, mode, deleteOriginals = true });
        var result = await s.Services.Jobs.WaitAsync(job!.JobId);

        Assert.Equal((2, 0), (result.Succeeded, result.Failed));
        Assert.All(files, p => Assert.False(File.Exists(p)));
        var archived = Directory.GetFiles(destination, "*", SearchOption.AllDirectories);
        if (mode == "zip")
        {
            using var zip = System.IO.Compression.ZipFile.OpenRead(Assert.Single(archived));
            Assert.Equal(2, zip.Entries.Count);
        }
        else Assert.Equal(["ancient.log", "big.bin"], archived.Select(Path.GetFileName).Order());
        var summary = await s.Router.InvokeAsync<ScanSummary>("storage.summary", new { scanId = s.ScanId });
        // The scan drops the archived files, leaving 4 of 6.
        Assert.Equal(4, summary!.FileCount);

        // ApplyAsync returns the count of restored items; ancient.log comes back at its 200 bytes
        // and the destination ends empty in both modes.
        Assert.Equal(2, await s.Services.Undo!.ApplyAsync(result.UndoId!));
        Assert.All(files, p => Assert.True(File.Exists(p)));
        Assert.Equal(200, new FileInfo(files[1]).Length);
        Assert.Empty(Directory.GetFiles(destination, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Delete_of_a_protected_path_is_refused_and_leaves_it_in_place()
    {
        var s = await ScanAsync();
        // A file inside the app's own cache folder counts as a protected path.
        var own = Path.Combine(s.Services.Paths.Cache, "keep.bin");
        File.WriteAllBytes(own, new byte[10]);

        // Even with quarantine off, the protected file fails with the code protected and stays in
        // place.
        var job = await s.Router.InvokeAsync<JobHandle>("storage.delete", new { paths = new[] { own }, quarantine = false });
        var result = await s.Services.Jobs.WaitAsync(job!.JobId);

        Assert.Equal((0, 1), (result.Succeeded, result.Failed));
        Assert.Equal("protected", Assert.Single(result.Errors).Code);
        Assert.True(File.Exists(own));
    }

    [Fact]
    public async Task Scan_of_a_missing_root_is_refused()
    {
        var services = AppServices.CreateForTests();
        // Only the storage module is registered; the missing root is refused while storage.scan
        // validates its arguments.
        new StorageModule(services, new ManagedDirectoryLister(), new WmiPhysicalDiskProvider()).Register(services.Router);
        var missing = Path.Combine(Path.GetTempPath(), "cydelix-missing-" + Guid.NewGuid().ToString("N"));

        var ex = await Assert.ThrowsAsync<RpcException>(() =>
            services.Router.InvokeAsync<ScanHandle>("storage.scan", new { roots = new[] { missing } }));
        Assert.Equal(RpcErrorCodes.InvalidParams, ex.Code);
        Assert.Contains("does not exist", ex.Message);
    }
}
