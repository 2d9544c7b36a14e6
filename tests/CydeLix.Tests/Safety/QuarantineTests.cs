/*
 * Covers the quarantine vault: moving a file and a folder in, listing, restoring and purging
 * through router jobs, restoring onto a taken path, a copy-based move, refused targets, and
 * age-based maintenance. Restore and purge return a job handle, and each test waits on
 * services.Jobs before checking the disk. The maintenance test builds its own vault with a
 * retention delegate and an injected clock, so item ages are exact.
 */
using CydeLix.Core.Jobs;
using CydeLix.Core.Safety;
using CydeLix.Engines.Safety;
using static CydeLix.Tests.Safety.SafetyTestKit;

namespace CydeLix.Tests.Safety;

public class QuarantineTests
{
    [Fact]
    public async Task A_file_and_a_folder_are_vaulted_listed_restored_and_purged()
    {
        var (services, _) = Start();
        var router = services.Router;
        var dir = TempDir();
        var file = Write(dir, "a.txt", "hello");
        var written = new DateTime(2020, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        // A fixed past write time lets the restore be checked for keeping the original timestamp.
        File.SetLastWriteTimeUtc(file, written);
        var folder = Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName;
        Write(folder, "b.bin", "12345");

        var f = await services.Quarantine!.QuarantineAsync(file, QuarantineSource.Manual);
        var d = await services.Quarantine.QuarantineAsync(folder, QuarantineSource.Manual);
        Assert.False(File.Exists(file) || Directory.Exists(folder));

        var list = await router.InvokeAsync<QuarantineSummary>("safety.quarantine.list");
        // The total is the 5 bytes of "hello" plus the 5 of "12345".
        Assert.Equal((2, 10L), (list!.Count, list.TotalBytes));
        Assert.True(d.IsDirectory);

        var restore = await router.InvokeAsync<JobHandle>("safety.quarantine.restore", new { ids = new[] { f.Id } });
        // The job reports one item restored, and the file returns with its content and write time.
        Assert.Equal(1, (await services.Jobs.WaitAsync(restore!.JobId)).Succeeded);
        Assert.Equal("hello", File.ReadAllText(file));
        Assert.Equal(written, File.GetLastWriteTimeUtc(file));

        var purge = await router.InvokeAsync<JobHandle>("safety.quarantine.purge", new { ids = new[] { d.Id } });
        // Purging the folder item reclaims its 5 bytes.
        Assert.Equal(5, (await services.Jobs.WaitAsync(purge!.JobId)).BytesReclaimed);
        Assert.Equal(0, (await router.InvokeAsync<QuarantineSummary>("safety.quarantine.list"))!.Count);
        // Emptied batches leave no folder behind.
        Assert.Empty(Directory.EnumerateFileSystemEntries(services.Paths.Quarantine));
    }

    [Fact]
    public async Task A_restore_onto_a_taken_path_lands_beside_it()
    {
        var (services, _) = Start();
        var dir = TempDir();
        var file = Write(dir, "notes.txt", "old");
        var item = await services.Quarantine!.QuarantineAsync(file, QuarantineSource.Cleaner);
        // A new file now holds the original path.
        File.WriteAllText(file, "new");

        var restore = await services.Router.InvokeAsync<JobHandle>("safety.quarantine.restore", new { ids = new[] { item.Id } });
        await services.Jobs.WaitAsync(restore!.JobId);

        Assert.Equal("new", File.ReadAllText(file));
        // The vaulted copy lands beside it with " (restored)" before the extension, and the newer
        // file is left alone.
        Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "notes (restored).txt")));
    }

    [Fact]
    public async Task A_move_to_another_drive_onto_a_taken_path_leaves_what_was_there()
    {
        var dir = TempDir();
        var source = Write(dir, "a.txt", "moving");
        var taken = Write(dir, "b.txt", "mine");

        // With overwrite false and the target taken, the copy-based move throws an IOException,
        // and neither file changes.
        await Assert.ThrowsAnyAsync<IOException>(() => FileOps.MoveByCopyAsync(source, taken, false, default));
        Assert.Equal(("moving", "mine"), (File.ReadAllText(source), File.ReadAllText(taken)));
    }

    [Fact]
    public async Task Protected_paths_the_vault_and_volume_roots_are_refused()
    {
        var (services, _) = Start();
        var own = Write(services.Paths.Root, "mine.txt", "x");
        var vault = services.Quarantine!;

        // Refused targets are a file inside the app's own root, the folder holding that root, and
        // the volume root. Each throws ArgumentException, and the vault stays empty.
        await Assert.ThrowsAsync<ArgumentException>(() => vault.QuarantineAsync(own, QuarantineSource.Manual));
        await Assert.ThrowsAsync<ArgumentException>(() => vault.QuarantineAsync(Path.GetDirectoryName(services.Paths.Root)!, QuarantineSource.Manual));
        await Assert.ThrowsAsync<ArgumentException>(() => vault.QuarantineAsync(Path.GetPathRoot(own)!, QuarantineSource.Manual));
        Assert.True(File.Exists(own));
        Assert.Equal(0, (await vault.ListAsync()).Count);
    }

    [Fact]
    public async Task Maintenance_purges_only_items_past_their_retention()
    {
        var dir = TempDir();
        var now = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Retention comes from a delegate returning 30 days, and the clock is read through a
        // lambda, so moving now changes item ages.
        var vault = new QuarantineVault(Path.Combine(dir, "vault"), () => 30, clock: () => now);
        await vault.QuarantineAsync(Write(dir, "old.log", "1"), QuarantineSource.Cleaner);
        now = now.AddDays(29);
        var young = await vault.QuarantineAsync(Write(dir, "young.log", "2"), QuarantineSource.Cleaner);
        now = now.AddDays(1);

        // At run time the first item is 30 days old and the second one day old, so only the first
        // expires. An item exactly at the retention age counts as past it.
        var result = await vault.RunMaintenanceAsync();

        Assert.Equal(1, result.ExpiredCount);
        Assert.Equal(young.Id, Assert.Single((await vault.ListAsync()).Items).Id);
    }
}
