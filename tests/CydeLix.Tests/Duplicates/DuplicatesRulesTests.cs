/*
 * Tests the duplicate engine's building blocks without running a scan. These are the choice of
 * which copy to keep, the path filter built from resolved options, and the transient-location
 * check. They also cover near-image grouping with DHash distance and similarity, and a cache that
 * never evicts a pinned value. All inputs are fixed paths, hashes and a fixed clock, so no file is
 * read.
 */
using CydeLix.Core;
using CydeLix.Engines.Duplicates;
using CydeLix.Engines.Duplicates.Hashing;
using CydeLix.Engines.Duplicates.Internal;
using CydeLix.Engines.Duplicates.Results;
using CydeLix.Engines.Duplicates.Scanning;

namespace CydeLix.Tests.Duplicates;

/// <summary>The rules the scan and the resolve rest on, called directly.</summary>
public class DuplicatesRulesTests
{
    /// <summary>
    /// A fixed clock, so ages given in days turn into exact timestamps.
    /// </summary>
    private static readonly DateTime Now = new(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Every copy is 10 bytes, so only path, age and protection decide which is kept. Protected
    /// stays null rather than false when not set.
    /// </summary>
    private static DuplicateFile File(string path, int ageDays, bool isProtected = false) => new()
    {
        Path = path, Name = Path.GetFileName(path), SizeBytes = 10, ModifiedUtc = Now.AddDays(-ageDays),
        Protected = isProtected ? true : null,
    };

    [Theory]
    [InlineData(KeepStrategy.Newest, false, "/data/newer/a.jpg")]   // tied with the Downloads copy, which loses as scratch
    [InlineData(KeepStrategy.Suggested, false, "/data/newer/a.jpg")]
    [InlineData(KeepStrategy.Oldest, false, "/data/old/original/a.jpg")]
    [InlineData(KeepStrategy.ShortestPath, false, "/Downloads/a.jpg")]
    [InlineData(KeepStrategy.LongestPath, false, "/data/deep/folder/sub/a.jpg")]
    [InlineData(KeepStrategy.Newest, true, "/data/old/original/a.jpg")] // a protected copy is always the one kept
    public void Keep_strategies_pick_the_copy_they_name(KeepStrategy strategy, bool oldIsProtected, string expected)
    {
        // Path lengths run from /Downloads/a.jpg, the shortest, to /data/deep/folder/sub/a.jpg,
        // the longest. The ages are 10, 0, 30 and 0 days, so Oldest and both path strategies each
        // have a single winner.
        DuplicateFile[] files =
        [
            File("/data/deep/folder/sub/a.jpg", 10),
            File("/Downloads/a.jpg", 0),
            File("/data/old/original/a.jpg", 30, oldIsProtected),
            File("/data/newer/a.jpg", 0),
        ];

        Assert.Equal(expected, KeepSelector.Choose(files, strategy).Path);
    }

    [Theory]
    [InlineData("/data/skip", true, true)]
    [InlineData("/data/skip/x.bin", false, true)]
    [InlineData("/data/skipped/x.bin", false, false)]
    [InlineData("/data/app/node_modules", true, true)]
    [InlineData("/data/a.TMP", false, true)]
    [InlineData("/data/a.txt", false, false)]
    public void Excludes_cover_a_rooted_folder_and_what_is_under_it_and_match_other_entries_by_name(string path, bool isDirectory, bool excluded)
    {
        // The blank entry is dropped. The rooted /data/skip excludes that folder and what lies
        // under it, but not /data/skipped. Bare names and wildcards match an entry's name
        // anywhere, without regard to case, so a.TMP matches *.tmp.
        var options = ResolvedScanOptions.From(new DuplicateScanOptions { Excludes = ["/data/skip", "node_modules", "*.tmp", " "] });
        var filter = new PathFilter(options, new AppPaths(Path.Combine(Path.GetTempPath(), "CydeLixDupData")));

        Assert.Equal(excluded, filter.IsExcluded(path, isDirectory));
    }

    [Fact]
    public void The_walk_never_enters_system_folders_or_the_apps_own_data_and_keeps_only_the_listed_extensions()
    {
        var paths = new AppPaths(Path.Combine(Path.GetTempPath(), "CydeLixDupData"));
        // Extensions are normalised: the leading *. or . is removed, the case is lowered, and
        // blanks and the repeated jpg are dropped.
        var options = ResolvedScanOptions.From(new DuplicateScanOptions { Extensions = ["*.JPG", ".jpg", "png", " "] });
        var filter = new PathFilter(options, paths);

        Assert.Equal(["jpg", "png"], options.Extensions);
        Assert.Equal((true, true, false), (filter.HasExtensionFilter, filter.ExtensionAllowed("jpg"), filter.ExtensionAllowed("gif")));
        // A recycle-bin folder on any drive and the app's own quarantine folder both count as
        // protected, so the walk never enters them.
        Assert.True(filter.IsProtectedDirectory("/mnt/d/$RECYCLE.BIN"));
        Assert.True(filter.IsProtectedDirectory(paths.Quarantine));
        Assert.False(filter.IsProtectedDirectory("/data/photos"));
    }

    /// <summary>
    /// A Temp or Downloads folder segment marks a path as transient. Temporary is a different name
    /// and does not match.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Users\me\AppData\Local\Temp\a.jpg", true)]
    [InlineData("/home/me/Downloads/a.jpg", true)]
    [InlineData("/home/me/Temporary/a.jpg", false)]
    [InlineData("/home/me/Downloads", false)]   // the last segment is the file's own name
    public void Temp_and_downloads_folders_are_transient(string path, bool transient)
    {
        Assert.Equal(transient, PathFilter.IsTransientLocation(path));
    }

    [Fact]
    public void Near_images_join_by_chains_of_close_hashes_but_never_across_one_exact_group()
    {
        // 0 and 1 are 3 bits apart, 1 and 2 are 3 apart (0 and 2 are 6); 3 and 4 are 1 apart but
        // copies of one exact group.
        ulong[] hashes = [0x0, 0x7, 0x3F, 0xFFFF_0000_0000_0000, 0xFFFF_0000_0000_0001];

        // The predicate reports indexes 3 and 4 as one exact group, which keeps them apart despite
        // a distance of 1. Indexes 0 and 2 are 6 apart and join only through index 1.
        var groups = NearDuplicateGrouper.Group(hashes, threshold: 3, (a, b) => a >= 3 && b >= 3);

        Assert.Equal([0, 1, 2], Assert.Single(groups));
        // Similarity is the share of the 64 bits that agree: distance 0 gives 100, 16 gives (64 -
        // 16) / 64 = 75, and 64 gives 0.
        Assert.Equal((100, 75, 0), (DHash.Similarity(DHash.Distance(7, 7)), DHash.Similarity(16), DHash.Similarity(64)));
    }

    [Fact]
    public void A_new_scan_is_kept_when_every_older_one_is_still_running()
    {
        var evicted = new List<string>();
        // The cache has room for one entry, so adding b would evict a. But isPinned marks a as
        // running, so both stay and onEvict never fires.
        var sessions = new LruCache<string, string>(1, isPinned: s => s == "running", onEvict: evicted.Add);

        sessions.Set("a", "running");
        sessions.Set("b", "new");

        // Values is expected to list the newest entry first.
        Assert.Equal(["new", "running"], sessions.Values);
        Assert.Empty(evicted);
    }
}
