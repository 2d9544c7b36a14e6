/*
 * Feeds captured text from vssadmin, DISM, powercfg and pnputil to the static parsers and checks
 * the records they return. Sizes are expected in binary units. Failed or unrecognised output
 * should give null or a Parsed flag of false rather than zeros. The pnputil helpers are also
 * combined to pick superseded driver packages.
 */
using CydeLix.Engines.AutoBeast.Detection.Parsers;

namespace CydeLix.Tests.AutoBeast;

/// <summary>The tool outputs the Windows-only probes read, parsed from sample text.</summary>
public class ParserTests
{
    [Fact]
    public void Vssadmin_storage_pairs_and_shadows_are_read_per_volume()
    {
        const string storage = """
            vssadmin 1.1 - Volume Shadow Copy Service administrative command-line tool

            Shadow Copy Storage association
               For volume: (C:)\\?\Volume{11111111-1111-1111-1111-111111111111}\
               Shadow Copy Storage volume: (C:)\\?\Volume{11111111-1111-1111-1111-111111111111}\
               Used Shadow Copy Storage space: 2.50 GB (2%)
               Allocated Shadow Copy Storage space: 3 GB (3%)
               Maximum Shadow Copy Storage space: UNBOUNDED (100%)

            Shadow Copy Storage association
               For volume: (D:)\\?\Volume{22222222-2222-2222-2222-222222222222}\
               Used Shadow Copy Storage space: 512 MB (1%)
               Allocated Shadow Copy Storage space: 1 GB (1%)
               Maximum Shadow Copy Storage space: 10 GB (5%)
            """;
        var pairs = VssadminParser.ParseShadowStorage(storage);
        // 2.50 GB is 2.5 × 1,073,741,824 = 2,684,354,560, so GB means GiB. The UNBOUNDED maximum
        // sets Unbounded.
        Assert.Equal(("C:", "C:", 2_684_354_560L, true), (pairs[0].ForVolume, pairs[0].OnVolume, pairs[0].UsedBytes, pairs[0].Unbounded));
        // 512 MB is 512 × 1,048,576 = 536,870,912 and 10 GB is 10,737,418,240. OnVolume is still
        // expected to be D: even though the D: block has no storage-volume line.
        Assert.Equal(("D:", "D:", 536_870_912L, 10_737_418_240L), (pairs[1].ForVolume, pairs[1].OnVolume, pairs[1].UsedBytes, pairs[1].MaxBytes));

        const string shadows = """
            Contents of shadow copy set ID: {aaaaaaaa-0000-0000-0000-000000000001}
               Contained 1 shadow copies at creation time: 2024-03-01 10:00:00
                  Shadow Copy ID: {bbbbbbbb-0000-0000-0000-000000000001}
                     Original Volume: (C:)\\?\Volume{11111111-1111-1111-1111-111111111111}\
                     Type: ClientAccessibleWriters
            Contents of shadow copy set ID: {aaaaaaaa-0000-0000-0000-000000000002}
               Contained 1 shadow copies at creation time: 2024-04-01 10:00:00
                  Shadow Copy ID: {bbbbbbbb-0000-0000-0000-000000000002}
                     Original Volume: (C:)\\?\Volume{11111111-1111-1111-1111-111111111111}\
            """;
        var list = VssadminParser.ParseShadows(shadows);
        // Shadows come back in listing order, keyed by their shadow copy ID rather than their set
        // ID.
        Assert.Equal(["{bbbbbbbb-0000-0000-0000-000000000001}", "{bbbbbbbb-0000-0000-0000-000000000002}"], list.Select(s => s.Id));
        Assert.All(list, s => Assert.Equal("C:", s.ForVolume));
        // Creation times are parsed from the set header lines, so March sorts before April.
        Assert.True(list[0].CreatedUtc < list[1].CreatedUtc);
        // Only the first shadow has a Type line; the second is still read without it.
        Assert.Equal("ClientAccessibleWriters", list[0].Type);
    }

