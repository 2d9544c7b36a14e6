/*
 * Hosts the WPF application. It either runs one scheduled profile headless behind a minimal tray
 * icon and then exits, or builds the full tray, main window, efficiency controller and updater
 * while the modules start in the background. Both paths first connect the RPC router to a bridge
 * on the UI dispatcher. Command lines from later launches come in through the single-instance
 * server and are handled on the UI thread. Navigation requests wait in _pendingNavigate until
 * OnUiReady reports that the page is up. ExitAsync and ExitForSessionEnd share the _exiting flag,
 * so only the first of them tears down, and the single-instance mutex is released near the end so
 * a relaunched process can take it.
 */
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using CydeLix.App.Bridge;
using CydeLix.App.Host;
using CydeLix.App.Tray;
using CydeLix.App.Update;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Files;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Settings;
using CydeLix.Engines.Tuning;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace CydeLix.App;

public partial class App : Application
{
    /// <summary>
    /// Longest a scheduled headless run may take before it is stopped.
    /// </summary>
    internal static readonly TimeSpan HeadlessRunLimit = TimeSpan.FromHours(4);

    private readonly AppServices _services;
    private readonly IRpcModule[] _modules;
    /// <summary>
    /// Cancelled during teardown; its token is handed to the bridge, module startup and forwarded
    /// profile runs.
    /// </summary>
    private readonly CancellationTokenSource _shutdown;
    private readonly CommandLineOptions _options;
    /// <summary>
    /// Receives forwarded launches through StartServer; disposing it during exit releases the
    /// single-instance mutex.
    /// </summary>
    private readonly SingleInstance _instance;
    private readonly HostOptions _hostOptions;
    private readonly ShellIntegration _integration;

    /// <summary>
    /// Assigned first thing in OnStartup; teardown uses null-conditional access because startup can
    /// fail before this assignment.
    /// </summary>
    private RpcBridge _bridge = null!;
    private MainWindow? _window;
    private TrayIcon? _tray;
    private AppRpc? _rpc;
    /// <summary>
    /// Holds at most one navigation: a newer request made before the UI is ready overwrites the
    /// older one.
    /// </summary>
    private NavigateEvent? _pendingNavigate;
    /// <summary>
    /// Awaited by RunProfileAsync, so a profile run never starts before every module's StartAsync
    /// has finished or failed.
    /// </summary>
    private Task? _modulesStarted;
    /// <summary>
    /// Set by OnUiReady and cleared when the window starts a new navigation, so a reloaded page
    /// queues navigations again until it reports ready.
    /// </summary>
    private bool _uiReady;
    /// <summary>
    /// Makes the "still running" balloon appear only the first time the window hides to the tray in
    /// this process.
    /// </summary>
    private bool _trayHintShown;
    private BackgroundController? _background;
    private UpdateService? _updates;
    /// <summary>
    /// Written on the UI thread on presence changes and read by the updater hooks from other
    /// threads, hence volatile.
    /// </summary>
    private volatile bool _windowVisible;
    /// <summary>
    /// An int so Interlocked.Exchange can claim the exit exactly once; 0 means running, 1 means
    /// exiting.
    /// </summary>
    private int _exiting;
    /// <summary>
    /// Set only during a headless run: null means no relaunch, an empty array means relaunch with
    /// no arguments.
    /// </summary>
    private string[]? _relaunchArgs;
    /// <summary>
    /// Reference point for the "UI ready after N ms" log line.
    /// </summary>
    private readonly long _startedTicks = Environment.TickCount64;

    internal App(AppServices services, IRpcModule[] modules, CancellationTokenSource shutdown,
                 CommandLineOptions options, SingleInstance instance, DevModeSettings dev)
    {
        _services = services;
        _modules = modules;
        _shutdown = shutdown;
        _options = options;
        _instance = instance;
        // WebView2 user data goes under the cache folder and the window placement file under the
        // data root.
        _hostOptions = new HostOptions(
            DevUrl: dev.Url,
            WwwRoot: Path.Combine(AppContext.BaseDirectory, "wwwroot"),
            UserDataFolder: Path.Combine(services.Paths.Cache, "webview2"),
            PlacementPath: Path.Combine(services.Paths.Root, "window.json"),
            DevToolsPort: dev.DevToolsPort);
        _integration = new ShellIntegration(ExecutablePath);
        InitializeComponent();
    }

