using CydeLix.Core;
using CydeLix.Core.Rpc;
using CydeLix.Engines.AutoBeast;
using CydeLix.Engines.Cleaner;
using CydeLix.Engines.Drivers;
using CydeLix.Engines.Duplicates;
using CydeLix.Engines.Insights;
using CydeLix.Engines.Monitor;
using CydeLix.Engines.Safety;
using CydeLix.Engines.Startup;
using CydeLix.Engines.Thermal;
using CydeLix.Engines.Tuning;
using CydeLix.Stubs.Cleaner;
using CydeLix.Tests.Cleaner;
using CydeLix.Stubs.Insights;
using BeastProbe = CydeLix.Stubs.AutoBeast.FakeSystemProbe;
using BeastRunner = CydeLix.Stubs.AutoBeast.FakeProcessRunner;
using MemoryModule = CydeLix.Engines.Memory.MemoryModule;
using StorageModule = CydeLix.Engines.Storage.StorageModule;

namespace CydeLix.Tests.Insights;

internal static class InsightsTestKit
{
    public const long GiB = 1L << 30;

    /// <summary>A running program: its services, Insights, and the junk its engines can reach.</summary>
    public sealed record Rig(AppServices Services, InsightsModule Module, FakeSchtasks Tasks, MemoryRecycleBin Bin,
        string[] Scratch, string[] Junk) : IDisposable
    {
        public RpcRouter Router => Services.Router;

        public void Dispose()
        {
            foreach (var dir in Scratch)
                try { Directory.Delete(dir, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Every engine module created and registered the way Program.Main does, Safety first. Insights
    /// gets the probe and schtasks stand-ins; the cleaner and AutoBeast get their stand-in machines
    /// from stubs/, since their own would read and clean this machine's folders. The cleaner finds a
    /// 4096-byte temp file and 1000 bytes in the Recycle Bin, AutoBeast a 4000-byte Riot client log.
    /// The other engines answer from this machine as it is.
    /// </summary>
    public static Rig Start()
    {
        var services = AppServices.CreateForTests();
        // The cleaner's rule templates are Windows paths ('/' becomes '\'), so %TEMP% is a bare
        // folder name under the working directory, which has no separator to turn.
        var temp = "insights-temp-" + Guid.NewGuid().ToString("N");
        var bin = new MemoryRecycleBin();
        bin.Put(@"C:\", 1000, 2);
        var registry = new MemoryRegistry();
        var cleaner = CleanerTestKit.Environment(temp, bin, registry);
        // Ninety days on, the log passes the catalogue's age gates. The folders are outside the
        // program's own, which the vault refuses to take files from.
        var machine = Path.Combine(Path.GetTempPath(), "CydeLixInsightsTests", Guid.NewGuid().ToString("N"));
        var beast = new BeastProbe { Now = DateTime.UtcNow.AddDays(90) };
        foreach (var name in new[] { "LOCALAPPDATA", "APPDATA", "USERPROFILE", "TEMP", "WINDIR", "PROGRAMDATA" })
            beast.Vars[name] = Directory.CreateDirectory(Path.Combine(machine, name)).FullName;
        beast.DriveList.Add(new CydeLix.Engines.AutoBeast.Platform.DriveFacts("C:", "Windows", true, true, 100 * GiB, 20 * GiB));
        string[] junk =
        [
            Write(temp, "old.tmp", 4096),
            Write(Path.Combine(beast.Vars["LOCALAPPDATA"], "Riot Games", "Riot Client", "Logs"), "client.log", 4000),
        ];
        var probe = new FakeSystemProbe(Path.Combine(services.Paths.Root, "machine"));
        probe.DriveList.Add(new DriveInfoDto
        {
            Id = "C:", Letter = "C", TotalBytes = 100 * GiB, FreeBytes = 40 * GiB, UsedBytes = 60 * GiB,
            Kind = "ssd", IsSystem = true, IsReady = true,
        });
        var tasks = new FakeSchtasks();
        var insights = new InsightsModule(services, probe, tasks);
        IRpcModule[] modules =
        [
            new SafetyModule(services),
            new CleanerModule(services, cleaner),
            new AutoBeastModule(services, beast, new BeastRunner(), null, null),
            new MonitorModule(services),
            new StorageModule(services),
            new ThermalModule(services),
            insights,
            new MemoryModule(services),
            new DuplicatesModule(services),
            new DriversModule(services),
            new TuningModule(services),
            new StartupModule(services),
        ];
        foreach (var module in modules) module.Register(services.Router);
        return new Rig(services, insights, tasks, bin, [temp, machine], junk);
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

    private static string Write(string dir, string name, int bytes)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }
}
