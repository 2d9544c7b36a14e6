using System.Text.Json;
using CydeLix.Core;
using CydeLix.Core.Jobs;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Insights;
using CydeLix.Engines.Safety;
using CydeLix.Stubs.Insights;

namespace CydeLix.Tests.Insights;

/// <summary>
/// The module wired the way Program.Main wires it: the real Safety module first, then Insights over
/// the probe and schtasks stand-ins. Engines that are not in this branch (Cleaner, Startup, Thermal,
/// the App's save dialog) are answered by stand-in handlers on the router.
/// </summary>
internal static class InsightsTestKit
{
    public const long GiB = 1L << 30;

    public static (AppServices Services, InsightsModule Module, FakeSystemProbe Probe, FakeSchtasks Tasks) Start()
    {
        var services = AppServices.CreateForTests();
        new SafetyModule(services).Register(services.Router);
        var probe = new FakeSystemProbe(Path.Combine(services.Paths.Root, "machine"));
        probe.DriveList.Add(new DriveInfoDto
        {
            Id = "C:", Letter = "C", TotalBytes = 100 * GiB, FreeBytes = 40 * GiB, UsedBytes = 60 * GiB,
            Kind = "ssd", IsSystem = true, IsReady = true,
        });
        var tasks = new FakeSchtasks();
        var module = new InsightsModule(services, probe, tasks);
        module.Register(services.Router);
        return (services, module, probe, tasks);
    }

    /// <summary>Polls until <paramref name="probe"/> gives a value (background work such as report building).</summary>
    public static async Task<T> Eventually<T>(Func<Task<T?>> probe) where T : class
    {
        for (var i = 0; i < 100; i++)
        {
            if (await probe() is { } value) return value;
            await Task.Delay(50);
        }
        throw new TimeoutException("The expected state was not reached.");
    }

    /// <summary>A handler that records its params and answers with <paramref name="answer"/>.</summary>
    public static List<JsonElement> StandIn(this RpcRouter router, string method, Func<JsonElement, object?> answer)
    {
        var calls = new List<JsonElement>();
        router.Register<JsonElement, object?>(method, (p, _) =>
        {
            lock (calls) calls.Add(p.ValueKind == JsonValueKind.Undefined ? p : p.Clone());
            return Task.FromResult(answer(p));
        });
        return calls;
    }

    /// <summary>
    /// Cleaner stand-in (001 is not in this branch), answering with the shapes of its records:
    /// categories with group and riskTier, an analysis that completes with <c>cleaner.complete</c>,
    /// a preview, and an execute that runs a Clean job under the given parent.
    /// </summary>
    public static Dictionary<string, List<JsonElement>> Cleaner(AppServices services)
    {
        var router = services.Router;
        return new()
        {
            ["cleaner.categories"] = router.StandIn("cleaner.categories", _ => new object[]
            {
                new { id = "temp", group = "system", riskTier = "safe" },
                new { id = "browser-cache", group = "browsers", riskTier = "safe" },
                new { id = "recycle", group = "recycleBin", riskTier = "low" },
                new { id = "update-cache", group = "windowsUpdate", riskTier = "medium" },
            }),
            ["cleaner.analyze"] = router.StandIn("cleaner.analyze", p =>
            {
                _ = Task.Run(async () =>
                {
                    await Task.Delay(20);
                    router.Emit("cleaner.complete", new { analysisId = "an-1", totalBytes = 5000, totalCount = 5 });
                });
                return new { analysisId = "an-1" };
            }),
            ["cleaner.preview"] = router.StandIn("cleaner.preview", _ => new { bytes = 3000, count = 3 }),
            ["cleaner.execute"] = router.StandIn("cleaner.execute", p => services.Jobs.Start(JobKind.Clean, ctx =>
            {
                ctx.Outcome.Ok(2000);
                ctx.Outcome.Ok(1000);
                return Task.FromResult(ctx.Outcome);
            }, parentJobId: p.GetProperty("parentJobId").GetString())),
        };
    }
}
