/*
 * Unit tests for storage-engine rules that need no scan: file categorising, exclude patterns, age
 * buckets, drive kinds and path refusals. Each test builds its inputs directly and checks the
 * answer of a single helper.
 */
using CydeLix.Core;
using CydeLix.Core.Files;
using CydeLix.Engines.Storage;
using CydeLix.Engines.Storage.Drives;
using CydeLix.Engines.Storage.Enumeration;
using CydeLix.Engines.Storage.Jobs;
using CydeLix.Engines.Storage.Model;

namespace CydeLix.Tests.Storage;

public class StorageRulesTests
{
    /// <summary>
    /// The extension check ignores case ("JPG" counts as an image), and "backup.tar.gz" counts as
    /// an archive. The second argument to Categorize is the category returned when the name gives
    /// no answer.
    /// </summary>
    [Theory]
    [InlineData("photo.JPG", FileCategory.Image)]
    [InlineData("report.pdf", FileCategory.Document)]
    [InlineData("backup.tar.gz", FileCategory.Archive)]
    [InlineData("README", FileCategory.Cache)]          // no extension: the folder's category
    [InlineData("data.unknownext", FileCategory.Cache)]  // unmapped extension: the folder's category
    public void Categoriser_maps_extensions_and_falls_back_to_the_folder(string name, FileCategory expected) =>
        Assert.Equal(expected, new ExtensionCache().Categorize(name, FileCategory.Cache));

    /// <summary>
    /// A pattern with no slash is compared with the whole name, ignoring case, so "node_modules2"
    /// does not match. "*.tmp" must end the name. A pattern with slashes is checked against the
    /// Windows full path, and "bin" must be a whole folder there, so "binaries" misses.
    /// </summary>
    [Theory]
    [InlineData("node_modules", "", "NODE_MODULES", true)]
    [InlineData("node_modules", "", "node_modules2", false)]
    [InlineData("*.tmp", "", "a.TMP", true)]
    [InlineData("*.tmp", "", "a.tmp.bak", false)]
    [InlineData("*/bin/*", @"C:\src\bin\x.dll", "x.dll", true)]
    [InlineData("*/bin/*", @"C:\src\binaries\x.dll", "x.dll", false)]
    public void Exclude_matcher_applies_name_and_path_patterns(string pattern, string fullPath, string name, bool excluded) =>
        Assert.Equal(excluded, new ExcludeMatcher([pattern]).IsExcluded(fullPath, name));

    [Theory]
    [InlineData(0, AgeBucket.Older)]      // no recorded time
    [InlineData(-2, AgeBucket.Week)]      // clock skew: a future time
    [InlineData(7, AgeBucket.Week)]
    [InlineData(8, AgeBucket.Month)]
    [InlineData(90, AgeBucket.Quarter)]
    [InlineData(365, AgeBucket.Year)]
    [InlineData(700, AgeBucket.TwoYears)]
    [InlineData(731, AgeBucket.Older)]
    public void Age_buckets_follow_whole_days(int ageDays, AgeBucket expected)
    {
        // A fixed "now" keeps the day arithmetic the same on every run.
        var now = new DateTime(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc).Ticks;
        // An age of 0 stands for a missing time and is passed as 0 ticks, not as "now". Any other
        // age is subtracted in whole days, so 8 gives now minus 8 × TicksPerDay, which lands in
        // Month. The cases fix the edges: 7 is still Week, 90 is Quarter, 365 is Year, 700 is
        // TwoYears and 731 is Older.
        var mtime = ageDays == 0 ? 0 : now - ageDays * TimeSpan.TicksPerDay;
        // AgeBucketOf returns an int, so the enum is cast to compare.
        Assert.Equal((int)expected, SummaryBuilder.AgeBucketOf(now, mtime));
    }

    /// <summary>
    /// The cases fix the precedence. A network type wins with no disk info, and a fixed drive
    /// without disk info stays Unknown. HDD media outranks an NVMe bus, but a USB bus outranks SSD
    /// media. With media and bus both inconclusive, a model name containing "SSD" still gives Ssd.
    /// </summary>
    [Theory]
    [InlineData(DriveType.Network, false, 0, 0, null, DriveKind.Network)]
    [InlineData(DriveType.Fixed, false, 0, 0, null, DriveKind.Unknown)]
    [InlineData(DriveType.Fixed, true, 4, 11, null, DriveKind.Ssd)]            // SSD media
    [InlineData(DriveType.Fixed, true, 3, 17, null, DriveKind.Hdd)]            // HDD media beats an NVMe bus
    [InlineData(DriveType.Fixed, true, 0, 17, null, DriveKind.Ssd)]            // NVMe bus, media unspecified
    [InlineData(DriveType.Fixed, true, 4, 7, null, DriveKind.Removable)]       // USB bus
    [InlineData(DriveType.Fixed, true, 0, 11, "Samsung SSD 870", DriveKind.Ssd)]
    public void Drive_kind_comes_from_type_then_bus_media_and_model(DriveType type, bool hasDisk, int media, int bus,
        string? model, DriveKind expected)
    {
        // hasDisk false passes a null disk, which is how "no physical disk info" is exercised.
        var disk = hasDisk ? new PhysicalDiskInfo { DeviceId = "0", Model = model!, MediaType = media, BusType = bus } : null;
        Assert.Equal(expected, DriveMapping.KindOf(type, disk));
    }

    [Fact]
    public void Path_guard_refuses_relative_paths_drive_roots_system_folders_and_own_data()
    {
        var paths = new AppPaths(Directory.CreateTempSubdirectory("cydelix-data-").FullName);
        var system = Directory.CreateTempSubdirectory("cydelix-windows-").FullName;
        // The same folder fills both system-folder arguments, so either check can cause the
        // "system" refusal.
        var guard = new PathGuard(paths, system, system, ignore: null);

        Assert.Contains("full path", guard.Refusal(Path.Combine("docs", "a.txt")));
        // The root of the temp drive must be refused as a whole drive, before any folder rule.
        Assert.Contains("whole drive", guard.Refusal(Path.GetPathRoot(system)!));
        Assert.Contains("system", guard.Refusal(Path.Combine(system, "System32", "x.dll")));
        Assert.Contains("own data", guard.Refusal(paths.SettingsFile));
        // Null means the path is allowed. This file sits directly in the temp folder, outside both
        // guarded folders.
        Assert.Null(guard.Refusal(Path.Combine(Path.GetTempPath(), "free.bin")));
    }
}
