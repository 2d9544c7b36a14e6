/*
 * Tests the rules under the startup engines without calling Windows. Most cases are static calls
 * driven by data tables. Two tests go through fakes instead: startup.list on a FakeRegistry checks
 * advice for updater entries, and OptionalFeatures on a FakeProcessRunner checks how dism exit
 * codes and feature names are handled.
 */
using CydeLix.Engines.Startup;
using CydeLix.Engines.Startup.Debloat;
using CydeLix.Engines.Startup.Services;
using CydeLix.Engines.Startup.Startup;
using CydeLix.Stubs.Startup;
using Microsoft.Win32;
using ProcessResult = CydeLix.Engines.Startup.Abstractions.ProcessResult;

namespace CydeLix.Tests.Startup;

/// <summary>The rules and parsers under the Windows calls: ids, approval bytes, impact, advice, services, tasks, Store apps and DISM.</summary>
public class StartupRulesTests
{
    /// <summary>
    /// The id is kind|scope|view|key split on the first three bars only, so a key with its own bar
    /// such as a|b survives and ToString gives back the same text; three parts alone fail.
    /// </summary>
    [Theory]
    [InlineData("run|user|64|OneDrive", "run", StartupScope.User, RegistryView.Registry64, "OneDrive")]
    [InlineData("run|machine|32|a|b", "run", StartupScope.Machine, RegistryView.Registry32, "a|b")]
    [InlineData("folder|machine|64|Zoom.lnk", "folder", StartupScope.Machine, RegistryView.Registry64, "Zoom.lnk")]
    public void A_startup_id_parses_and_round_trips(string text, string kind, StartupScope scope, RegistryView view, string key)
    {
        Assert.True(StartupItemId.TryParse(text, out var id));
        Assert.Equal((kind, scope, view, key), (id.Kind, id.Scope, id.View, id.Key));
        Assert.Equal(text, id.ToString());
        Assert.False(StartupItemId.TryParse("run|user|64", out _));
    }

    /// <summary>
    /// Run entries from either scope share StartupApproved\Run unless read through the 32-bit view,
    /// which uses Run32; folder entries use StartupFolder.
    /// </summary>
    [Theory]
    [InlineData("run|user|64|X", @"\StartupApproved\Run")]
    [InlineData("run|machine|64|X", @"\StartupApproved\Run")]
    [InlineData("run|machine|32|X", @"\StartupApproved\Run32")]
    [InlineData("folder|user|64|X.lnk", @"\StartupApproved\StartupFolder")]
    public void Each_entry_keeps_its_on_off_state_where_windows_looks_for_it(string id, string keyEnd)
    {
        StartupItemId.TryParse(id, out var parsed);
        Assert.EndsWith(keyEnd, StartupEngine.ApprovedKey(parsed));
    }

    /// <summary>
    /// A missing value counts as enabled, and bytes after the first, such as the 1 and 2 in the
    /// third case, play no part.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData(new byte[] { 2, 0, 0, 0 }, true)]
    [InlineData(new byte[] { 6, 0, 0, 0 }, true)]
    [InlineData(new byte[] { 3, 0, 0, 0, 1, 2 }, false)]
    [InlineData(new byte[] { 7, 0, 0, 0 }, false)]
    public void An_approval_value_is_off_when_its_first_byte_is_odd(byte[]? value, bool enabled) =>
        Assert.Equal(enabled, StartupEngine.IsApproved(value));

    /// <summary>
    /// ApprovalValue returns 12 bytes whose flag reads back through IsApproved; for the off value,
    /// bytes 4 to 11 hold the given UTC time as a FILETIME.
    /// </summary>
    [Fact]
    public void The_values_written_read_back_as_written_with_the_time_of_switching_off()
    {
        var when = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        var off = StartupEngine.ApprovalValue(false, when);
        Assert.Equal((12, false, true), (off.Length, StartupEngine.IsApproved(off), StartupEngine.IsApproved(StartupEngine.ApprovalValue(true, when))));
        Assert.Equal(when.ToFileTimeUtc(), BitConverter.ToInt64(off, 4));
    }

    /// <summary>
    /// Both inputs null give Unknown and 0; in these rows the CPU score grows by one point per 20
    /// ms (300 to 15, 1500 to 75) and 9000 ms is held at 100, while 4,000,000 disk bytes alone
    /// reach 64 and High.
    /// </summary>
    [Theory]
    [InlineData(null, null, ImpactLevel.Unknown, 0)]
    [InlineData(100L, 100_000L, ImpactLevel.Low, 5)]
    [InlineData(300L, 0L, ImpactLevel.Medium, 15)]
    [InlineData(0L, 4_000_000L, ImpactLevel.High, 64)]
    [InlineData(1500L, 0L, ImpactLevel.High, 75)]
    [InlineData(9000L, 0L, ImpactLevel.High, 100)]
    public void Impact_follows_the_cpu_and_disk_bands(long? cpuMs, long? diskBytes, ImpactLevel level, int score) =>
        Assert.Equal((level, score), StartupAdvice.Impact(cpuMs, diskBytes));

