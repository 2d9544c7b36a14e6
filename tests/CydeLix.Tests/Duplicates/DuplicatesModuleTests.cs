/*
 * Drives the duplicate finder only through the router. duplicates.scan starts a background scan
 * and returns a handle. Progress and completion arrive as events on the router's recording sink.
 * duplicates.results pages the finished groups, duplicates.resolve runs as a job that quarantines
 * the copies it does not keep and records an undo entry, and safety.undo.apply puts them back.
 * Because a scan returns before its work ends, each test waits for duplicates.complete before
 * reading anything.
 */
using CydeLix.Core;
using CydeLix.Core.Ignore;
using CydeLix.Core.Jobs;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Engines.Duplicates;
using CydeLix.Engines.Safety;

namespace CydeLix.Tests.Duplicates;

/// <summary>
/// The module wired the way Program.Main wires it: Safety first (vault and undo journal), then
/// duplicates, both on one router. Each test scans a tree it makes in a scratch folder:
/// three copies of A, two copies of a large B, a B look-alike that shares B's size, head and tail,
/// an A-sized file with other bytes, and a copy of A under a folder the ignore list skips.
/// </summary>
public class DuplicatesModuleTests
{
    /// <summary>
    /// B's size in bytes; the wasted-byte and size asserts are written in terms of it.
    /// </summary>
    private const int Large = 300 * 1024;

    /// <summary>
    /// The paths of the made files, grouped by the duplicate set each is expected to join.
    /// </summary>
    private sealed record Tree(string Root, string[] A, string[] B, string LookAlike, string Ignored);

    private static AppServices Start()
    {
        var services = AppServices.CreateForTests();
        new SafetyModule(services).Register(services.Router);
        new DuplicatesModule(services).Register(services.Router);
        return services;
    }