    internal AppServices Services => _services;
    internal CommandLineOptions Options => _options;
    internal HostOptions HostOptions => _hostOptions;
    internal ShellIntegration Integration => _integration;
    internal MainWindow? Window => _window;
    internal TrayIcon? Tray => _tray;
    internal bool IsExiting => Volatile.Read(ref _exiting) != 0;
    /// <summary>The update checker, or null before startup or when it could not be set up.</summary>
    internal UpdateService? Updates => _updates;

    /// <summary>Path of the running executable (the launcher EXE, falling back to AppContext.BaseDirectory).</summary>
    internal static string ExecutablePath =>
        Environment.ProcessPath
        ?? Process.GetCurrentProcess().MainModule?.FileName
        ?? Path.Combine(AppContext.BaseDirectory, "CydeLix.exe");

    /// <summary>
    /// Hides Application.Run with `new`, so the exception handlers are installed only when this
    /// method is called on an App-typed reference, before the dispatcher loop starts.
    /// </summary>
    public new int Run()
    {
        InstallExceptionHandlers();
        return base.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            // The bridge is built before anything registers on the router and becomes the router's
            // Sink before AppRpc adds its methods.
            _bridge = new RpcBridge(_services.Router, Dispatcher, _shutdown.Token);
            _services.Router.Sink = _bridge;
            _rpc = new AppRpc(this);
            _rpc.Register(_services.Router);
            var methods = _services.Router.Methods;
            Log.Info($"RPC methods ({methods.Count}): {string.Join(", ", methods)}");

            // Session end uses the synchronous bounded teardown, not ExitAsync.
            SessionEnding += (_, _) =>
            {
                ExitForSessionEnd();
            };

            // Headless mode creates no main window, so StartBackgroundMode, StartUpdater and the
            // theme handling below are all skipped by the return.
            if (_options.IsHeadless)
            {
                // Forwarded launches are marshalled onto the UI thread and only recorded during
                // the run, never shown.
                _instance.StartServer(launch => Dispatcher.BeginInvoke(() => HandleForwardedArgsHeadless(launch)));
                // Not awaited; RunHeadlessAsync catches its own failures and always ends in
                // ExitAsync.
                _ = RunHeadlessAsync(_options.RunProfileId!);
                return;
            }

            _tray = CreateTray(full: true);
            _window = new MainWindow(_bridge, _hostOptions, _services.Paths.Logs)
            {
                HideOnClose = () => _services.Settings.Current.MinimizeToTray
            };
            MainWindow = _window;
            _window.ExitRequested += () => _ = ExitAsync();
            _window.UiStateChanged += state => _services.Router.Emit("app.windowState", state);
            // A page reload makes later navigations queue until OnUiReady runs again.
            _window.NavigationStarted += () => _uiReady = false;
            _window.HiddenToTray += () =>
            {
                if (_trayHintShown) return;
                _trayHintShown = true;
                _tray?.ShowBalloon("CydeLix is still running",
                    "Find it in the notification area. Right-click the icon to exit.",
                    ToolTipIcon.None, 4000);
            };
            // Both helpers return early without a window, so they must run after _window is
            // assigned.
            StartBackgroundMode();
            StartUpdater();

            ApplyTheme(_services.Settings.Current);
            // ApplyTheme touches the window, so settings changes are marshalled onto the UI
            // thread.
            _services.Settings.Changed += s => Dispatcher.BeginInvoke(() => ApplyTheme(s));

            // Started only after the window exists, so a forwarded launch can show or navigate it.
            _instance.StartServer(launch => Dispatcher.BeginInvoke(() => HandleForwardedArgs(launch)));

            // Kept rather than awaited so startup continues while modules load.
            _modulesStarted = StartModulesAsync();
            // Delivered by OnUiReady once the page is ready.
            if (_options.AnalyzePath is { } analyzePath)
                _pendingNavigate = new NavigateEvent("analyzer", new Dictionary<string, string> { ["path"] = analyzePath });

            // An --analyze path always shows the window: --minimized --analyze gives
            // startMinimized false.
            var startMinimized = (_options.Minimized || _services.Settings.Current.StartMinimized)
                && _options.AnalyzePath is null;
            // The tray icon is shown in both cases, so a minimized start can still be reached.
            _tray.Visible = true;
            if (startMinimized)
                Log.Info("Started in the notification area (--minimized).");
            else
                _window.ShowAndActivate();
        }
        catch (Exception ex)
        {
            Log.Error("Startup failed", ex);
            // Paths.Logs is shown because startup failed and the window may not exist; exit code 2
            // marks a failed start.
            MessageBox.Show(
                $"CydeLix could not start.\n\n{ex.Message}\n\nSee the log in {_services.Paths.Logs}.",
                "CydeLix", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(2);
        }
    }