    /// <summary>
    /// Essential entries such as SecurityHealth are kept and flagged essential, RtkAudUService is
    /// kept without the flag, and an unknown name such as Reset Helper gets no suggestion.
    /// </summary>
    [Theory]
    [InlineData("SecurityHealth", @"C:\Windows\system32\SecurityHealthSystray.exe", SuggestionAction.Keep, true)]
    [InlineData("RtkAudUService", null, SuggestionAction.Keep, false)]
    [InlineData("GoogleUpdate", null, SuggestionAction.Disable, false)]
    [InlineData("Steam", @"C:\Program Files (x86)\Steam\steam.exe", SuggestionAction.Disable, false)]
    [InlineData("Discord", null, SuggestionAction.Delay, false)]
    [InlineData("Reset Helper", null, null, false)]
    public void Advice_comes_from_the_entrys_name_and_program(string name, string? exe, SuggestionAction? action, bool essential)
    {
        var (suggestion, isEssential) = StartupAdvice.For(name, exe);
        Assert.Equal((action, essential), (suggestion?.Action, isEssential));
    }

    /// <summary>
    /// Discord starts through Update.exe yet still gets its own Delay advice, while a plain updater
    /// entry is advised off.
    /// </summary>
    [Fact]
    public async Task An_app_started_through_its_updater_is_advised_by_its_own_rule_and_a_plain_updater_is_off()
    {
        var registry = new FakeRegistry();
        registry.Values[@"CurrentUser\Software\Microsoft\Windows\CurrentVersion\Run"] = new()
        {
            ["Discord"] = @"C:\Users\u\AppData\Local\Discord\Update.exe --processStart Discord.exe",
            ["GoogleUpdate"] = @"C:\Google\Update\GoogleUpdate.exe /c",
        };
        var services = CydeLix.Core.AppServices.CreateForTests();
        new StartupModule(services, new FakeProcessRunner(), registry).Register(services.Router);
        var items = await services.Router.InvokeAsync<IReadOnlyList<StartupItem>>("startup.list") ?? [];
        Assert.Equal((SuggestionAction.Delay, SuggestionAction.Disable),
            (items.Single(i => i.Name == "Discord").Suggestion?.Action, items.Single(i => i.Name == "GoogleUpdate").Suggestion?.Action));
    }

    /// <summary>
    /// The quoted part wins when present, an unquoted path with spaces still yields the whole .exe
    /// path, a bare name such as rundll32 stops at the first space, and blank input yields null.
    /// </summary>
    [Theory]
    [InlineData("\"C:\\Program Files\\App\\app.exe\" --minimized", @"C:\Program Files\App\app.exe")]
    [InlineData(@"C:\Program Files\App\app.exe -silent", @"C:\Program Files\App\app.exe")]
    [InlineData(@"C:\Windows\system32\svchost.exe -k netsvcs -p", @"C:\Windows\system32\svchost.exe")]
    [InlineData("rundll32 shell32.dll,Control_RunDLL", "rundll32")]
    [InlineData("  ", null)]
    public void The_program_is_read_out_of_a_command_line(string command, string? exe) =>
        Assert.Equal(exe, CommandLine.ExecutablePath(command));

    /// <summary>
    /// Recommendations only lighten the start: WSearch on plain Auto is advised AutomaticDelayed
    /// but gets nothing once delayed, and DiagTrack goes from Manual to Disabled but gets nothing
    /// once Disabled; RpcSs and a Boot-start service are protected.
    /// </summary>
    [Theory]
    [InlineData("WSearch", "Auto", false, ServiceStartType.AutomaticDelayed, false)]
    [InlineData("WSearch", "Auto", true, null, false)]
    [InlineData("DiagTrack", "Disabled", false, null, false)]
    [InlineData("DiagTrack", "Manual", false, ServiceStartType.Disabled, false)]
    [InlineData("RpcSs", "Auto", false, null, true)]
    [InlineData("VendorDriverSvc", "Boot", false, null, true)]
    public void A_service_is_recommended_only_a_lighter_start_and_parts_of_windows_are_protected(
        string name, string mode, bool delayed, ServiceStartType? recommended, bool isProtected)
    {
        // protectedByUser is false, so IsProtected reflects the built-in rules alone.
        var info = ServiceEngine.Describe(new ServiceRow(name, name, null, "Running", mode, delayed, null, null, 0), null, protectedByUser: false);
        Assert.Equal((recommended, isProtected), (info.Recommendation?.StartType, info.IsProtected));
    }

    [Fact]
    public void An_unrated_service_is_left_alone()
    {
        // An unrated service rates High in SafeToDisable, falls in Other, maps the text Stopped to
        // ServiceStatus.Stopped and is not protected.
        var info = ServiceEngine.Describe(new ServiceRow("VendorSvc", "Vendor", null, "Stopped", "Auto", false, null, null, 0), null, protectedByUser: false);
        Assert.Equal((RiskTier.High, ServiceCategory.Other, ServiceStatus.Stopped, false), (info.SafeToDisable, info.Category, info.Status, info.IsProtected));
    }

