/*
 * Unit tests for the cleaner's parts that can be called directly against a fixed clock, with no
 * RPC router involved. They cover confidence scoring and selection resolution over a hand-built
 * analysis session. They also cover the safety guard, path template expansion and globbing, orphan
 * detection for uninstall entries and folders, parsing of uninstall commands, DISM output parsing
 * and shortcut target parsing.
 */
using System.Text;
using CydeLix.Core;
using CydeLix.Core.Ignore;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Cleaner;
using CydeLix.Engines.Cleaner.Analysis;
using CydeLix.Engines.Cleaner.Platform;
using CydeLix.Engines.Cleaner.Rules;
using CydeLix.Engines.Cleaner.Safety;
using CydeLix.Stubs.Cleaner;

namespace CydeLix.Tests.Cleaner;

public class CleanerRulesTests
{
    /// <summary>
    /// A fixed clock, so the ages given in the data rows are exact.
    /// </summary>
    private static readonly DateTime Now = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Every rule starts from a base confidence of 70, so the expected scores below read as shifts
    /// from 70.
    /// </summary>
    private static CleanRule Rule(string id, ItemGranularity granularity = ItemGranularity.Files) =>
        new() { Id = id, Name = id, Description = id, BaseConfidence = 70, ItemNoun = "file", Granularity = granularity };

    /// <summary>
    /// Read against the base of 70, the rows give these shifts: under an hour gives 50 and under a
    /// day 65, three days keeps 70, and 10, 40 and 100 days add 5, 10 and 15. A running owner takes
    /// off 15, System with Hidden 20, and ReadOnly 5. The last row combines youth, System with
    /// ReadOnly, and an owner into 15.
    /// </summary>
    [Theory]
    [InlineData(0.5, FileAttributes.Normal, null, 50)]          // modified within the hour
    [InlineData(5, FileAttributes.Normal, null, 65)]            // within the day
    [InlineData(72, FileAttributes.Normal, null, 70)]
    [InlineData(24 * 10, FileAttributes.Normal, null, 75)]
    [InlineData(24 * 40, FileAttributes.Normal, null, 80)]
    [InlineData(24 * 100, FileAttributes.Normal, null, 85)]
    [InlineData(72, FileAttributes.Normal, "Chrome", 55)]       // its owner is running
    [InlineData(72, FileAttributes.System | FileAttributes.Hidden, null, 50)]
    [InlineData(72, FileAttributes.ReadOnly, null, 65)]
    [InlineData(0.5, FileAttributes.System | FileAttributes.ReadOnly, "Chrome", 15)]
    public void Confidence_weighs_age_owner_and_attributes(double hoursOld, FileAttributes attributes, string? locker, int expected)
    {
        // Creation time is null, so the age comes from the write time alone.
        var input = new ConfidenceScorer.Input(Now.AddHours(-hoursOld), null, attributes, locker);

        Assert.Equal(expected, ConfidenceScorer.Score(Rule("r"), input, Now).Confidence);
    }

    [Fact]
    public void Confidence_counts_age_from_the_newer_of_write_and_creation()
    {
        // Written 100 days ago but created 5 minutes ago: the newer time decides, scoring 50 like
        // a fresh file, and the reason states the item noun and that age.
        var input = new ConfidenceScorer.Input(Now.AddDays(-100), Now.AddMinutes(-5), FileAttributes.Normal, null);

        var result = ConfidenceScorer.Score(Rule("r"), input, Now);

        Assert.Equal(50, result.Confidence);
        Assert.Equal("file · modified 5 minutes ago", result.Reason);
    }

