/*
 * Tests the self-updater with a release signed by a throwaway P-256 key. TestRelease builds the
 * zip and a signed manifest whose fields can be changed after signing. The tests cover manifest
 * verdicts, the relaunch payload's round trip through the applier's command line, and extraction
 * that refuses an escaping entry. They also cover a manual check that downloads from a loopback
 * feed and stages the update, and the file swap with its backup and its rollback. Each test works
 * in its own temporary folders.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CydeLix.App.Host;
using CydeLix.App.Update;
using CydeLix.Core;
using CydeLix.Core.Rpc;

namespace CydeLix.App.Tests;

/// <summary>
/// A release signed with a key made here. The new program is the App's own assembly (file version
/// 1.2.0); the old one is the core's (1.0.0), so FileVersionInfo reads real versions off both.
/// </summary>
internal sealed class TestRelease : IDisposable
{
    /// <summary>
    /// The swap tests compare ExeVersion of real exe files against these constants, so they must
    /// track the two assemblies' file versions.
    /// </summary>
    public const string NewVersion = "1.2.0";
    public const string OldVersion = "1.0.0";
    public static readonly string NewExe = typeof(UpdateService).Assembly.Location;
    public static readonly string OldExe = typeof(AppServices).Assembly.Location;

    /// <summary>
    /// A fresh key per release; only manifests signed by this instance verify against the public
    /// half that Verifier exports.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public readonly string Dir = Directory.CreateTempSubdirectory("cydelix-app-").FullName;

    /// <summary>
    /// Each read builds a new verifier that trusts only this key, under the key id "test"; a
    /// manifest naming any other keyId is rejected.
    /// </summary>
    public UpdateVerifier Verifier => new(Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()), "test");
    /// <summary>
    /// The name comes from UpdatePolicy, so it is the archive name Evaluate expects for NewVersion;
    /// a manifest naming another file is rejected.
    /// </summary>
    public string ZipName => UpdatePolicy.ExpectedFileName(NewVersion);
    public string ZipPath => Path.Combine(Dir, ZipName);

    public TestRelease()
    {
        // The zip mirrors an install: the program under a CydeLix folder, plus a wwwroot folder
        // entry with one page, which the swap test later expects in the target.
        using var zip = ZipFile.Open(ZipPath, ZipArchiveMode.Create);
        zip.CreateEntryFromFile(NewExe, "CydeLix/CydeLix.exe");
        zip.CreateEntry("CydeLix/wwwroot/").ToString();
        // Declared after zip, the writer is disposed first when the constructor ends, so the entry
        // is closed before the archive is written out.
        using var w = new StreamWriter(zip.CreateEntry("CydeLix/wwwroot/index.html").Open());
        w.Write("<html></html>");
    }

    /// <summary>The manifest JSON; <paramref name="edit"/> changes fields after signing.</summary>
    public string Manifest(Action<Dictionary<string, object>>? edit = null)
    {
        // Size and hash are read from the zip on disk at call time, so the manifest describes the
        // file as it is now.
        var bytes = new FileInfo(ZipPath).Length;
        var sha = SafeZip.HashFile(ZipPath);
        // The signature covers only the canonical payload of version, file name, size and hash;
        // signatureAlgorithm and keyId sit beside it.
        var payload = UpdateManifest.CanonicalPayloadOf(NewVersion, ZipName, bytes, sha);
        var fields = new Dictionary<string, object>
        {
            ["version"] = NewVersion, ["file"] = ZipName, ["bytes"] = bytes, ["sha256"] = sha,
            ["signature"] = Convert.ToBase64String(_key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256)),
            ["signatureAlgorithm"] = UpdateTrust.Algorithm, ["keyId"] = "test",
        };
        // Edits run after signing, so changing any signed field leaves a signature that no longer
        // matches.
        edit?.Invoke(fields);
        return JsonSerializer.Serialize(fields);
    }

    public void Dispose()
    {
        _key.Dispose();
        // An IOException while deleting is swallowed so that a leftover file does not fail the
        // test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

public class ManifestTests
{
    /// <summary>
    /// Rows: the untouched manifest is Newer against 1.0.0 and UpToDate against 1.2.0. Raising
    /// bytes by one breaks the signature, keyId "other" is not trusted, and an empty signature is
    /// refused.
    /// </summary>
    [Theory]
    [InlineData(null, "1.0.0", nameof(UpdateVerdict.Newer))]
    [InlineData(null, "1.2.0", nameof(UpdateVerdict.UpToDate))]
    [InlineData("bytes", "1.0.0", nameof(UpdateVerdict.Rejected))]   // a signed field changed
    [InlineData("keyId", "1.0.0", nameof(UpdateVerdict.Rejected))]   // a key this build does not trust
    [InlineData("unsigned", "1.0.0", nameof(UpdateVerdict.Rejected))]
    public void Only_a_manifest_signed_by_a_trusted_key_and_newer_installs(string? tamper, string current, string verdict)
    {
        using var release = new TestRelease();
        var json = release.Manifest(f =>
        {
            // The value was stored as a boxed long from FileInfo.Length, so it has to be unboxed
            // as long; any other cast would throw.
            if (tamper == "bytes") f["bytes"] = (long)f["bytes"] + 1;
            if (tamper == "keyId") f["keyId"] = "other";
            if (tamper == "unsigned") f["signature"] = "";
        });

        Assert.Equal(verdict, UpdatePolicy.Evaluate(UpdateManifest.Parse(json), current, release.Verifier).Verdict.ToString());
    }

    [Fact]
    public void A_signed_manifest_for_another_archive_name_is_rejected()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The manifest is validly signed by the verifier's own key and newer than 1.0.0; only its
        // file name differs from the one UpdatePolicy expects for 2.0.0.
        var payload = UpdateManifest.CanonicalPayloadOf("2.0.0", "other.zip", 10, new string('a', 64));
        var manifest = new UpdateManifest("2.0.0", "other.zip", 10, new string('a', 64),
            Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256)),
            UpdateTrust.Algorithm, "k", null, null);
        var verifier = new UpdateVerifier(Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), "k");

        Assert.Equal(UpdateVerdict.Rejected, UpdatePolicy.Evaluate(manifest, "1.0.0", verifier).Verdict);
    }
}

public class RelaunchCodecTests
{
    [Fact]
    public void The_payload_survives_the_applier_command_line()
    {
        // One argument holds a space, so it must survive quoting as a single argument.
        var payload = new RelaunchPayload(["--analyze", @"C:\a b"], "hidden", "S-1-5-21-1-2-3-1001");
        // The encoded token travels as the value after --relaunch and must come out of Parse
        // unchanged.
        var applier = CommandLineOptions.Parse(["--apply-update", "--relaunch", RelaunchCodec.Encode(payload)]);

        var decoded = RelaunchCodec.Decode(applier.RelaunchPayload);

        Assert.Equal(payload.Args, decoded.Args);
        Assert.Equal((payload.Strategy, payload.Sid), (decoded.Strategy, decoded.Sid));
    }

    /// <summary>
    /// Each of these tokens (none, text that is not base64, and an empty JSON object) decodes to no
    /// args, the visible strategy and no SID.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("not base64 !")]
    [InlineData("e30")] // "{}"
    public void A_missing_or_damaged_payload_gives_a_plain_visible_relaunch(string? token)
    {
        var decoded = RelaunchCodec.Decode(token);
        Assert.Equal((0, "visible", (string?)null), (decoded.Args.Length, decoded.Strategy, decoded.Sid));
    }

    [Fact]
    public void The_relaunched_program_reads_back_what_the_applier_reports()
    {
        var payload = new RelaunchPayload([], "hidden", "S-1-5-21-1-2-3-1001");

        // After an elevated install the relaunched options carry the old version as UpdatedFrom,
        // keep the SID and come up minimized, with no unknown switches.
        var installed = CommandLineOptions.Parse(RelaunchCodec.BuildArguments(payload, "1.0.0", elevated: true, null));
        // After a failed, non-elevated run, the 400-character reason arrives cut to 300 characters
        // and no SID is passed.
        var failed = CommandLineOptions.Parse(RelaunchCodec.BuildArguments(payload, null, elevated: false, new string('x', 400)));

        Assert.Equal(("1.0.0", "S-1-5-21-1-2-3-1001", true), (installed.UpdatedFrom, installed.LaunchedBySid, installed.Minimized));
        Assert.Empty(installed.Unknown);
        Assert.Equal((300, (string?)null), (failed.UpdateFailed!.Length, failed.LaunchedBySid));
    }
}

public class SafeZipTests
{
    [Fact]
    public void An_entry_that_leaves_the_folder_refuses_the_zip()
    {
        var dir = Directory.CreateTempSubdirectory("cydelix-zip-").FullName;
        var zipPath = Path.Combine(dir, "u.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            zip.CreateEntry("CydeLix/ok.txt");
            // This entry climbs out of dir/x toward dir/escaped.txt. Extract must throw, and the
            // later check confirms that nothing landed beside the zip.
            zip.CreateEntry("../escaped.txt");
        }

        Assert.Throws<UpdateException>(() => SafeZip.Extract(zipPath, Path.Combine(dir, "x")));
        Assert.False(File.Exists(Path.Combine(dir, "escaped.txt")));
        Directory.Delete(dir, true);
    }
}

public class UpdateCheckTests
{
    [Fact]
    public async Task A_manual_check_downloads_verifies_and_stages_the_update()
    {
        using var release = new TestRelease();
        using var feed = new LoopbackFeed(release.Dir);
        // The feed serves this folder, so the manifest is reachable at Prefix + download.json next
        // to the zip it names.
        File.WriteAllText(Path.Combine(release.Dir, "download.json"), release.Manifest());
        var services = AppServices.CreateForTests();
        // Without auto-install the staged update waits for the user instead of starting the applier.
        services.Settings.Update(s => s with { UpdatesAutoInstall = false });
        var updates = Path.Combine(services.Paths.Root, "updates");
        // The running version is OldVersion, so the feed's 1.2.0 manifest counts as newer.
        var options = new UpdateServiceOptions(TestRelease.OldVersion, new Uri(feed.Prefix + "download.json"), updates,
            services.Paths.Root, false, TimeSpan.FromHours(1), TimeSpan.FromHours(24), TimeSpan.FromSeconds(30));
        // The fetcher is built with allowLoopbackHttp: true because the feed is plain http on
        // 127.0.0.1.
        using var service = new UpdateService(services, options, new UpdateFetcher(allowLoopbackHttp: true),
            release.Verifier, new UpdateHostHooks());
        UpdateRpc.Register(services.Router, () => service, services);

        // The check can return before staging ends, so status is polled every 100 ms, up to 100
        // times (about 10 seconds), until it reads Ready.
        var status = await services.Router.InvokeAsync<UpdateStatusDto>("app.update.check");
        for (var i = 0; i < 100 && status!.State != UpdateState.Ready; i++)
        {
            await Task.Delay(100);
            status = await services.Router.InvokeAsync<UpdateStatusDto>("app.update.status");
        }

        Assert.Equal((UpdateState.Ready, TestRelease.NewVersion, (string?)null), (status!.State, status.Latest, status.Error));
        Assert.True(File.Exists(Path.Combine(updates, TestRelease.NewVersion, UpdateStaging.ReadyFileName)));
        // The cast holds because the router's sink from CreateForTests is a RecordingEventSink;
        // the service must have pushed at least one app.updateStatus event.
        Assert.Contains(((RecordingEventSink)services.Router.Sink).Events, e => e.Item1 == "app.updateStatus");
    }

    /// <summary>Serves the files of one folder on a loopback port this test opens.</summary>
    private sealed class LoopbackFeed : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly string Prefix;

        public LoopbackFeed(string folder)
        {
            // Port 0 lets the OS choose a free port; the probe then releases it so that
            // HttpListener can take it by number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Prefix = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Prefix);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // Only the last path segment is used, so every request maps to a file directly
                    // in the folder.
                    var path = Path.Combine(folder, Path.GetFileName(context.Request.Url!.AbsolutePath));
                    if (File.Exists(path))
                        await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(path));
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}

public class ApplyTests
{
    [Fact]
    public void The_plan_moves_the_program_last_and_leaves_what_CydeLix_did_not_install()
    {
        var root = Directory.CreateTempSubdirectory("cydelix-plan-").FullName;
        string source = Path.Combine(root, "new"), target = Path.Combine(root, "app");
        foreach (var name in new[] { "CydeLix.exe", "readme.txt", "lib.dll", ".cc-backup" })
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(source).FullName, name), "");
        Directory.CreateDirectory(Path.Combine(source, "wwwroot"));
        foreach (var name in new[] { "CydeLix.exe", "readme.txt", "lib.dll" })
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(target).FullName, name), "");
        Directory.CreateDirectory(Path.Combine(target, ".cc-backup", "1.0.0"));

        // Trace: the source has CydeLix.exe, readme.txt, lib.dll, a .cc-backup file and wwwroot,
        // and the target has the first three plus a .cc-backup folder. The plan lists lib.dll,
        // readme.txt and wwwroot, with CydeLix.exe last. It skips readme.txt, leaves .cc-backup
        // out, and marks wwwroot as absent from the target.
        var plan = ApplyPlan.Build(source, target, "1.0.0", new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc));

        Assert.Equal(["lib.dll", "readme.txt", "wwwroot", "CydeLix.exe"], plan.Items.Select(i => i.Name));
        Assert.Equal(["readme.txt"], plan.Items.Where(i => i.Skip).Select(i => i.Name));
        Assert.False(plan.Items.Single(i => i.Name == "wwwroot").ExistsInTarget);
        // The backup folder is named after the old version plus the given UTC time written as
        // year, month, day, hour, minute and second digits.
        Assert.EndsWith("1.0.0-20300102030405", plan.BackupDir);
        Directory.Delete(root, true);
    }

    [Fact]
    public void The_swap_installs_the_signed_update_and_keeps_the_old_files_as_a_backup()
    {
        using var release = new TestRelease();
        var (staged, target) = Stage(release);

        var result = UpdateApplier.PerformSwap(staged, target, release.Verifier, new RealApplyFileSystem(), _ => { });

        // OldVersion is read off the exe that was in the target, which is the core assembly at
        // 1.0.0.
        Assert.Equal((SwapOutcome.Installed, TestRelease.OldVersion), (result.Outcome, result.OldVersion));
        Assert.Equal(TestRelease.NewVersion, UpdateStaging.ExeVersion(Path.Combine(target, "CydeLix.exe")));
        Assert.True(File.Exists(Path.Combine(target, "wwwroot", "index.html")));
        Assert.True(File.Exists(Path.Combine(target, ".cc-backup", TestRelease.OldVersion, "CydeLix.exe")));
        Assert.Contains("wwwroot", UpdateApplier.ReadInstalledNames(target)!);
        // A finished swap leaves no journal file in the target.
        Assert.False(File.Exists(Path.Combine(target, UpdateApplier.JournalFileName)));
    }

    [Fact]
    public void A_swap_whose_program_is_not_the_expected_version_is_rolled_back()
    {
        using var release = new TestRelease();
        var (_, target) = Stage(release);
        var payload = SafeZip.Extract(release.ZipPath, Path.Combine(release.Dir, "x"));
        var plan = ApplyPlan.Build(payload, target, TestRelease.OldVersion);
        var journal = Path.Combine(target, UpdateApplier.JournalFileName);

        // Expecting 9.9.9 while the payload's exe is 1.2.0 makes the version check fail. Execute
        // then rolls back: the old exe returns, the new wwwroot and the backup folder are gone,
        // and the journal is deleted.
        var result = UpdateApplier.Execute(plan, new RealApplyFileSystem(), "9.9.9", _ => { }, journal);

        Assert.Equal((false, true), (result.Success, result.RolledBack));
        Assert.Equal(TestRelease.OldVersion, UpdateStaging.ExeVersion(Path.Combine(target, "CydeLix.exe")));
        Assert.False(Directory.Exists(Path.Combine(target, "wwwroot")));
        Assert.False(Directory.Exists(plan.BackupDir));
        Assert.False(File.Exists(journal));
    }

    /// <summary>An installed old version and a staged folder holding the zip and its ready.json.</summary>
    private static (string Staged, string Target) Stage(TestRelease release)
    {
        // The target holds only the old exe. The staged folder is updates/1.2.0, holding the zip
        // and a ready.json copied field by field from the signed manifest.
        var target = Directory.CreateDirectory(Path.Combine(release.Dir, "app")).FullName;
        File.Copy(TestRelease.OldExe, Path.Combine(target, "CydeLix.exe"));
        var staged = Directory.CreateDirectory(Path.Combine(release.Dir, "updates", TestRelease.NewVersion)).FullName;
        File.Copy(release.ZipPath, Path.Combine(staged, release.ZipName));
        var manifest = UpdateManifest.Parse(release.Manifest());
        File.WriteAllText(Path.Combine(staged, UpdateStaging.ReadyFileName), JsonSerializer.Serialize(new ReadyRecord
        {
            Version = manifest.Version, File = manifest.File, Bytes = manifest.Bytes, Sha256 = manifest.Sha256,
            Signature = manifest.Signature, SignatureAlgorithm = manifest.SignatureAlgorithm, KeyId = manifest.KeyId,
        }, UpdateStaging.JsonOptions));
        return (staged, target);
    }
}