    private TrayIcon CreateTray(bool full)
    {
        // The full flag selects the tray variant: true for the interactive app, false for the
        // headless run.
        var tray = new TrayIcon(AppIcons.TrayIcon(), "CydeLix", full);
        tray.OpenRequested += ShowFromTray;
        tray.NavigateRequested += route => NavigateUi(route, null);
        // quick=1 asks the cleaner view for a quick clean.
        tray.QuickCleanRequested += () => NavigateUi("cleaner", new Dictionary<string, string> { ["quick"] = "1" });
        tray.ExitRequested += () => _ = ExitAsync();
        return tray;
    }

    private void StartBackgroundMode()
    {
        // Returns in headless mode, where there is no window.
        if (_window is null || _bridge is null) return;
        var window = _window;
        var controller = new BackgroundController(
            Dispatcher, window.BackgroundEffects,
            () =>
            {
                // Called on every refresh, so it reads live job, settings and window state each
                // time.
                var activeJob = _services.Jobs.List().Any(j => j.Status == JobStatus.Running);
                // _background is assigned only after the constructor returns, so a call before
                // then counts the last work time as 0.
                var recentWork = BackgroundActivity.IsBusy(
                    _background?.LastWorkMs ?? 0, Environment.TickCount64, activeJob);
                return new BackgroundInputs(
                    Enabled: _services.Settings.Current.EfficiencyMode,
                    WindowMinimized: window.WindowState == WindowState.Minimized,
                    WindowHidden: !window.IsVisible,
                    Busy: recentWork);
            },
            delay: null);
        _background = controller;
        // Presence changes, bridge work and settings changes all trigger a refresh.
        window.PresenceChanged += controller.Refresh;
        _bridge.WorkActivity += controller.NotifyWork;
        _services.Settings.Changed += _ => controller.RequestRefresh();
        controller.Refresh();
    }

    /// <summary>
    /// Starts the background update checker. Environment lookups and disk paths it needs are
    /// resolved here. A failure to start is logged, never fatal.
    /// </summary>
    private void StartUpdater()
    {
        // No window means headless mode, which gets no updater.
        if (_window is null) return;
        var window = _window;
        // Seeded here and kept current by PresenceChanged; minimized counts as not visible.
        _windowVisible = window.IsVisible && window.WindowState != WindowState.Minimized;
        window.PresenceChanged += () =>
            _windowVisible = window.IsVisible && window.WindowState != WindowState.Minimized;
        try
        {
            // The environment lookup is passed as a delegate to the URL and staging helpers.
            Func<string, string?> getEnv = Environment.GetEnvironmentVariable;
            // Also reports whether plain HTTP is allowed, which is then passed to the
            // UpdateFetcher.
            var explicitManifest = UpdateUrls.ResolveManifestUri(getEnv, UpdateUrls.DebugOverridesAvailable,
                out var plainHttpAllowed);
            var options = new UpdateServiceOptions(
                CurrentVersion: Platform.Version,
                ManifestUri: explicitManifest,
                UpdatesRoot: UpdateStaging.Root(_services.Paths.Root, getEnv),
                AppDirectory: AppContext.BaseDirectory.TrimEnd('\\'),
                DisabledByEnvironment: UpdateUrls.IsDisabledByEnvironment(getEnv),
                FirstCheckDelay: UpdateServiceOptions.DefaultFirstCheckDelay,
                CheckInterval: UpdateServiceOptions.DefaultCheckInterval,
                Countdown: UpdateServiceOptions.DefaultCountdown,
                JitterFraction: 0.10,
                UpdatedFrom: _options.UpdatedFrom,
                UpdateFailed: _options.UpdateFailed);
            var hooks = new UpdateHostHooks
            {
                WindowVisible = () => _windowVisible,
                Idle = () => BackgroundActivity.IsUpdateIdle(
                    _background?.LastWorkMs ?? 0,
                    Environment.TickCount64,
                    _services.Jobs.List().Any(j => j.Status == JobStatus.Running),
                    _modules.OfType<TuningModule>().Any(m => m.Boost.IsActive)),
                IsMetered = NetworkCost.IsMetered,
                // The relaunch keeps the original arguments (--minimized included, so a tray launch
                // stays in the tray) and records whether the window was visible.
                CaptureRelaunch = () =>
                {
                    // The one-off --analyze and --run-profile actions are cleared so the relaunch
                    // does not repeat them.
                    var argv = (_options with { AnalyzePath = null, RunProfileId = null })
                        .ToForwardArgs();
                    return new RelaunchPayload(argv,
                        _windowVisible ? "visible" : "hidden",
                        Platform.LaunchedBySid ?? Platform.CurrentUserSid);
                },
                StartApply = ApplyLauncher.Start,
                RequestExit = () => _ = Dispatcher.InvokeAsync(() => ExitAsync()),
            };
            // Initialized before the service is built.
            UpdateLog.Initialize(Path.Combine(_services.Paths.Logs, "update.log"));
            _updates = new UpdateService(
                _services, options, new UpdateFetcher(plainHttpAllowed), UpdateTrust.Default, hooks);
            _updates.Start();
        }
        catch (Exception ex)
        {
            // Startup continues; the app runs without automatic update checks.
            Log.Error("The updater could not be set up", ex);
        }
    }