    /// <summary>
    /// Two file rules and one informational rule; category b repeats a path from a, so the resolver
    /// must not count it twice.
    /// </summary>
    private static AnalysisSession Session()
    {
        var session = new AnalysisSession("an-test", [Rule("a"), Rule("b"), Rule("info", ItemGranularity.Informational)], 100, false);
        // Each item is dated daysOld days before Now, or left undated when daysOld is null.
        void Add(int cat, string path, int confidence, double? daysOld, long size) =>
            session.Categories[cat].Add(new AnalyzedItem
            {
                Path = path, Kind = CleanItemKind.File, SizeBytes = size, Confidence = confidence,
                ModifiedUtc = daysOld is { } d ? Now.AddDays(-d) : null,
            });
        Add(0, @"C:\a\old-sure", 90, 40, 400);
        Add(0, @"C:\a\old-unsure", 40, 40, 300);
        Add(0, @"C:\a\new-sure", 90, 2, 200);
        Add(0, @"C:\a\undated", 90, null, 100);
        Add(1, @"C:\b\one", 90, 40, 50);
        Add(1, @"C:\a\old-sure", 90, 40, 400);   // also found by the first category
        Add(2, @"C:\info", 90, 40, 10);
        Analyzer.Finalize(session);
        return session;
    }

    /// <summary>
    /// Category "A" in upper case still selects "a". Of its four items, minConfidence 50 drops
    /// old-unsure and olderThanDays 30 drops new-sure and undated, so both filters together leave
    /// only old-sure.
    /// </summary>
    [Theory]
    [InlineData(null, null, 4)]
    [InlineData(50, null, 3)]
    [InlineData(null, 30, 2)]
    [InlineData(50, 30, 1)]
    public void Selection_filters_a_whole_category_by_confidence_and_age(int? minConfidence, int? olderThanDays, int expected)
    {
        var selection = new CleanSelection { CategoryIds = ["A"], MinConfidence = minConfidence, OlderThanDays = olderThanDays };

        Assert.Equal(expected, SelectionResolver.Resolve(Session(), selection, Now).ItemCount);
    }

    [Fact]
    public void Selection_joins_picked_items_drops_excluded_and_informational_ones()
    {
        // Picking item "1-0" pulls category b into the result even though only a is named. "9-9"
        // adds nothing and raises no error. The result of 300 + 200 + 100 + 50 is a's items
        // without old-sure's 400 bytes, plus b's 50-byte item.
        var session = Session();
        var selection = new CleanSelection
        {
            CategoryIds = ["a", "info"],
            ItemIds = ["1-0", "9-9"],
            ExcludeItemIds = ["0-0"],
        };

        var resolved = SelectionResolver.Resolve(session, selection, Now);

        Assert.Equal(["a", "b"], resolved.Categories.Select(c => c.Category.Rule.Id));
        Assert.Equal(300 + 200 + 100 + 50, resolved.Bytes);
        // The path both categories found was kept only by the first.
        Assert.Equal(50, session.Categories[1].TotalBytes);
        // A negative OlderThanDays is refused with -32602.
        Assert.Equal(-32602, Assert.Throws<RpcException>(() =>
            SelectionResolver.Resolve(session, new CleanSelection { OlderThanDays = -1 }, Now)).Code);
    }

    /// <summary>
    /// Refused paths are the empty one, a drive root, a browser cookie file, a Recycle Bin entry
    /// and a file under the protected C:\Work\Keep; a sibling folder and a cache file pass.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData(@"C:\", true)]
    [InlineData("/home/me/.config/chromium/Default/Cookies", true)]
    [InlineData(@"D:\$Recycle.Bin\S-1-5-21\$R1.txt", true)]
    [InlineData(@"C:\Work\Keep\notes.doc", true)]
    [InlineData(@"C:\Work\Other\notes.doc", false)]
    [InlineData("/home/me/.cache/thumbs/a.png", false)]
    public void Guard_refuses_roots_identity_files_bins_and_protected_paths(string path, bool refused)
    {
        var services = AppServices.CreateForTests();
        ((IgnoreList)services.Ignore).Add(new IgnoreAddRequest { Kind = IgnoreKind.Path, Value = @"C:\Work\Keep", Mode = IgnoreMode.Protect });
        var guard = new SafetyGuard(services.Paths, new MapEnvironmentResolver(), () => services.Ignore);

        Assert.Equal(refused, guard.IsProtected(path));
        // The app's own settings file under Paths.Root is protected too.
        Assert.True(guard.IsProtected(Path.Combine(services.Paths.Root, "settings.json")));
        // Cleaning C:\Work as a directory would reach the protected Keep folder inside it, so
        // IgnoreRefusal returns a reason.
        Assert.NotNull(guard.IgnoreRefusal(@"C:\Work", isDirectory: true));
    }

