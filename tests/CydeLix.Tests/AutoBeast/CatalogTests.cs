/*
 * Checks the catalogue routes over RPC. It covers the vector list, guides for a manual vector and
 * an automatic one, the error for an unknown id, and the built-in profiles in their order.
 */
using CydeLix.Core.Rpc;
using CydeLix.Engines.AutoBeast;
using static CydeLix.Tests.AutoBeast.AutoBeastTestKit;

namespace CydeLix.Tests.AutoBeast;

public class CatalogTests
{
    [Fact]
    public async Task The_catalogue_guides_and_profiles_are_served()
    {
        var rig = await StartAsync();
        var vectors = (await rig.Router.InvokeAsync<IReadOnlyList<BloatVector>>("autobeast.vectors"))!;
        // Distinct ids are counted, so duplicated entries could not reach 129.
        Assert.Equal(129, vectors.Select(v => v.Id).Distinct().Count());
        Assert.Equal("conservative", vectors.Single(v => v.Id == "gaming.riot.logs-dumps").MinAggressiveness);

        var guided = await rig.Router.InvokeAsync<BloatGuide>("autobeast.guide", new { vectorId = "system.vss.old-restore-points" });
        Assert.StartsWith("Delete the oldest restore points one by one", guided!.Summary);
        Assert.Contains("vssadmin list shadowstorage", guided.Commands!);
        var automatic = await rig.Router.InvokeAsync<BloatGuide>("autobeast.guide", new { vectorId = "gaming.riot.logs-dumps" });
        Assert.Contains("automatically", automatic!.Summary);
        var missing = await Assert.ThrowsAsync<RpcException>(() => rig.Router.InvokeAsync<BloatGuide>("autobeast.guide", new { vectorId = "no.such" }));
        // NotFound("x") is built only to read its code, so the test does not hard-code the number.
        Assert.Equal(RpcException.NotFound("x").Code, missing.Code);

        var profiles = (await rig.Router.InvokeAsync<IReadOnlyList<AutoBeastProfile>>("autobeast.profiles"))!;
        // The sequences are compared in order, so the profiles must come back in exactly this
        // order.
        Assert.Equal(["daily-light", "weekly-deep", "space-emergency", "gaming-clean"], profiles.Select(p => p.Id));
    }
}