    private static Tree MakeTree()
    {
        var root = Path.Combine(Path.GetTempPath(), "CydeLixDuplicatesTests", Guid.NewGuid().ToString("N"));
        // Writes a file and backdates its modification time by ageDays, so newest and oldest have
        // fixed answers.
        string Put(string rel, byte[] bytes, int ageDays)
        {
            var path = Path.Combine(root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, bytes);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-ageDays));
            return path;
        }
        // A is 9 bytes long, which is where the 2 * 9 wasted bytes for A's two extra copies come
        // from.
        var a = "copy of A"u8.ToArray();
        var b = new byte[Large];
        // A fixed seed gives the same B on every run.
        new Random(7).NextBytes(b);
        var lookAlike = (byte[])b.Clone();
        // Flipping one middle byte leaves size, head and tail the same as B's.
        lookAlike[Large / 2] ^= 0xFF;
        // other.txt is not kept in Tree because it must appear in no group.
        Put("other.txt", "other A!!"u8.ToArray(), 0);
        return new Tree(root,
            [Put("docs/a.txt", a, 1), Put("old/a.txt", a, 30), Put("x/y/a.txt", a, 10)],
            [Put("media/b.bin", b, 5), Put("backup/b.bin", b, 50)],
            Put("media/b-edit.bin", lookAlike, 2),
            Put("skipme/a.txt", a, 0));
    }

    private static async Task<DuplicateResults> ScanAsync(AppServices services, Tree tree)
    {
        ((IgnoreList)services.Ignore).Add(new() { Kind = IgnoreKind.Pattern, Value = "*skipme*" });
        var handle = await services.Router.InvokeAsync<ScanHandle>("duplicates.scan",
            new { roots = new[] { tree.Root }, options = new { minBytes = 1 } });
        var done = Assert.IsType<DuplicateResults>(await EventAsync(services, "duplicates.complete"));
        Assert.Equal(handle!.ScanId, done.ScanId);
        return done;
    }

    private static async Task<object?> EventAsync(AppServices services, string name)
    {
        var sink = (RecordingEventSink)services.Router.Sink;
        // This polls up to 500 times, 20 ms apart, about ten seconds in all, before giving up.
        for (var i = 0; i < 500; i++)
        {
            var hit = sink.Events.FirstOrDefault(e => e.Item1 == name);
            // Events are tuples. When no event matches, FirstOrDefault returns a default tuple
            // whose name is null, meaning not yet seen.
            if (hit.Item1 is not null) return hit.Item2;
            await Task.Delay(20);
        }
        throw new TimeoutException(name + " never arrived");
    }

    [Fact]
    public async Task A_scan_groups_identical_files_only_and_completes_with_the_totals()
    {
        var services = Start();
        var tree = MakeTree();

        var done = await ScanAsync(services, tree);

        // The look-alike shares B's size, head and tail, so only the whole-file hash keeps it out;
        // other.txt shares A's size only; the skipped copy of A is hidden by the ignore list.
        Assert.Equal((2, 5, 2L * 9 + Large), (done.TotalGroups, done.TotalFiles, done.WastedBytes));
        // The cancel test expects CompletedUtc to be null, so it marks a scan that ran to the end.
        Assert.NotNull(done.CompletedUtc);
        // Each group's paths are sorted so they compare with the sorted expected arrays whatever
        // order the scan found them in.
        var paths = done.Groups.Select(g => g.Files.Select(f => f.Path).Order().ToArray()).ToArray();
        Assert.Contains(tree.A.Order().ToArray(), paths);
        Assert.Contains(tree.B.Order().ToArray(), paths);
        // The sink keeps every event, so a progress event sent before completion can still be
        // found afterwards.
        var progress = Assert.IsType<DuplicateProgress>((await EventAsync(services, "duplicates.progress")));
        Assert.Equal(done.ScanId, progress.ScanId);
    }

    [Fact]
    public async Task Cancel_stops_a_running_scan_which_completes_unfinished_and_stays_readable()
    {
        var services = Start();
        // The scan first asks storage for the drives' read limits; this one answers only when cancelled.
        services.Router.Register<object[]>("storage.drives", async ct => { await Task.Delay(Timeout.Infinite, ct); return []; });
        var handle = await services.Router.InvokeAsync<ScanHandle>("duplicates.scan", new { roots = new[] { MakeTree().Root } });

        // Cancel is sent while the scan is still held at its first step, so no group can have been
        // found yet.
        await services.Router.InvokeAsync<object>("duplicates.cancel", new { scanId = handle!.ScanId });

        var done = Assert.IsType<DuplicateResults>(await EventAsync(services, "duplicates.complete"));
        // A cancelled scan still sends duplicates.complete, but with CompletedUtc null, and its
        // results stay readable with zero groups.
        Assert.Null(done.CompletedUtc);
        var results = await services.Router.InvokeAsync<DuplicateResults>("duplicates.results", new { scanId = handle.ScanId });
        Assert.Equal(0, results!.TotalGroups);
    }

    [Fact]
    public async Task Results_are_filtered_sorted_and_paged_with_totals_of_the_whole_filtered_set()
    {
        var services = Start();
        var scan = await ScanAsync(services, MakeTree());

        // offset and limit cut the sorted groups down to one, yet the totals below still count
        // both groups and all five files.
        var page = await services.Router.InvokeAsync<DuplicateResults>("duplicates.results",
            new { scanId = scan.ScanId, sort = "count", offset = 1, limit = 1 });
        // kind near asks for near-duplicate groups only. This tree has none, so both totals are
        // zero.
        var near = await services.Router.InvokeAsync<DuplicateResults>("duplicates.results",
            new { scanId = scan.ScanId, kind = "near" });

        // By count the three copies of A come first, so the second page of one is B.
        Assert.Equal((2, 5), (page!.TotalGroups, page.TotalFiles));
        Assert.Equal([Large, Large], Assert.Single(page.Groups).Files.Select(f => f.SizeBytes));
        Assert.Equal((0, 0L), (near!.TotalGroups, near.WastedBytes));
    }

    [Fact]
    public async Task Resolve_keeping_the_newest_quarantines_the_other_copies_and_undo_restores_them()
    {
        var services = Start();
        var tree = MakeTree();
        var scan = await ScanAsync(services, tree);

        // Keeping the newest keeps docs/a.txt (1 day old) and media/b.bin (5 days). It quarantines
        // old/a.txt, x/y/a.txt and backup/b.bin, which gives Succeeded 3 and the pattern of
        // File.Exists below.
        var job = await services.Router.InvokeAsync<JobHandle>("duplicates.resolve", new { scanId = scan.ScanId, keep = "newest" });
        var result = await services.Jobs.WaitAsync(job!.JobId);

        Assert.Equal((3, 0), (result.Succeeded, result.Failed));
        Assert.Equal([true, false, false, true, false], tree.A.Concat(tree.B).Select(File.Exists));
        var after = await services.Router.InvokeAsync<DuplicateResults>("duplicates.results", new { scanId = scan.ScanId });
        // Groups that were resolved drop out of the scan's results.
        Assert.Equal(0, after!.TotalGroups);

        // The job result's UndoId names the journal entry. Applying it restores all five paths and
        // writes a duplicates.undo audit entry.
        var undo = await services.Router.InvokeAsync<JobHandle>("safety.undo.apply", new { id = result.UndoId });
        await services.Jobs.WaitAsync(undo!.JobId);
        Assert.All(tree.A.Concat(tree.B), p => Assert.True(File.Exists(p), p));
        Assert.Contains(services.Audit.All(), e => e.Action == "duplicates.undo");
    }

    [Fact]
    public async Task A_resolve_is_listed_for_undo_with_as_many_items_as_its_undo_puts_back()
    {
        var services = Start();
        var scan = await ScanAsync(services, MakeTree());
        var job = await services.Router.InvokeAsync<JobHandle>("duplicates.resolve", new { scanId = scan.ScanId, keep = "newest" });
        await services.Jobs.WaitAsync(job!.JobId);

        // The single entry in the undo list counts 3 items, which must equal the 3 files its apply
        // puts back.
        var entry = Assert.Single((await services.Router.InvokeAsync<IReadOnlyList<UndoEntry>>("safety.undo.list"))!);
        var undo = await services.Router.InvokeAsync<JobHandle>("safety.undo.apply", new { id = entry.Id });

        Assert.Equal((3, 3), (entry.ItemCount, (await services.Jobs.WaitAsync(undo!.JobId)).Succeeded));
    }

    [Fact]
    public async Task Resolve_leaves_a_group_alone_when_its_kept_copy_changed_since_the_scan()
    {
        var services = Start();
        var tree = MakeTree();
        var scan = await ScanAsync(services, tree);
        // This changes old/a.txt after the scan, so its recorded size and content no longer hold.
        File.AppendAllText(tree.A[1], "edited");

        // Only A's three-file group is resolved. Keeping the oldest picks old/a.txt, the 30-day
        // copy.
        var job = await services.Router.InvokeAsync<JobHandle>("duplicates.resolve",
            new { scanId = scan.ScanId, keep = "oldest", groupIds = scan.Groups.Where(g => g.Files.Count == 3).Select(g => g.Id) });
        // The whole group is refused. The two copies that would have been quarantined count as
        // failures, and none succeeds.
        var result = await services.Jobs.WaitAsync(job!.JobId);

        // Oldest keeps old/a.txt, which changed: the group is no longer known to be copies of it.
        Assert.Equal((0, 2), (result.Succeeded, result.Failed));
        Assert.All(tree.A, p => Assert.True(File.Exists(p)));
    }

    [Fact]
    public async Task Resolve_refuses_an_unknown_scan_and_a_custom_choice_of_no_files()
    {
        var services = Start();
        var scan = await ScanAsync(services, MakeTree());

        // An unknown scan ID gives NotFound. keep custom with no files chosen gives InvalidParams.
        var unknown = await Assert.ThrowsAsync<RpcException>(() =>
            services.Router.InvokeAsync<JobHandle>("duplicates.resolve", new { scanId = "nope", keep = "newest" }));
        var empty = await Assert.ThrowsAsync<RpcException>(() =>
            services.Router.InvokeAsync<JobHandle>("duplicates.resolve", new { scanId = scan.ScanId, keep = "custom" }));

        Assert.Equal((RpcErrorCodes.NotFound, RpcErrorCodes.InvalidParams), (unknown.Code, empty.Code));
    }
}
