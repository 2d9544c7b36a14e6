/*
 * Tests the restore point service over FakeSystemRestore with a fixed clock, plus the router's
 * refusal without elevation. The Service helper fixes elevation and settings and takes an optional
 * audit log, so listing, status, creation and reuse can be checked without Windows. The last test
 * reads DMTF time strings, whose trailing sign and number are an offset from UTC in minutes.
 */
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Rpc;
using CydeLix.Core.Settings;
using CydeLix.Engines.Safety;
using CydeLix.Stubs.Safety;
using static CydeLix.Tests.Safety.SafetyTestKit;

namespace CydeLix.Tests.Safety;

public class RestorePointTests
{
    private static readonly DateTime Now = new(2025, 3, 15, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Elevation and the clock are passed as delegates, and settings are a fresh default each time.
    /// </summary>
    private static RestorePointService Service(FakeSystemRestore api, bool elevated, AuditLog? audit = null) =>
        new(api, () => elevated, () => new AppSettings(), audit, () => Now);

    [Fact]
    public async Task Points_are_listed_newest_first_with_their_times()
    {
        var api = new FakeSystemRestore();
        api.Add("CydeLix: Before cleaning", Now.AddHours(-3));
        api.Add("Windows Update", Now.AddHours(-1));

        var points = await Service(api, elevated: false).ListAsync();

        // The list comes back newest first, the reverse of the order the points were added.
        Assert.Equal([("Windows Update", Now.AddHours(-1)), ("CydeLix: Before cleaning", Now.AddHours(-3))],
            points.Select(p => (p.Description, p.CreatedUtc)));
    }

    [Theory]
    [InlineData(true, true, true, null)]
    [InlineData(true, false, false, "administrator")]
    [InlineData(false, true, false, "turned off")]
    [InlineData(null, true, false, "could not determine")]
    public async Task Status_names_the_first_blocker(bool? protection, bool elevated, bool canCreate, string? reason)
    {
        // Protection that is off or unknown blocks creation even when elevated. With protection
        // on, the missing elevation is the reason given.
        var status = await Service(new FakeSystemRestore { Protection = protection }, elevated).StatusAsync();

        Assert.Equal(canCreate, status.CanCreate);
        if (reason is null) Assert.Null(status.Reason);
        else Assert.Contains(reason, status.Reason);
    }

    [Fact]
    public async Task Engines_reuse_a_recent_own_point_and_otherwise_get_a_new_one()
    {
        var services = AppServices.CreateForTests();
        var api = new FakeSystemRestore(() => Now);
        api.Add("CydeLix: Before cleaning", Now.AddHours(-30));
        api.Add("Windows Update", Now.AddHours(-2));
        var service = Service(api, elevated: true, services.Audit);

        // The app's own point is 30 hours old, and the newer Windows Update point is not the
        // app's, so point 3 is created with the "CydeLix: " prefix. The second call finds that
        // fresh point and reuses it.
        var created = await service.EnsureRecentAsync("Before AutoBeast");
        var reused = await service.EnsureRecentAsync("Before tuning");

        Assert.Equal((3, "CydeLix: Before AutoBeast"), (created!.Sequence, created.Description));
        Assert.Equal(3, reused!.Sequence);
        // Windows' once-a-day throttle is lifted for the create only.
        Assert.Null(api.FrequencyMinutes);
        // Only the create is audited; the reuse adds no entry.
        Assert.Single(services.Audit.All(), e => e.Action == "safety.createRestorePoint");
    }

    [Fact]
    public async Task A_refusal_from_Windows_and_a_missing_elevation_fail_with_their_codes()
    {
        var api = new FakeSystemRestore { CreateResult = (uint)RestorePointResultCode.SystemProtectionOff };
        // The refusal code from Windows is kept on the exception and mapped to Unsupported.
        var refused = await Assert.ThrowsAsync<RestorePointUnavailableException>(() => Service(api, elevated: true).CreateAsync("x"));
        Assert.Equal((RestorePointResultCode.SystemProtectionOff, RpcErrorCodes.Unsupported), (refused.ResultCode, refused.Code));

        var (services, _) = Start();
        // Through the router, with the kit's default services, the call is refused with
        // NeedsElevation before any job is queued.
        var needs = await Assert.ThrowsAsync<RpcException>(() =>
            services.Router.InvokeAsync<object>("safety.createRestorePoint", new { description = "Before changes" }));
        Assert.Equal(RpcErrorCodes.NeedsElevation, needs.Code);
        Assert.Empty(services.Jobs.List());
    }

    [Theory]
    [InlineData("20240315103000.500000+060", "2024-03-15T09:30:00.5000000Z")]
    [InlineData("20240315103000.000000-120", "2024-03-15T12:30:00.0000000Z")]
    [InlineData("20240230103000.000000+000", null)]
    [InlineData("2024031510", null)]
    public void Dmtf_times_are_read_as_utc(string raw, string? expected)
        => Assert.Equal(expected, RestorePointService.ParseDmtfDateTime(raw)?.ToString("o"));
}