    internal void ShowFromTray()
    {
        // Ignored once teardown has started or when there is no window.
        if (IsExiting || _window is null) return;
        _window.ShowAndActivate();
    }

    internal void NavigateUi(string route, IReadOnlyDictionary<string, string>? parameters)
    {
        if (IsExiting) return;
        var nav = new NavigateEvent(route, parameters);
        ShowFromTray();
        // Sent now only when the page has reported ready and WebView is up; otherwise kept for
        // OnUiReady.
        if (_uiReady && _window?.IsWebViewReady == true)
            _services.Router.Emit("app.navigate", nav);
        else
            _pendingNavigate = nav;
    }

    internal void OnUiReady()
    {
        // Logs on every transition to ready, including after a reload; the time is measured from
        // process start.
        if (!_uiReady)
            Log.Info($"UI ready after {Environment.TickCount64 - _startedTicks} ms " +
                     $"({_bridge?.Requests ?? 0} requests so far)");
        _uiReady = true;
        _window?.Reveal();
        // Cleared before emitting so the same navigation is not sent twice.
        if (_pendingNavigate is { } nav)
        {
            _pendingNavigate = null;
            _services.Router.Emit("app.navigate", nav);
        }
    }

    private void HandleForwardedArgs(ForwardedLaunch launch)
    {
        if (IsExiting) return;
        var args = launch.Args;
        var opts = CommandLineOptions.Parse(args);
        Log.Info($"Received command line from another launch (pid {launch.ProcessId}, " +
                 $"elevated={launch.ClientElevated}, {launch.ImagePath ?? "unknown image"}): {string.Join(" ", args)}");
        // The action depends on the parsed arguments and on whether this instance and the
        // launching client are elevated.
        switch (ForwardPolicy.Decide(opts, Platform.IsElevated, launch.ClientElevated))
        {
            case ForwardedAction.RunProfile:
                RunProfileInApp(opts.RunProfileId!);
                break;
            case ForwardedAction.ConfirmProfile:
                AskToConfirmProfile(opts.RunProfileId!, launch);
                break;
            case ForwardedAction.Analyze:
                NavigateUi("analyzer", new Dictionary<string, string> { ["path"] = opts.AnalyzePath! });
                break;
            case ForwardedAction.RejectedPath:
                Log.Warn("Refused a forwarded --analyze on a network path (" + opts.AnalyzePath +
                         "): CydeLix does not open network shares from a forwarded launch.");
                // The window is still shown so the second launch has a visible effect.
                ShowFromTray();
                break;
            default:
                ShowFromTray();
                break;
        }
    }

    /// <summary>
    /// A non-elevated launch asked for a profile run while the main instance is elevated. The
    /// elevated instance does not run it automatically; it goes to the Profiles view with a
    /// confirmation prompt and a tray balloon.
    /// </summary>
    private void AskToConfirmProfile(string profileId, ForwardedLaunch launch)
    {
        Log.Warn($"Profile \"{profileId}\" was asked to run by a non-elevated launch (pid {launch.ProcessId}) " +
                 "while CydeLix has administrator rights; waiting for confirmation in the window.");
        // Recorded as Skipped, not as a run, because nothing runs until the user confirms.
        _services.Audit.Append("profiles.run", profileId, AuditOutcome.Skipped, null,
            $"Forwarded run request from a non-elevated process (pid {launch.ProcessId}) needs confirmation " +
            "because CydeLix is elevated", AuditActor.User);
        _tray?.ShowBalloon("Confirm profile run",
            "\"" + profileId + "\" was asked to run while CydeLix has administrator rights. " +
            "Confirm it in the window.",
            ToolTipIcon.Warning, 6000);
        // confirm=1 tells the Profiles view to prompt before running.
        NavigateUi("profiles", new Dictionary<string, string> { ["profileId"] = profileId, ["confirm"] = "1" });
    }