    /// <summary>
    /// Each value of each variable is expanded, so two values of A times two of B give four paths.
    /// A trailing backslash on a value does not double up, and an unknown variable yields no path
    /// at all. Forward and doubled slashes collapse to one backslash, and "%%" is a literal "%".
    /// </summary>
    [Theory]
    [InlineData(@"%A%\x", @"C:\a\x|D:\b\x")]
    [InlineData(@"%A%\%B%", @"C:\a\1|C:\a\2|D:\b\1|D:\b\2")]
    [InlineData(@"%MISSING%\x", "")]
    [InlineData(@"C:/tools//50%%\y", @"C:\tools\50%\y")]
    public void Templates_expand_each_value_of_each_variable(string template, string expected)
    {
        var env = new MapEnvironmentResolver().Map("A", @"C:\a", @"D:\b\").Map("B", "1", "2");

        Assert.Equal(expected, string.Join("|", PathTemplate.Expand(template, env)));
    }

    /// <summary>
    /// A bare pattern is matched against the name; one with a folder part must also match the
    /// trailing parts of the path, so logs\*.txt matches under \logs\ but not under \data\.
    /// </summary>
    [Theory]
    [InlineData("*.log", "a.log", @"C:\x\a.log", true)]
    [InlineData("*.log", "a.logs", @"C:\x\a.logs", false)]
    [InlineData(@"logs\*.txt", "a.txt", @"C:\app\logs\a.txt", true)]
    [InlineData(@"logs\*.txt", "a.txt", @"C:\app\data\a.txt", false)]
    public void Globs_match_names_or_trailing_path_parts(string pattern, string name, string path, bool matches) =>
        Assert.Equal(matches, PathTemplate.GlobMatches(pattern, name, path));

    /// <summary>
    /// In these rows an entry is an orphan only when it names a location and that location is
    /// missing. An MsiExec command names no program path. System components and Windows Installer
    /// entries are not orphans even when their folder is gone.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Apps\Gone", null, false, false, true)]
    [InlineData(@"C:\Apps\Here", null, false, false, false)]
    [InlineData(null, @"""C:\Apps\Gone\uninst.exe"" /S", false, false, true)]
    [InlineData(null, @"""C:\Apps\Here\uninst.exe"" /S", false, false, false)]
    [InlineData(null, "MsiExec.exe /X{1234}", false, false, false)]
    [InlineData(@"C:\Apps\Gone", null, true, false, false)]
    [InlineData(@"C:\Apps\Gone", null, false, true, false)]
    [InlineData(null, null, false, false, false)]
    public void Uninstall_entries_are_orphans_only_when_every_named_location_is_gone(
        string? location, string? uninstall, bool systemComponent, bool windowsInstaller, bool orphan)
    {
        var entry = new UninstallEntry(@"HKCU\X", "Some App", location, uninstall, null, systemComponent, windowsInstaller);
        // Both existence callbacks get the same check: only paths under C:\Apps\Here exist.
        bool Exists(string p) => p.StartsWith(@"C:\Apps\Here", StringComparison.OrdinalIgnoreCase);

        Assert.Equal(orphan, OrphanDetector.EvaluateUninstallEntry(entry, Exists, Exists).IsOrphan);
    }

    /// <summary>
    /// The last two rows differ only in how old the folder's program is, 10 days against 400,
    /// judged with the 180 passed to EvaluateFolder.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Program Files\Common Files", 3, 400, false)]   // never an orphan by name
    [InlineData(@"C:\Program Files\Kept\bin", 3, 400, false)]       // inside an install location
    [InlineData(@"C:\Program Files\Stale", 0, null, true)]          // empty
    [InlineData(@"C:\Program Files\Stale", 3, 10, false)]           // a program changed lately
    [InlineData(@"C:\Program Files\Stale", 3, 400, true)]
    public void Folders_are_orphans_when_unclaimed_and_their_programs_are_old(string path, int files, int? exeDaysOld, bool orphan)
    {
        // An index holding one install location, so Kept\bin lies inside a claimed folder.
        var index = new InstallIndex([new UninstallEntry(@"HKLM\K", "Kept Thing", @"C:\Program Files\Kept", null, null, false, false)], [], []);
        // The candidate's name is the last path segment, and its program date is exeDaysOld days
        // before Now, or null when there is none.
        var candidate = new OrphanDetector.Candidate(path, path[(path.LastIndexOf('\\') + 1)..],
            exeDaysOld is { } d ? Now.AddDays(-d) : null, Now.AddDays(-1), files, 1000);

        Assert.Equal(orphan, OrphanDetector.EvaluateFolder(candidate, index, Now, 180).IsOrphan);
    }

    /// <summary>
    /// A quoted command yields the quoted path, and an unquoted one yields the path ending in .exe.
    /// MsiExec and rundll32 commands yield null.
    /// </summary>
    [Theory]
    [InlineData(@"""C:\Program Files\App\app.exe"" --uninstall", @"C:\Program Files\App\app.exe")]
    [InlineData(@"C:\Program Files\App\unins000.exe /SILENT", @"C:\Program Files\App\unins000.exe")]
    [InlineData("MsiExec.exe /X{1234}", null)]
    [InlineData("rundll32 shell32.dll,Control_RunDLL", null)]
    public void Commands_yield_the_program_they_launch(string command, string? expected) =>
        Assert.Equal(expected, InstallRegistry.ExtractPath(command));

    [Fact]
    public void Dism_analysis_sums_backups_and_cache_and_reads_the_recommendation()
    {
        // Backups of 1.50 GB plus cache of 512 MB sum to 1536 + 512 MiB, and the store's reported
        // total is left out; output without these lines fails to parse.
        const string output = """
            Windows Explorer Reported Size of Component Store : 8.50 GB
            Backups and Disabled Features : 1.50 GB
            Cache and Temporary Data : 512.00 MB
            Component Store Cleanup Recommended : Yes
            """;

        Assert.True(CategoryScanner.TryParseDismAnalysis(output, out var bytes, out var recommended));
        Assert.Equal(1536L * 1024 * 1024 + 512L * 1024 * 1024, bytes);
        Assert.True(recommended);
        Assert.False(CategoryScanner.TryParseDismAnalysis("Error: 740", out _, out _));
    }

    [Fact]
    public void Shortcuts_yield_their_local_target_past_the_item_id_list()
    {
        // The header, a 4-byte item ID list and the link info follow one another, so Parse must
        // step over the list by its size to reach the path.
        var lnk = new byte[0x4C + 4 + 0x1C + 32];
        BitConverter.GetBytes(0x4C).CopyTo(lnk, 0);
        BitConverter.GetBytes(0x1 | 0x2).CopyTo(lnk, 20);           // item-ID list, link info
        BitConverter.GetBytes((ushort)2).CopyTo(lnk, 0x4C);         // a list holding only its terminator
        var info = 0x4C + 4;
        BitConverter.GetBytes(0x1C + 32).CopyTo(lnk, info);         // LinkInfoSize
        BitConverter.GetBytes(0x1C).CopyTo(lnk, info + 4);          // ANSI-only header
        BitConverter.GetBytes(1).CopyTo(lnk, info + 8);             // VolumeIDAndLocalBasePath
        BitConverter.GetBytes(0x1C).CopyTo(lnk, info + 16);         // LocalBasePathOffset
        BitConverter.GetBytes(0x1C + 31).CopyTo(lnk, info + 24);    // CommonPathSuffixOffset: ""
        // The 21-byte path leaves zero bytes at the end of the 32, which end the path and make the
        // suffix at the last byte empty.
        Encoding.ASCII.GetBytes(@"C:\Apps\Tool\tool.exe").CopyTo(lnk, info + 0x1C);

        Assert.Equal(@"C:\Apps\Tool\tool.exe", ShortcutParser.Parse(lnk));
        // Cut off after the header plus 8 bytes, the link info is incomplete and Parse returns
        // null rather than throwing.
        Assert.Null(ShortcutParser.Parse(lnk.AsSpan(0, 0x4C + 8)));
    }
}
