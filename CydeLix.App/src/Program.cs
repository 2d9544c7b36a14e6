using System.Windows;
using CydeLix.App.Host;
using CydeLix.App.Update;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Settings;
using CydeLix.Engines.AutoBeast;
using CydeLix.Engines.Cleaner;
using CydeLix.Engines.Drivers;
using CydeLix.Engines.Duplicates;
using CydeLix.Engines.Insights;
using CydeLix.Engines.Memory;
using CydeLix.Engines.Monitor;
using CydeLix.Engines.Safety;
using CydeLix.Engines.Startup;
using CydeLix.Engines.Storage;
using CydeLix.Engines.Thermal;
using CydeLix.Engines.Tuning;

namespace CydeLix.App;

/// <summary>
/// The program's start. App.xaml is compiled as a page, so WPF generates no Main; this one
/// builds the services and the engine modules, registers them, and hands them to the App.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var options = CommandLineOptions.Parse(args);

        // The apply step runs before anything else: the swap-only child runs as the administrator
        // account, whose profile must not get folders; the old process still holds the lock and
        // the applier is waiting for it to exit; and it needs no window.
        if (options.ApplyUpdate) return UpdateApplier.Run(options);

        // The process identity is set before anything reads Platform: AppServices picks the
        // launching user's ignore list from LaunchedBySid.
        Platform.LaunchedBySid = options.LaunchedBySid;
        // The updater compares this with the staged program's file version, so both come from the
        // same place.
        Platform.Version = UpdateStaging.ExeVersion(App.ExecutablePath) ?? Platform.Version;
        var dev = DevMode.Read();
        Platform.IsDev = dev.Enabled;

        var paths = new AppPaths();
        Log.Initialize(paths.LogFile);
        if (paths.LegacyMigration is { } migration) Log.Info(migration.Message);
        if (options.Unknown.Count > 0) Log.Warn("Ignored command-line arguments: " + string.Join(" ", options.Unknown));

        // The lock is taken on this thread, which becomes the UI thread: the mutex belongs to the
        // thread that took it, and the App releases it from there.
        var instance = new SingleInstance();
        var gate = LaunchGate.Acquire(options, instance.TryAcquire, instance.Forward, Thread.Sleep,
            message => MessageBox.Show(message, "CydeLix", MessageBoxButton.OK, MessageBoxImage.Information));
        if (gate is int exitCode)
        {
            instance.Dispose();
            return exitCode;
        }

        var shutdown = new CancellationTokenSource();
        var router = new RpcRouter();
        // Shutdown is set before any module is built, because modules link to it in their constructors.
        var services = new AppServices(paths, router, new JobManager(router),
            new SettingsStore(paths.SettingsFile), new AuditLog(paths.AuditFile))
        {
            Shutdown = shutdown.Token
        };

        // Safety comes first: its constructor sets services.Quarantine, Undo and RestorePoints,
        // which the other modules read when they are built or registered.
        IRpcModule[] modules =
        [
            new SafetyModule(services),
            new CleanerModule(services),
            new AutoBeastModule(services),
            new MonitorModule(services),
            new StorageModule(services),
            new ThermalModule(services),
            new InsightsModule(services),
            new MemoryModule(services),
            new DuplicatesModule(services),
            new DriversModule(services),
            new TuningModule(services),
            new StartupModule(services),
        ];
        foreach (var module in modules) module.Register(router);

        return new App(services, modules, shutdown, options, instance, dev).Run();
    }
}
