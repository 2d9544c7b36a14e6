/*
 * Covers two stores that write to files under the test services' paths, plus a path check. The
 * settings store sanitizes a JSON patch and saves it. The audit log filters by action prefix and
 * by time. Each store is proved to persist by opening a new instance on the same file and reading
 * the data back. AppPaths decides whether a path lies inside the data root.
 */
using System.Text.Json;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Settings;

namespace CydeLix.Tests.Core;

public class SettingsAndAuditTests
{
    [Fact]
    public void Settings_patch_is_sanitized_persisted_and_reloaded()
    {
        var services = AppServices.CreateForTests();
        // A fontScale of 3.0 is cut to 1.6, while the two enum names are parsed case-insensitively
        // from camel case and kept.
        var patch = JsonDocument.Parse("""{"fontScale":3.0,"colorBlindMode":"deuteranopia","safetyTier":"aggressive"}""").RootElement;

        var next = services.Settings.Patch(patch);

        Assert.Equal(1.6, next.FontScale);
        var reloaded = new SettingsStore(services.Paths.SettingsFile).Current;
        Assert.Equal(ColorBlindMode.Deuteranopia, reloaded.ColorBlindMode);
        Assert.Equal(SafetyTier.Aggressive, reloaded.SafetyTier);
        // A fresh AppSettings defaults to no color-blind mode, so the reloaded Deuteranopia value
        // must have come from the file.
        Assert.Equal(ColorBlindMode.None, new AppSettings().ColorBlindMode);
    }

    [Fact]
    public void Audit_entries_are_queried_newest_first_by_action_prefix_and_survive_a_reload()
    {
        var services = AppServices.CreateForTests();
        services.Audit.Append("clean.execute", "C:\\Temp", AuditOutcome.Success, 10, detail: "first");
        services.Audit.Append("profile.run", outcome: AuditOutcome.Cancelled, actor: AuditActor.Scheduler);
        services.Audit.Append("clean.undo", detail: "second");

        // The prefix "clean" matches clean.execute and clean.undo but not profile.run. That gives
        // Total 2, with the later "second" entry listed first.
        var page = services.Audit.Query(action: "clean");
        Assert.Equal(2, page.Total);
        Assert.Equal(new[] { "second", "first" }, page.Entries.Select(e => e.Details));
        Assert.Empty(services.Audit.Query(sinceUtc: DateTime.UtcNow.AddMinutes(1)).Entries);

        var reloaded = new AuditLog(services.Paths.AuditFile).Query(action: "profile");
        Assert.Equal(AuditActor.Scheduler, Assert.Single(reloaded.Entries).Actor);
    }

    [Fact]
    public void Own_path_is_the_data_root_and_below_it_not_a_sibling()
    {
        var paths = new AppPaths(Path.Combine(Path.GetTempPath(), "CydeLixTests", Guid.NewGuid().ToString("N")));
        Assert.True(paths.IsOwnPath(Path.Combine(paths.Root, "quarantine", "a")));
        Assert.True(paths.IsOwnPath(paths.Root));
        // Root + "-data" starts with the root as a string, so the check has to compare whole path
        // segments and not raw prefixes.
        Assert.False(paths.IsOwnPath(paths.Root + "-data"));
    }
}