    [Fact]
    public void Dism_component_store_report_and_reserve_state_are_read()
    {
        const string analyze = """
            Deployment Image Servicing and Management tool
            Component Store (WinSxS) information:

            Windows Explorer Reported Size of Component Store : 8.21 GB
            Actual Size of Component Store : 7.93 GB
                Shared with Windows : 5.88 GB
                Backups and Disabled Features : 1.78 GB
                Cache and Temporary Data :  270.45 MB
            Date of Last Cleanup : 2024-05-02 14:03:11
            Number of Reclaimable Packages : 3
            Component Store Cleanup Recommended : Yes
            The operation completed successfully.
            """;
        var facts = DismParser.ParseAnalyzeComponentStore(analyze)!;
        // ActualBytes comes from the Actual Size line, not the Explorer-reported one: 7.93 ×
        // 1,073,741,824 = 8,514,772,664.32, rounded to 8,514,772,664.
        Assert.Equal(8_514_772_664L, facts.ActualBytes);
        // 1.78 × 1,073,741,824 = 1,911,260,446.72, which rounds up to 1,911,260,447.
        Assert.Equal(1_911_260_447L, facts.BackupsAndDisabledBytes);
        Assert.Equal((3, true), (facts.PackagesReclaimable, facts.CleanupRecommended));
        // Output without the report gives null, not a record of zeros.
        Assert.Null(DismParser.ParseAnalyzeComponentStore("Error: 740\nElevated permissions are required."));

        Assert.False(DismParser.ParseReservedStorageState("Reserved storage is disabled.")!.Enabled);
        Assert.True(DismParser.ParseReservedStorageState("Reserved storage is enabled.")!.Enabled);
        // Text that says neither enabled nor disabled gives null.
        Assert.Null(DismParser.ParseReservedStorageState("Error: 87"));
    }

    /// <summary>
    /// In the second case Hibernate and Fast Startup appear under the "not available" heading, so
    /// the parser must read which section a state is in, not just find its name. The third case is
    /// unrecognised text with Parsed false.
    /// </summary>
    [Theory]
    [InlineData("The following sleep states are available on this system:\n    Standby (S3)\n    Hibernate\n    Fast Startup\n", true, true, true)]
    [InlineData("The following sleep states are available on this system:\n    Standby (S0 Low Power Idle)\n\nThe following sleep states are not available on this system:\n    Hibernate\n        Hibernation has not been enabled.\n    Fast Startup\n", false, false, true)]
    [InlineData("Access denied.", false, false, false)]
    public void Powercfg_sleep_states(string output, bool hibernate, bool fastStartup, bool parsed)
    {
        var facts = PowercfgParser.ParseAvailableSleepStates(output);
        Assert.Equal((hibernate, fastStartup, parsed), (facts.HibernateAvailable, facts.FastStartupAvailable, facts.Parsed));
    }

    [Fact]
    public void Pnputil_listing_yields_the_superseded_packages_that_are_not_in_use()
    {
        const string drivers = """
            Microsoft PnP Utility

            Published Name:     oem3.inf
            Original Name:      nvlt.inf
            Provider Name:      NVIDIA
            Class Name:         Display adapters
            Driver Version:     03/01/2023 31.0.15.3000

            Published Name:     oem7.inf
            Original Name:      nvlt.inf
            Provider Name:      NVIDIA
            Class Name:         Display adapters
            Driver Version:     06/01/2024 32.0.15.6000

            Published Name:     oem5.inf
            Original Name:      nvlt.inf
            Provider Name:      NVIDIA
            Class Name:         Display adapters
            Driver Version:     01/01/2022 30.0.14.9000

            Published Name:     oem9.inf
            Original Name:      rt640x64.inf
            Provider Name:      Realtek
            Class Name:         Network adapters
            Driver Version:     01/01/2022 10.0.0.1
            """;
        var all = PnputilParser.ParseEnumDrivers(drivers);
        // In-use names come from a separate listing; oem5.inf is bound to a device.
        var inUse = PnputilParser.ParseInUseDriverNames("Instance ID: PCI\\VEN_10DE\n    Driver Name: oem5.inf\n");
        // Marked copies are made with `with`, leaving the parsed list unchanged.
        var marked = all.Select(p => inUse.Contains(p.PublishedName) ? p with { InUse = true } : p).ToList();

        Assert.Equal(4, all.Count);
        // Three nvlt.inf packages share a group: oem7 is the newest and oem5 is in use, so only
        // oem3 is superseded. The single Realtek package has no rivals.
        Assert.Equal(["oem3.inf"], PnputilParser.Superseded(marked).Select(p => p.PublishedName));
        // Passed the oldest-but-one package oem3, NewestOfGroup returns oem7's version, using the
        // unmarked list.
        Assert.Equal("32.0.15.6000", PnputilParser.NewestOfGroup(all, all[0]).Version);
    }
}
