/*
 * Drives the driver engine's rules directly on small inputs: records built in memory, INF text and
 * PE images written to scratch folders, and a fake restore service. Each test calls a static rule,
 * the shipped catalogue, or one small service, and compares its whole answer, so no test depends
 * on another. TestPe supplies the PE bytes, and for the signature test the certificate chain is
 * generated on the spot. The expected values show the order and the case-insensitivity that
 * callers rely on.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CydeLix.Core.Rpc;
using CydeLix.Core.Settings;
using CydeLix.Engines.Drivers;
using CydeLix.Engines.Safety;
using CydeLix.Stubs.Safety;

namespace CydeLix.Tests.Drivers;

/// <summary>
/// The rules the drivers jobs rest on, on data the tests make: the Windows reads that feed them
/// (SetupAPI, SCM, WinVerifyTrust, event logs) only run on Windows.
/// </summary>
public class DriverRulesTests
{
    /// <summary>
    /// Each call makes a new folder with a GUID name, so tests that run in parallel never read each
    /// other's files.
    /// </summary>
    private static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "CydeLixDriverTests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void Health_charges_each_finding_once_and_a_clean_machine_scores_100()
    {
        // The facts hold five findings: one critical device with a problem, a known-vulnerable
        // driver that is not running, test signing on, memory integrity off, and a running driver
        // flagged as not HVCI-compatible.
        var facts = new HealthChecks.Facts(
            Devices: [new DeviceInfo { Name = "Disk", Status = DeviceStatus.Problem, IsCritical = true, IsPresent = true, Problem = ProblemCodes.Get(10) }],
            ThirdParty: 3, SupersededPackages: 0, SupersededBytes: 0, OrphanedServices: 0, FilterIssues: [],
            DisplayResets30d: 0, BugChecks: [],
            Security: new DriverSecurity { TestSigning = true, MemoryIntegrity = Tri.Off },
            Kernel:
            [
                new KernelDriverInfo { Name = "vuln", State = DriverState.Inactive, KnownVulnerable = new(VulnerableMatch.Hash, "P", "D") },
                new KernelDriverInfo { Name = "old", State = DriverState.Running, HvciCompatible = false },
            ]);

        var (score, checks) = HealthChecks.Evaluate(facts);

        // The Ids must come back in this fixed order, each one once.
        Assert.Equal(["device-problem", "known-vulnerable-driver", "test-signing", "memory-integrity-off", "hvci-incompatible"],
            checks.Select(c => c.Id));
        // Expected score: 100 - 22 = 78, - 7 = 71, - 15 = 56, - 4 = 52.
        Assert.Equal(100 - 22 - 7 - 15 - 4, score);
        // With no devices, default security and a null Kernel list, the checks list is empty and
        // the score stays at 100. So ThirdParty 3 alone costs nothing, and a null kernel list must
        // be accepted.
        var clean = HealthChecks.Evaluate(facts with { Devices = [], Security = new DriverSecurity(), Kernel = null });
        Assert.Equal((100, 0), (clean.Score, clean.Checks.Count));
    }

    [Fact]
    public void The_store_lists_published_infs_with_their_strings_resolved_and_their_users()
    {
        var dir = TempDir();
        // oem1.inf names its provider through %Mfg%, carries a trailing "; vendor" comment, and
        // defines Mfg in both a localized Strings section and the plain one. The expected provider
        // is the value from the plain [Strings] section.
        File.WriteAllText(Path.Combine(dir, "oem1.inf"),
            "[Version]\r\nClass=Net\r\nProvider=%Mfg% ; vendor\r\nDriverVer=03/15/2024,2.1.0.5\r\n" +
            "[Strings.0407]\r\nMfg=\"Contoso GmbH\"\r\n[Strings]\r\nMfg=\"Contoso Ltd\"\r\n");
        // This file uses lower-case section and key names, spaces around '=', and a DriverVer with
        // no version part. The provider is still read, Version stays null, and the missing Class
        // becomes "Unknown".
        File.WriteAllText(Path.Combine(dir, "oem2.inf"), "[version]\nprovider = \"Fabrikam\"\nDriverVer = 1/2/2020\n");
        // setup.inf is expected to be absent from the listing; only the two oem files appear.
        File.WriteAllText(Path.Combine(dir, "setup.inf"), "[Version]\nProvider=Windows\n");
        // The device's InfName differs in case from the file and still marks oem1.inf as InUse.
        // Because the device is not present, it is listed with "(not connected)".
        DeviceInfo[] devices = [new() { Name = "Ethernet", InfName = "OEM1.inf", IsPresent = false }];

        var store = StoreScanner.Scan(devices, elevated: false, dir);

        Assert.Equal([("oem1.inf", "Contoso Ltd", "Net", "2.1.0.5", true), ("oem2.inf", "Fabrikam", "Unknown", null, false)],
            store.Packages.Select(p => (p.PublishedName, p.Provider, p.ClassName, (string?)p.Version, p.InUse)));
        // Only the date part of DriverVer is kept, as midnight UTC.
        Assert.Equal(new DateTime(2024, 3, 15, 0, 0, 0, DateTimeKind.Utc), store.Packages[0].DateUtc);
        Assert.Equal(["Ethernet (not connected)"], store.Packages[0].Devices);
    }

    [Fact]
    public void Only_unused_older_packages_of_one_origin_and_provider_are_superseded()
    {
        // Every key shares one provider, and each date is January 1 of the given year, so the year
        // and the parsed version are what vary.
        DriverRules.PackageKey Key(string name, string origin, int year, string? version, bool inUse = false) =>
            new(name, origin, "NVIDIA", new DateTime(year, 1, 1), DriverRules.ParseVersion(version), inUse);

        // nv.inf and NV.INF count as one origin. In it, oem2 (2024, version 2.0) stays and
        // supersedes oem1 (2023) and oem4 (2024 but version 1.5). oem3 is older but in use, so it
        // stays. oem5 is alone under other.inf, so nothing supersedes it.
        var superseded = DriverRules.SupersededNames(
        [
            Key("oem1.inf", "nv.inf", 2023, "1.0"),
            Key("oem2.inf", "NV.INF", 2024, "2.0"),
            Key("oem3.inf", "nv.inf", 2022, null, inUse: true),
            Key("oem4.inf", "nv.inf", 2024, "1.5"),
            Key("oem5.inf", "other.inf", 2020, "1.0"),
        ]);

        // Order() makes the comparison independent of the order SupersededNames returns names in.
        Assert.Equal(["oem1.inf", "oem4.inf"], superseded.Order());
    }

    [Theory]
    [InlineData("RTCore64.sys", null, null, "Name")]
    [InlineData("renamed.sys", "RTCore64", null, "Name")]
    [InlineData("iqvw64e.sys", null, "1.3.0.7", "Name")]
    [InlineData("iqvw64e.sys", null, "1.3.1.0", null)]
    [InlineData("disk.sys", "disk.sys", "10.0.0.1", null)]
    public void The_shipped_list_matches_by_name_below_the_fixed_version(string file, string? internalName, string? version, string? match)
    {
        // The two certificate-hash positions are null here, so any match can only be by name or
        // internal name.
        var found = VulnerableDriverCatalog.Instance.Lookup(new FileFingerprint(file, DriverRules.ParseVersion(version),
            internalName, null, null, null, null, DriverSignature.Signed, null));

        Assert.Equal(match, found?.Match.ToString());
    }

    [Fact]
    public void A_signed_image_yields_its_certificate_hashes_and_they_make_an_exact_catalogue_match()
    {
        // This builds a throwaway CA and a leaf certificate it issues, then joins the leaf to its
        // private key so it can sign.
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caRequest = new CertificateRequest("CN=Test Root", caKey, HashAlgorithmName.SHA256);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        using var leafKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var leafPublic = new CertificateRequest("CN=Test Publisher", leafKey, HashAlgorithmName.SHA256)
            .Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddMonths(1), [1, 2, 3]);
        using var leaf = leafPublic.CopyWithPrivateKey(leafKey);
        // The leaf signs a small content blob. EndCertOnly includes the leaf, and the explicit Add
        // puts the CA in the certificate set as well, giving Compute a root to find.
        var cms = new SignedCms(new ContentInfo([1, 2, 3]));
        var signer = new CmsSigner(leaf) { IncludeOption = X509IncludeOption.EndCertOnly };
        signer.Certificates.Add(ca);
        cms.ComputeSignature(signer);
        var dir = TempDir();
        var signedPath = Path.Combine(dir, "evil.sys");
        // The encoded CMS goes into the security directory of a minimal PE, and plain.sys is the
        // same image without one.
        File.WriteAllBytes(signedPath, TestPe.Build(pkcs7: cms.Encode()));
        File.WriteAllBytes(Path.Combine(dir, "plain.sys"), TestPe.Build());

        var (root, leafHash) = AuthenticodeHash.Compute(signedPath);

        // Compute returns the TBS hash of the chain's root first, then that of the signing leaf.
        Assert.Equal((AuthenticodeHash.TbsHash(ca), AuthenticodeHash.TbsHash(leaf)), (root, leafHash));
        // 64 characters is the length of a SHA-256 digest written in hex.
        Assert.Equal(64, root!.Length);
        Assert.Equal((null, null), AuthenticodeHash.Compute(Path.Combine(dir, "plain.sys")));
        // The entry stores the root hash in lower case, while the fingerprints use the name
        // EVIL.SYS. So the lookup is expected to ignore the case of the name.
        var catalog = new VulnerableDriverCatalog([new VulnerableDriverCatalog.Entry(["evil.sys"], "Evil", "Reads memory.", CertHashes: [root.ToLowerInvariant()])]);
        FileFingerprint Print(string? r, string? l) => new("EVIL.SYS", null, null, null, null, r, l, DriverSignature.Signed, null);
        // A matching root hash gives Hash. Hashes that match nothing give no result even though
        // the name matches. A fingerprint with no hashes at all falls back to a Name match.
        Assert.Equal(VulnerableMatch.Hash, catalog.Lookup(Print(root, leafHash))?.Match);
        Assert.Null(catalog.Lookup(Print("AB", "CD")));
        Assert.Equal(VulnerableMatch.Name, catalog.Lookup(Print(null, null))?.Match);
    }

    /// <summary>
    /// Four rows: 4096-byte section alignment with read/execute code passes. A 512-byte alignment
    /// fails. A code section that is also writable fails. Bytes that are not a PE give null rather
    /// than false.
    /// </summary>
    [Theory]
    [InlineData(4096u, TestPe.Code, true)]
    [InlineData(512u, TestPe.Code, false)]
    [InlineData(4096u, TestPe.CodeWritable, false)]
    [InlineData(0u, 0u, null)]
    public void Hvci_admits_only_page_aligned_images_without_writable_code(uint alignment, uint characteristics, bool? admitted)
    {
        // An alignment of 0 marks the row whose input is not a PE image at all.
        var image = alignment == 0 ? "not a PE image"u8.ToArray() : TestPe.Build(alignment, characteristics);

        Assert.Equal(admitted, HvciHeuristic.Evaluate(new MemoryStream(image)));
    }

    [Theory]
    [InlineData(VulnerableMatch.Hash, "On Microsoft's list of known vulnerable drivers")]
    [InlineData(VulnerableMatch.Name, "Possible match on Microsoft's list of known vulnerable drivers")]
    public void The_inventory_export_calls_only_a_hash_match_certain(VulnerableMatch match, string label)
    {
        // The first two lists are empty and there is one kernel driver. The second CSV line, at
        // index 1, must end with the driver's name and the label for its match kind.
        var csv = InventoryExport.Csv([], [], [new KernelDriverInfo { Name = "x", KnownVulnerable = new(match, "P", "D") }]);

        Assert.EndsWith($"x; {label}", csv.Split(Environment.NewLine)[1]);
    }

    /// <summary>
    /// The rows give the order of the checks. An empty choice is refused even without an
    /// acknowledgement. Then come more than 10 names, names with a path part or a leading dash, a
    /// name that is not installed, and a driver that ships with Windows. The missing
    /// acknowledgement is reported only after all of these pass. StartsWith lets the messages carry
    /// more text after these words.
    /// </summary>
    [Theory]
    [InlineData("", false, "Choose at least one driver.")]
    [InlineData("a.sys,b.sys,c.sys,d.sys,e.sys,f.sys,g.sys,h.sys,i.sys,j.sys,k.sys", true, "Choose up to 10 drivers")]
    [InlineData(@"..\acme.sys", true, @"..\acme.sys is not a driver file name")]
    [InlineData("-acme.sys", true, "-acme.sys is not a driver file name")]
    [InlineData("missing.sys", true, "No driver file named missing.sys")]
    [InlineData("acme.sys,NTFS.sys", false, "NTFS.sys ship with Windows")]
    [InlineData("acme.sys", false, "Driver Verifier can slow Windows down")]
    [InlineData("acme.sys", true, null)]
    public void Verifier_takes_a_few_installed_driver_files_and_an_acknowledgement(string names, bool acknowledged, string? refusal)
    {
        // The ignore-case keys let NTFS.sys find the ntfs.sys entry. ntfs is the one entry marked
        // with the platform signature, which the row expects to be refused.
        var installed = new Dictionary<string, KernelDriverInfo>(StringComparer.OrdinalIgnoreCase)
        {
            ["acme.sys"] = new() { Name = "acme", Signature = DriverSignature.Signed, Company = "Acme" },
            ["ntfs.sys"] = new() { Name = "Ntfs", Signature = DriverSignature.Microsoft },
        };

        // RemoveEmptyEntries turns the empty row into an empty array.
        var result = VerifierRules.Validate(names.Split(',', StringSplitOptions.RemoveEmptyEntries), acknowledged, installed);

        if (refusal is null) Assert.Null(result);
        else Assert.StartsWith(refusal, result);
    }

    /// <summary>
    /// Five rows. The stale filter goes back between its old neighbours. If it is already present
    /// in another case, it is not added again. Into an empty list it goes alone. When none of its
    /// old neighbours remain, it ends up last. With a null old list, the current list comes back
    /// unchanged.
    /// </summary>
    [Theory]
    [InlineData("a|c", "a|stale|c", "a|stale|c")]
    [InlineData("a|STALE", "a|stale", "a|STALE")]
    [InlineData("", "stale", "stale")]
    [InlineData("a", "x|y|z|stale", "a|stale")]
    [InlineData("a", null, "a")]
    public void An_undone_filter_goes_back_to_its_old_place_once(string current, string? previous, string expected)
    {
        static string[] List(string s) => s.Split('|', StringSplitOptions.RemoveEmptyEntries);

        var restored = ClassFilters.ReinsertFilter(List(current), previous is null ? null : List(previous), "stale");

        Assert.Equal(List(expected), restored);
    }

    /// <summary>
    /// Three rows. An elevated run returns a note naming the restore point. An unelevated run with
    /// an acknowledgement returns a note that none was made. Without the acknowledgement it is
    /// refused.
    /// </summary>
    [Theory]
    [InlineData(true, false, "Restore point #1")]
    [InlineData(false, true, "No restore point was made (")]
    [InlineData(false, false, null)]
    public async Task A_change_without_a_restore_point_needs_the_acknowledgement(bool elevated, bool acknowledged, string? note)
    {
        // Elevation and settings come from the two delegates and restore points from the fake, so
        // each row sets elevation without any system call.
        var service = new RestorePointService(new FakeSystemRestore(), () => elevated, () => new AppSettings());

        // The task is started here and awaited below, either for its note or for its exception.
        var call = RestorePointGate.RequireAsync(service, "CydeLix: before removing driver packages", acknowledged, default);

        if (note is not null)
        {
            Assert.StartsWith(note, await call);
            return;
        }
        var refused = await Assert.ThrowsAsync<RpcException>(() => call);
        Assert.Equal(RpcErrorCodes.InvalidParams, refused.Code);
        Assert.Contains("administrator", refused.Message);
    }
}
