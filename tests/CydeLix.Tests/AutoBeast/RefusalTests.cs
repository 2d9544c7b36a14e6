/*
 * Checks that AutoBeast RPC calls refuse bad input. On scan, unknown vector or profile ids fail
 * with -32602, the JSON-RPC invalid-params code. On plan, execute and run, ids that name nothing
 * fail with the not-found code. A real scan and plan then show execute refusing three things: an
 * acknowledgement for a vector the plan does not hold, turning quarantine off, and a plan whose
 * only vector has since been locked in settings.
 */
using CydeLix.Core.Jobs;
using CydeLix.Core.Rpc;
using CydeLix.Engines.AutoBeast;
using static CydeLix.Tests.AutoBeast.AutoBeastTestKit;

namespace CydeLix.Tests.AutoBeast;

public class RefusalTests
{
    /// <summary>
    /// Requires the call to throw RpcException and yields its Code, so each refusal is checked by
    /// its code alone.
    /// </summary>
    private static async Task<int> CodeOf(Func<Task> call) => (await Assert.ThrowsAsync<RpcException>(call)).Code;

    [Fact]
    public async Task Requests_naming_unknown_or_changed_things_are_refused()
    {
        var rig = await StartAsync();
        var r = rig.Router;
        // Gives the scan a 4000-byte Riot log to find, so the later scan and plan have a real
        // finding to work with.
        Write(Path.Combine(rig.Local, "Riot Games", "Riot Client", "Logs"), "client.log", 4000);
        // Takes the not-found code from the factory, so the checks do not depend on its number.
        var notFound = RpcException.NotFound("x").Code;

        Assert.Equal(-32602, await CodeOf(() => r.InvokeAsync<AutoBeastScanHandle>("autobeast.scan", new { vectorIds = new[] { "no.such" } })));
        Assert.Equal(-32602, await CodeOf(() => r.InvokeAsync<AutoBeastScanHandle>("autobeast.scan", new { profileId = "no-such" })));
        Assert.Equal(notFound, await CodeOf(() => r.InvokeAsync<ExecutionPlan>("autobeast.plan", new { scanId = "scan-none" })));
        Assert.Equal(notFound, await CodeOf(() => r.InvokeAsync<JobHandle>("autobeast.execute", new { planId = "plan-none" })));
        Assert.Equal(notFound, await CodeOf(() => r.InvokeAsync<JobHandle>("autobeast.run", new { profileId = "no-such" })));

        var map = await ScanAsync(rig, new { vectorIds = new[] { "gaming.riot.logs-dumps" } });
        var plan = (await r.InvokeAsync<ExecutionPlan>("autobeast.plan", new { scanId = map.ScanId, aggressiveness = "conservative" }))!;
        Assert.Equal(-32602, await CodeOf(() => r.InvokeAsync<JobHandle>("autobeast.execute",
            new { planId = plan.PlanId, acknowledged = new[] { "windows.rdp.bitmapcache" } })));
        Assert.Equal(-32602, await CodeOf(() => r.InvokeAsync<JobHandle>("autobeast.execute",
            new { planId = plan.PlanId, options = new { quarantine = false } })));
        // Locking the plan's only vector after planning makes the same plan fail at execute time.
        await r.InvokeAsync<AutoBeastSettings>("autobeast.settings.set", new { lockedVectorIds = new[] { "gaming.riot.logs-dumps" } });
        Assert.Equal(-32602, await CodeOf(() => r.InvokeAsync<JobHandle>("autobeast.execute", new { planId = plan.PlanId })));
    }
}