    /// <summary>
    /// Runs during a headless profile run, where nothing can be shown; decisions are recorded for
    /// when the run ends.
    /// </summary>
    private void HandleForwardedArgsHeadless(ForwardedLaunch launch)
    {
        if (IsExiting) return;
        var args = launch.Args;
        var opts = CommandLineOptions.Parse(args);
        Log.Info($"Received command line while running headless (pid {launch.ProcessId}): {string.Join(" ", args)}");
        switch (ForwardPolicy.Decide(opts, Platform.IsElevated, launch.ClientElevated))
        {
            case ForwardedAction.RejectedPath:
                Log.Warn("Refused a forwarded --analyze on a network path (" + opts.AnalyzePath + ").");
                // An empty array still relaunches the interface afterwards, but without the
                // rejected path.
                _relaunchArgs = Array.Empty<string>();
                break;
            case ForwardedAction.RunProfile:
            // Only one profile runs at a time headless, so both cases are skipped and audited with
            // the scheduler as actor.
            case ForwardedAction.ConfirmProfile:
                Log.Warn($"Profile {opts.RunProfileId} skipped: profile {_options.RunProfileId} is already running.");
                _services.Audit.Append("profiles.run", opts.RunProfileId,
                    AuditOutcome.Skipped, null,
                    "Skipped: profile \"" + _options.RunProfileId + "\" is already running", AuditActor.Scheduler);
                break;
            default:
                // Any other request is replayed as a relaunch after the run; the latest one
                // overwrites earlier ones.
                _relaunchArgs = args;
                break;
        }
    }

    private void ApplyTheme(AppSettings settings)
    {
        // The colour depends on the theme setting and on the system light-theme flag.
        var background = ThemePalette.BackgroundHex(settings.Theme, SystemInfo.AppsUseLightTheme());
        _window?.ApplyBackground(background);
    }

    /// <summary>
    /// Runs a profile requested by another launch of this exe while the interface is up, and
    /// reports the outcome in a tray balloon and, once the interface is ready, in a toast.
    /// </summary>
    private void RunProfileInApp(string profileId)
    {
        // Runs on the thread pool so the UI thread is not blocked for the length of the job.
        _ = Task.Run(async () =>
        {
            try
            {
                var (title, body, icon, _) =
                    await RunProfileAsync(profileId, "forwarded", _shutdown.Token).ConfigureAwait(false);
                // The balloon and the _uiReady read happen on the UI thread; the result says
                // whether a toast can reach the page.
                var inApp = await Dispatcher.InvokeAsync(() =>
                {
                    _tray?.ShowBalloon(title, body, icon, 6000);
                    return _uiReady && _window?.IsWebViewReady == true;
                });
                if (!inApp) return;
                // Icon to toast level: Error gives "error", Warning gives "warning", anything else
                // gives "success".
                var level = icon == ToolTipIcon.Error ? "error"
                    : icon == ToolTipIcon.Warning ? "warning"
                    : "success";
                _services.Router.Emit("app.toast", new ToastEvent(title, body, level));
            }
            catch (Exception ex)
            {
                Log.Error($"In-app profile run {profileId} could not report its outcome", ex);
            }
        });
    }