    /// <summary>
    /// Only the Settings Enabled element decides: an enabled trigger does not turn the task on, a
    /// task without that element reads as on, and non-XML tool output gives null.
    /// </summary>
    [Theory]
    [InlineData("<Task xmlns='http://schemas.microsoft.com/windows/2004/02/mit/task'><Triggers><LogonTrigger><Enabled>true</Enabled></LogonTrigger></Triggers><Settings><Enabled>false</Enabled></Settings></Task>", false)]
    [InlineData("<Task><Triggers><BootTrigger><Enabled>false</Enabled></BootTrigger></Triggers><Settings><Hidden>true</Hidden></Settings></Task>", true)]
    [InlineData("ERROR: Access is denied.", null)]
    public void A_task_is_off_only_when_its_settings_say_so(string xml, bool? enabled) =>
        Assert.Equal(enabled, ScheduledTasks.IsEnabledInXml(xml));

    [Fact]
    public void Store_app_output_is_read_as_one_object_or_a_list_and_frameworks_are_never_matched()
    {
        // A single JSON object is accepted as a one-item list, and the string "True" reads as a
        // boolean.
        var one = AppxInventory.ParseJson("""{"Name":"Microsoft.BingNews","PackageFullName":"Microsoft.BingNews_1_x64__h","NonRemovable":"True"}""");
        Assert.True(Assert.Single(one).NonRemovable);

        var list = AppxInventory.ParseJson("""
            [{"Name":"Microsoft.BingNews","PackageFullName":"N_1_x64__h"},{"Name":"Microsoft.BingWeather","PackageFullName":"W_1_x64__h"},
             {"Name":"Microsoft.BingFramework","PackageFullName":"F_1_x64__h","IsFramework":true},{"Name":"","PackageFullName":"X"}]
            """);
        // Four objects give three packages; the wildcard match returns only the two non-framework
        // Bing packages, and a lowercase exact name matches regardless of case.
        Assert.Equal(3, list.Count);
        Assert.Equal(["Microsoft.BingNews", "Microsoft.BingWeather"], AppxInventory.Match(list, "Microsoft.Bing*").Select(p => p.Name));
        Assert.Equal(["Microsoft.BingNews"], AppxInventory.Match(list, "microsoft.bingnews").Select(p => p.Name));
        // Unparseable output yields an empty list rather than an exception.
        Assert.Empty(AppxInventory.ParseJson("not json"));
    }

    /// <summary>
    /// A full name has five underscore-separated fields, name, version, architecture, resource id
    /// and publisher hash; the resource id may be empty, as in the double underscore of the first
    /// case, and the four-field third case gives null.
    /// </summary>
    [Theory]
    [InlineData("Microsoft.BingNews_4.55.0.0_x64__8wekyb3d8bbwe", "Microsoft.BingNews", "4.55.0.0", "x64", "8wekyb3d8bbwe")]
    [InlineData("A_1.0_neutral_split.scale-100_hash", "A", "1.0", "neutral", "hash")]
    [InlineData("A_1.0_x64_hash", null, null, null, null)]
    public void A_package_full_name_splits_into_its_identity(string fullName, string? name, string? version, string? arch, string? hash) =>
        Assert.Equal(name is null ? null : (name, version!, arch!, hash!), AppxInventory.ParseFullName(fullName));

    [Fact]
    public async Task Dism_features_are_read_and_a_restart_needed_counts_as_success_while_a_bad_name_never_reaches_dism()
    {
        // Each Feature Name line starts a record and only its first State line counts, so
        // SMB1Protocol reads as disabled although a later line says Enabled.
        var text = "Feature Name : WorkFolders-Client\r\nState : Enabled\r\n\r\nFeature Name : SMB1Protocol\r\nState : Disabled with Payload Removed\r\nState : Enabled\r\n";
        Assert.Equal([("WorkFolders-Client", true), ("SMB1Protocol", false)],
            OptionalFeatures.ParseDismFeatures(text).Select(f => (f.Name, f.IsEnabled)));

        var runner = new FakeProcessRunner();
        // Exit code 3010 signals that a restart is required, and SetEnabledAsync still counts it
        // as success.
        runner.Tools["dism.exe"] = _ => new ProcessResult(3010, "The restart is required.", "", false);
        var features = new OptionalFeatures(runner, () => true);
        Assert.True((await features.SetEnabledAsync("WorkFolders-Client", false, CancellationToken.None)).Ok);
        // A name carrying a space and a switch is refused with ArgumentException before dism runs,
        // so the runner holds only the earlier call.
        await Assert.ThrowsAsync<ArgumentException>(() => features.SetEnabledAsync("X /Quiet", false, CancellationToken.None));
        Assert.Single(runner.Calls);
    }
}
