/*
 * Builds a test rig that stands in for a real machine. A fresh scratch tree under the temp folder
 * holds the user folders, and a fake probe's environment variables point into it. The safety and
 * AutoBeast modules are registered on one test router, and AutoBeast is started. Tests seed files
 * with Write, then call ScanAsync, which starts a scan over RPC and polls until its map is ready.
 */
using CydeLix.Core;
using CydeLix.Core.Rpc;
using CydeLix.Engines.AutoBeast;
using CydeLix.Engines.Safety;
using CydeLix.Stubs.AutoBeast;

namespace CydeLix.Tests.AutoBeast;

/// <summary>
/// Safety and AutoBeast wired the way Program.Main wires them, over a stand-in machine whose
/// user folders live in a scratch tree.
/// </summary>
internal static class AutoBeastTestKit
{
    public sealed record Rig(AppServices Services, AutoBeastModule Module, FakeSystemProbe Probe, FakeProcessRunner Runner, string Root)
    {
        public RpcRouter Router => Services.Router;
        public string Local => Probe.Vars["LOCALAPPDATA"];
        public string Roaming => Probe.Vars["APPDATA"];
    }

    public static async Task<Rig> StartAsync(Action<FakeSystemProbe>? setUp = null)
    {
        // The "N" GUID format is 32 hex digits with no hyphens, so each rig gets its own folder
        // and concurrent tests never share files.
        var root = Path.Combine(Path.GetTempPath(), "CydeLixAutoBeastTests", Guid.NewGuid().ToString("N"));
        var probe = new FakeSystemProbe
        {
            // Ninety days ahead, so files written now pass the catalogue's age gates.
            Now = DateTime.UtcNow.AddDays(90),
        };
        foreach (var (name, folder) in new[] { ("LOCALAPPDATA", "Local"), ("APPDATA", "Roaming"), ("USERPROFILE", "User"),
                     ("TEMP", "Temp"), ("WINDIR", "Windows"), ("PROGRAMDATA", "ProgramData") })
            probe.Vars[name] = Directory.CreateDirectory(Path.Combine(root, folder)).FullName;
        // 100L << 30 is 100 GiB (107,374,182,400 bytes) and 20L << 30 is 20 GiB.
        probe.DriveList.Add(new CydeLix.Engines.AutoBeast.Platform.DriveFacts("C:", "Windows", true, true, 100L << 30, 20L << 30));
        // setUp runs after the default variables and drive are in place, so it can change them
        // before the module is built over the probe.
        setUp?.Invoke(probe);

        var services = AppServices.CreateForTests();
        new SafetyModule(services).Register(services.Router);
        var runner = new FakeProcessRunner();
        var module = new AutoBeastModule(services, probe, runner, null, null);
        module.Register(services.Router);
        // The module is awaited through StartAsync here, so the returned rig is already started.
        await module.StartAsync(CancellationToken.None);
        return new Rig(services, module, probe, runner, root);
    }

    public static string Write(string dir, string name, int bytes)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        // The file is filled with zeros, so its length is exactly the requested byte count.
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    /// <summary>Starts a scan and waits for its map.</summary>
    public static async Task<BloatMap> ScanAsync(Rig rig, object request)
    {
        var handle = await rig.Router.InvokeAsync<AutoBeastScanHandle>("autobeast.scan", request);
        // Up to 600 polls with 50 ms pauses, roughly thirty seconds of waiting, before giving up
        // with a TimeoutException.
        for (var i = 0; i < 600; i++)
        {
            try { return (await rig.Router.InvokeAsync<BloatMap>("autobeast.map", handle!))!; }
            catch (RpcException e) when (e.Code == -32003) { await Task.Delay(50); }
        }
        throw new TimeoutException("The scan did not finish.");
    }
}