    /// <summary>
    /// Exit codes: 0 finished, 1 failed or timed out, 3 cancelled; the headless run uses this as
    /// its process exit code.
    /// </summary>
    private async Task<(string Title, string Body, ToolTipIcon Icon, int ExitCode)> RunProfileAsync(
        string profileId, string actor, CancellationToken ct)
    {
        string? jobId = null;
        try
        {
            // Waits until module startup is done, since the profile's steps may depend on modules.
            if (_modulesStarted is not null)
                await _modulesStarted.ConfigureAwait(false);
            // A null handle throws and is reported by the general catch as "Profile could not
            // run".
            var handle = await _services.Router.InvokeAsync<JobHandle>("profiles.run",
                             new { id = profileId, dryRun = false, actor }, ct).ConfigureAwait(false)
                         ?? throw new InvalidOperationException("The profile did not start a job.");
            jobId = handle.JobId;
            var result = await _services.Jobs.WaitAsync(handle.JobId, ct).ConfigureAwait(false);
            if (result.Cancelled)
                return ("Profile cancelled", $"Profile \"{profileId}\" was stopped before it finished.", ToolTipIcon.Warning, 3);
            // Only a run with no successes counts as failed. Example: 3 succeeded and 1 failed
            // gives "3 actions completed, … reclaimed, 1 skipped." with code 0.
            if (result.Failed > 0 && result.Succeeded == 0)
            {
                var detail = result.Errors.FirstOrDefault()?.Message ?? "No step succeeded.";
                return ("Profile failed", detail, ToolTipIcon.Error, 1);
            }
            var body = $"{result.Succeeded} action{(result.Succeeded == 1 ? "" : "s")} completed, " +
                       $"{ByteSize.Format(result.BytesReclaimed)} reclaimed";
            if (result.Failed > 0) body += $", {result.Failed} skipped";
            return ("Profile finished", body + ".", ToolTipIcon.Info, 0);
        }
        catch (OperationCanceledException) when (!_shutdown.IsCancellationRequested)
        {
            // The deadline cancelled the run. Cancel the job so no step keeps running.
            if (jobId is not null) _services.Jobs.Cancel(jobId);
            // HeadlessRunLimit is printed in whole hours, so 4 h is shown as "4".
            Log.Error($"Profile {profileId} did not finish within {HeadlessRunLimit.TotalHours:0} h and was stopped.");
            return ("Profile timed out", $"Profile \"{profileId}\" did not finish within " +
                                         $"{HeadlessRunLimit.TotalHours:0} hours and was stopped.", ToolTipIcon.Error, 1);
        }
        catch (OperationCanceledException)
        {
            // Only reached when the shutdown token has been cancelled.
            return ("Profile cancelled", $"Profile \"{profileId}\" was stopped because CydeLix is exiting.",
                ToolTipIcon.Warning, 3);
        }
        catch (RpcException rpc)
        {
            Log.Error("Profile " + profileId + " could not run: " + rpc.Message);
            // The RPC error message is used as the balloon body.
            return ("Profile could not run", rpc.Message, ToolTipIcon.Error, 1);
        }
        catch (Exception ex)
        {
            Log.Error("Profile " + profileId + " crashed", ex);
            return ("Profile could not run", ex.Message, ToolTipIcon.Error, 1);
        }
    }

    private async Task RunHeadlessAsync(string profileId)
    {
        Log.Info("Headless run of profile " + profileId);
        // Stays 1 if anything throws before a result arrives.
        var exitCode = 1;
        try
        {
            // The reduced tray shows progress while the profile runs.
            _tray = CreateTray(full: false);
            _tray.SetText("CydeLix — running profile");
            _tray.Visible = true;
            _modulesStarted = StartModulesAsync();
            // Linked to shutdown, so it fires on exit or after HeadlessRunLimit, whichever comes
            // first.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
            deadline.CancelAfter(HeadlessRunLimit);
            var (title, body, icon, code) = await RunProfileAsync(profileId, "scheduler", deadline.Token);
            exitCode = code;
            _tray.ShowBalloon(title, body, icon, 6000);
            // Without a pending relaunch, a 2 s pause lets the balloon show before ExitAsync hides
            // the tray.
            if (_relaunchArgs is null)
                await Task.Delay(TimeSpan.FromSeconds(2));
        }
        catch (Exception ex)
        {
            Log.Error("Headless run failed", ex);
        }
        // The relaunch runs as afterRelease, after the mutex is released, so the new process can
        // become the main instance.
        var relaunch = _relaunchArgs;
        await ExitAsync(exitCode, afterRelease: relaunch is null ? null : () => RelaunchUi(relaunch));
    }

    /// <summary>
    /// Starts a visible instance after a headless run when another launch asked for the interface
    /// during the run.
    /// </summary>
    private static void RelaunchUi(string[] args)
    {
        try
        {
            // Starts the same executable directly (no shell) with the recorded arguments and the
            // base directory as working folder.
            Process.Start(new ProcessStartInfo(ExecutablePath)
            {
                Arguments = CommandLineOptions.Join(args),
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory
            });
            Log.Info("Relaunched the interface after the headless run: " + CommandLineOptions.Join(args));
        }
        catch (Exception ex)
        {
            Log.Error("Could not relaunch the interface after the headless run", ex);
        }
    }

