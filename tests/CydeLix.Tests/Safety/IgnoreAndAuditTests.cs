/*
 * Exercises the ignore list and the audit log over the router with SafetyTestKit.Start, plus the
 * guide's app categorizer. Each ignore change is checked by reading back entries or test results.
 * The audit query at the end relies on every earlier change having been logged in order. The
 * export test registers an "app.exportFile" handler that records the request and returns either a
 * save path or a cancellation.
 */
using CydeLix.Core.Audit;
using CydeLix.Core.Ignore;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Safety;
using static CydeLix.Tests.Safety.SafetyTestKit;

namespace CydeLix.Tests.Safety;

public class IgnoreAndAuditTests
{
    [Fact]
    public async Task The_ignore_list_is_managed_over_rpc_and_every_change_is_audited()
    {
        var (services, _) = Start();
        var router = services.Router;

        var added = await router.InvokeAsync<IgnoreEntry>("ignore.add", new { kind = "path", value = @"C:\Games\Steam", mode = "protect" });
        // Only the path under the protected folder matches, and it reports the matching entry's
        // id. The other path gets false and a null id.
        var tested = await router.InvokeAsync<IReadOnlyList<IgnoreTestResult>>("ignore.test",
            new { paths = new[] { @"C:\Games\Steam\steam.exe", @"C:\Temp\x.tmp" } });
        Assert.Equal([(true, added!.Id), (false, null)], tested!.Select(t => (t.Protected, t.EntryId)));
        var updated = await router.InvokeAsync<IgnoreEntry>("ignore.update", new { id = added.Id, mode = "ignore" });
        Assert.Equal(IgnoreMode.Ignore, updated!.Mode);
        Assert.Equal(1, (await router.InvokeAsync<IgnoreRemoveResult>("ignore.remove", new { ids = new[] { added.Id } }))!.Removed);

        // Entries added together share a batch id, which removeBatch later uses to take both away
        // at once.
        var many = await router.InvokeAsync<IgnoreAddManyResult>("ignore.addMany", new
        {
            entries = new object[] { new { kind = "extension", value = "iso" }, new { kind = "program", value = "obs64.exe" } },
            source = "guide",
        });
        Assert.Equal(2, (await router.InvokeAsync<IReadOnlyList<IgnoreEntry>>("ignore.list"))!.Count);
        Assert.Equal(2, (await router.InvokeAsync<IgnoreRemoveBatchResult>("ignore.removeBatch", new { batchId = many!.BatchId }))!.Removed);
        Assert.Empty((await router.InvokeAsync<IReadOnlyList<IgnoreEntry>>("ignore.list"))!);
        Assert.Contains(((RecordingEventSink)router.Sink).Events, e => e.Item1 == "ignore.changed");

        // The "ignore." filter matches all five ignore actions. They come back newest first, the
        // reverse of the call order above.
        var page = await router.InvokeAsync<AuditPage>("safety.audit", new { action = "ignore." });
        Assert.Equal(["ignore.removeBatch", "ignore.addMany", "ignore.remove", "ignore.update", "ignore.add"],
            page!.Entries.Select(e => e.Action));
    }

    [Fact]
    public async Task The_audit_export_goes_to_the_host_and_is_audited_unless_cancelled()
    {
        var (services, _) = Start();
        var router = services.Router;
        ExportFileRequest? asked = null;
        var cancel = false;
        // Keeps the latest request. The returned path is what the audit entry records as its
        // target.
        router.Register<ExportFileRequest, ExportFileResult>("app.exportFile", (p, _) =>
        {
            asked = p;
            return Task.FromResult(new ExportFileResult(cancel ? null : "/saved/audit.csv", cancel));
        });
        services.Audit.Append("cleaner.clean", "C:\\Temp", detail: "3 files");

        // "CSV" in capitals is accepted, so the format is matched ignoring case.
        await router.InvokeAsync<ExportFileResult>("safety.exportAudit", new { format = "CSV" });
        cancel = true;
        await router.InvokeAsync<ExportFileResult>("safety.exportAudit", new { format = "html" });

        // asked holds the second, cancelled html request, whose file name and MIME type follow the
        // format.
        Assert.Equal(("cydelix-audit.html", "text/html"), (asked!.SuggestedName, asked.Mime));
        // Only the saved export is audited; the cancelled one leaves no entry.
        Assert.Single(services.Audit.All(), e => e.Action == "safety.audit.export" && e.Target == "/saved/audit.csv");
        var bad = await Assert.ThrowsAsync<RpcException>(() => router.InvokeAsync<ExportFileResult>("safety.exportAudit", new { format = "pdf" }));
        Assert.Equal(RpcErrorCodes.InvalidParams, bad.Code);
    }

    /// <summary>
    /// Adobe publishes two of these apps, so the app name decides: Reader is productivity and
    /// Photoshop creative. A name and publisher that match nothing fall to Other.
    /// </summary>
    [Theory]
    [InlineData("Adobe Acrobat Reader", "Adobe", GuideAppCategory.Productivity)]
    [InlineData("Adobe Photoshop 2024", "Adobe", GuideAppCategory.Creative)]
    [InlineData("Bitwarden", "Bitwarden Inc.", GuideAppCategory.Security)]
    [InlineData("Steam", "Valve Corporation", GuideAppCategory.Game)]
    [InlineData("Some Tool", "", GuideAppCategory.Other)]
    public void Guide_apps_take_the_first_matching_category(string name, string publisher, GuideAppCategory expected)
        => Assert.Equal(expected, IgnoreGuideDetector.Categorize(name, publisher));
}