    /// <summary>
    /// Relaunches CydeLix with administrator rights via the runas verb and exits this
    /// instance. Returns false when already elevated or when the user declines (UAC cancel).
    /// </summary>
    internal Task<bool> RestartElevatedAsync()
    {
        // Returns false without doing anything when already elevated.
        if (Platform.IsElevated) return Task.FromResult(false);
        // The original launch identity rides along with the elevated relaunch.
        var argv = _options.ToForwardArgs().Where(a => !a.Equals("--minimized", StringComparison.OrdinalIgnoreCase))
            .Append("--from-elevation");
        var sid = Platform.CurrentUserSid;
        if (!string.IsNullOrEmpty(sid)) argv = argv.Append("--launched-by").Append(sid);
        // The runas verb only works with UseShellExecute true.
        var info = new ProcessStartInfo(ExecutablePath)
        {
            UseShellExecute = true,
            Verb = "runas",
            Arguments = CommandLineOptions.Join(argv),
            WorkingDirectory = AppContext.BaseDirectory
        };
        try
        {
            Process.Start(info);
        }
        catch (Win32Exception ex) // user cancelled UAC
        {
            // Declining the UAC prompt gives false; this instance keeps running.
            Log.Info("Elevated restart declined or failed: " + ex.Message);
            return Task.FromResult(false);
        }
        catch (Exception ex)
        {
            Log.Error("Elevated restart failed", ex);
            // Other failures reach the caller as an RPC internal error.
            throw new RpcException(RpcErrorCodes.InternalError,
                "CydeLix could not be restarted as administrator: " + ex.Message);
        }
        _services.Audit.Append("app.restartElevated", ExecutablePath, AuditOutcome.Success,
            null, "Restarted with administrator rights", AuditActor.User);
        // Hand the single-instance mutex to the elevated process before this instance goes away.
        Dispatcher.Invoke(_instance.Release);
        // A fast exit gives modules and jobs 2 s each instead of 8 s.
        _ = Dispatcher.InvokeAsync(() => ExitAsync(0, fast: true));
        return Task.FromResult(true);
    }

    // ------------------------------------------------------------------ lifecycle

    private Task StartModulesAsync()
    {
        // Every module starts concurrently; each failure is logged alone, so one module cannot
        // stop the others.
        var ct = _shutdown.Token;
        return Task.Run(async () =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            await Task.WhenAll(_modules.Select(async module =>
            {
                try
                {
                    await module.StartAsync(ct).ConfigureAwait(false);
                    Log.Info("Module " + module.Name + " started");
                }
                catch (Exception ex)
                {
                    Log.Error("Module " + module.Name + " failed to start", ex);
                }
            })).ConfigureAwait(false);
            Log.Info($"All modules started in {sw.ElapsedMilliseconds} ms");
        }, ct);
    }

    private async Task StopModulesAsync(TimeSpan timeout)
    {
        // ToArray starts every StopAsync at once rather than lazily.
        var tasks = _modules.Select(async m =>
        {
            try { await m.StopAsync().ConfigureAwait(false); }
            catch (Exception ex) { Log.Warn("Module " + m.Name + " failed to stop cleanly: " + ex.Message); }
        }).ToArray();
        try
        {
            // The timeout only stops the waiting; a module still stopping carries on in the
            // background.
            await Task.WhenAll(tasks).WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            Log.Warn("Some modules did not stop within the timeout.");
        }
        catch (Exception ex)
        {
            Log.Warn("Module shutdown: " + ex.Message);
        }
    }

    /// <summary>
    /// Stops the modules and cancels running jobs within <paramref name="timeout"/>, on a
    /// thread-pool thread.
    /// </summary>
    private Task StopEverythingAsync(TimeSpan timeout) => Task.Run(async () =>
    {
        // Modules stop before jobs are cancelled; each step has its own timeout, so the total can
        // reach twice the value.
        await StopModulesAsync(timeout).ConfigureAwait(false);
        try { await _services.Jobs.CancelAllAsync().WaitAsync(timeout).ConfigureAwait(false); }
        catch (Exception ex) { Log.Warn("Jobs did not cancel cleanly: " + ex.Message); }
    });

    /// <summary>
    /// Orderly shutdown: modules stop, jobs cancel, then the process ends.
    /// </summary>
    internal async Task ExitAsync(int exitCode = 0, bool fast = false, Action? afterRelease = null)
    {
        // Only the first caller of ExitAsync or ExitForSessionEnd tears down; later calls return
        // at once.
        if (Interlocked.Exchange(ref _exiting, 1) != 0) return;

        Log.Info("Shutting down");
        // Each step has its own try so one failure cannot skip the rest.
        try { _background?.Dispose(); } catch { }
        try { _updates?.Dispose(); } catch { }
        try { _window?.SavePlacement(); } catch { }
        try { if (_tray is not null) _tray.Visible = false; } catch { }

        // A fast exit (after handing off to an elevated instance) must not linger.
        var timeout = fast ? TimeSpan.FromSeconds(2) : TimeSpan.FromSeconds(8);
        try { await StopEverythingAsync(timeout); }
        catch (Exception ex) { Log.Warn("Shutdown: " + ex.Message); }

        // Cancelled after modules and jobs have had their chance to stop.
        try { _shutdown.Cancel(); } catch { }
        try { _tray?.Dispose(); } catch { }
        try { _window?.DisposeWebView(); } catch { }
        try { _bridge?.Dispose(); } catch { }
        // Close the window before releasing the single-instance mutex.
        try { _window?.CloseForExit(); } catch { }
        try { _instance.Dispose(); } catch { }
        // After _instance.Dispose, so a relaunched process can become the single instance.
        if (afterRelease is not null)
        {
            // Runs after the single-instance mutex is released, so a relaunched process can take it.
            try { afterRelease(); } catch (Exception ex) { Log.Error("Post-exit action failed", ex); }
        }

        Log.Info("Bye");
        // Ends the dispatcher loop with the given code, which is then returned from Run.
        Shutdown(exitCode);
    }

    /// <summary>
    /// Windows is ending the session: the process is closing soon after the final message pump
    /// pass, so this is the synchronous bounded shutdown instead of the asynchronous one.
    /// </summary>
    private void ExitForSessionEnd()
    {
        // Shares _exiting with ExitAsync, so only one of the two teardowns runs.
        if (Interlocked.Exchange(ref _exiting, 1) != 0) return;

        Log.Info("Session ending: shutting down");
        try { _background?.Dispose(); } catch { }
        try { _window?.SavePlacement(); } catch { }
        try { if (_tray is not null) _tray.Visible = false; } catch { }

        // Bounded so the session end is not held up.
        try { StopEverythingAsync(TimeSpan.FromSeconds(2)).Wait(TimeSpan.FromSeconds(4)); }
        catch (Exception ex) { Log.Warn("Session-end shutdown: " + ex.Message); }

        // Unlike ExitAsync, the WebView is not disposed and the window is not closed here.
        try { _shutdown.Cancel(); } catch { }
        try { _tray?.Dispose(); } catch { }
        try { _bridge?.Dispose(); } catch { }
        try { _instance.Dispose(); } catch { }
        Log.Info("Bye (session ending)");
        // No Shutdown() call: the session is ending and Windows closes the process itself.
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Minimal teardown for a shutdown that went through neither ExitAsync nor
        // ExitForSessionEnd.
        if (Volatile.Read(ref _exiting) == 0)
        {
            _exiting = 1;
            try { _shutdown.Cancel(); } catch { }
            try { _tray?.Dispose(); } catch { }
            try { _instance.Dispose(); } catch { }
        }
        base.OnExit(e);
    }

    // ------------------------------------------------------------------ exceptions

    private void InstallExceptionHandlers()
    {
        // Marking it handled keeps the dispatcher loop running after a UI-thread exception.
        DispatcherUnhandledException += (_, e) =>
        {
            Log.Error("Unhandled exception on the UI thread", e.Exception);
            e.Handled = true; // keep the app alive; the log has the detail
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Error($"Unhandled exception (terminating={e.IsTerminating})", e.ExceptionObject as Exception);
            if (e.IsTerminating)
                RemoveTrayOnFatalExit();
        };
        // A fatal exit skips OnExit, so the tray icon must be removed here or it lingers in the
        // notification area until the user hovers it.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => RemoveTrayOnFatalExit();
        // Marking it observed stops the unobserved exception from being rethrown later.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error("Unobserved task exception", e.Exception);
            e.SetObserved();
        };
        // The tray uses WinForms types, so WinForms thread exceptions are logged too.
        System.Windows.Forms.Application.ThreadException += (_, e) =>
            Log.Error("Unhandled WinForms exception", e.Exception);
    }

    /// <summary>
    /// Also runs on a normal ProcessExit after teardown, so each dispose is wrapped in its own try.
    /// </summary>
    private void RemoveTrayOnFatalExit()
    {
        try { _tray?.Dispose(); } catch { }
        try { _instance.Dispose(); } catch { }
    }
}
