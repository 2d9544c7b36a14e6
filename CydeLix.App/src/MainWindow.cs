/*
 * Hosts the application's web interface in a borderless WPF window through a WebView2 control, and
 * handles everything around it: window chrome, placement, tray hiding, the startup reveal and a
 * diagnostic fallback panel. The window is cloaked when its handle is created.
 * InitializeWebViewAsync runs from OnContentRendered or ShowAndActivate; it checks the runtime and
 * UI files, builds or reuses the environment, configures the core, attaches the RPC bridge and
 * navigates. Reveal uncloaks the window when the UI signals ready, when the reveal timer expires,
 * or when a fallback panel is shown. Process failures and unresponsive reports switch between the
 * browser and the fallback panel, and can recreate the control while keeping the same environment.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using CydeLix.App.Bridge;
using CydeLix.App.Host;
using CydeLix.App.Native;
using CydeLix.App.Tray;
using CydeLix.Core;
using CydeLix.Core.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace CydeLix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Width in device-independent units of the strip of window left around the browser when the
    /// window is not maximized; UpdateWebViewMargin sets it to zero when maximized.
    /// </summary>
    private const int ResizeBand = 6;
    /// <summary>
    /// Default size in device-independent units, scaled by DPI in RestorePlacement: at 144 DPI
    /// (scale 1.5) it becomes 2160 × 1350 pixels.
    /// </summary>
    private const int DefaultWidth = 1440, DefaultHeight = 900;
    /// <summary>
    /// Seconds after InitializeWebViewAsync starts before the window is revealed even if the UI
    /// never calls Reveal.
    /// </summary>
    private const int RevealFallbackSeconds = 6;
    /// <summary>
    /// Seconds without a further unresponsive report after which the renderer is treated as
    /// recovered.
    /// </summary>
    private const int UnresponsiveQuietSeconds = 8;
    private const string WebView2DownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";
    /// <summary>
    /// Win32 non-client left-button-down message and caption hit-test code; sending both makes
    /// Windows start its own caption drag loop.
    /// </summary>
    private const int WmNcLButtonDown = 0xA1, HtCaption = 2;

    private readonly RpcBridge _bridge;
    private readonly HostOptions _options;
    private readonly string _logsFolder;
    /// <summary>
    /// Both timers are bound to this window's Dispatcher, so their Tick handlers run on the UI
    /// thread.
    /// </summary>
    private readonly DispatcherTimer _revealTimer, _unresponsiveTimer;
    private readonly BackgroundEffects _bgEffects;
    private readonly UnresponsiveTracker _unresponsive = new();
    private IntPtr _hwnd;
    /// <summary>
    /// Current theme background, kept so that a newly created WebView2 control starts with the same
    /// default background color.
    /// </summary>
    private Color _background = Color.FromRgb(0x07, 0x0B, 0x14);
    private bool _unresponsiveFallback;
    /// <summary>
    /// Id of the most recent navigation that OnNavigationStarting allowed; completion events with
    /// any other id are ignored.
    /// </summary>
    private ulong _allowedNavigationId;

    private WebView2? _webView;
    private CoreWebView2Environment? _environment;
    private bool _webInitStarted, _revealed, _cloaked, _allowClose;
    private bool _fallbackShown;
    /// <summary>
    /// Handlers bound to the fallback panel's buttons, replaced on each ShowFallback call.
    /// </summary>
    private Action? _fallbackPrimaryAction, _fallbackSecondaryAction;

    /// <summary>
    /// Consulted whenever the window or the page asks to close: true hides the window to the tray;
    /// false or no delegate raises ExitRequested.
    /// </summary>
    internal Func<bool>? HideOnClose { get; set; }

    internal event Action? ExitRequested;
    internal event Action<WindowStateDto>? UiStateChanged;
    internal event Action? Revealed;
    internal event Action? NavigationStarted;
    internal event Action? HiddenToTray;
    internal event Action? PresenceChanged;

    internal IBackgroundEffects BackgroundEffects => _bgEffects;

    /// <summary>
    /// Only wires timers and events; no WebView2 control exists until InitializeWebViewAsync runs.
    /// </summary>
    internal MainWindow(RpcBridge bridge, HostOptions options, string logsFolder)
    {
        _bridge = bridge;
        _options = options;
        _logsFolder = logsFolder;
        // The effects object receives a lambda instead of a core instance, so after a recreate it
        // reads whichever control is current.
        _bgEffects = new BackgroundEffects(() => Core, bridge);

        InitializeComponent();
        try { Icon = AppIcons.WindowIcon(); } catch (Exception ex) { Log.Warn("Window icon unavailable: " + ex.Message); }

        // Started by InitializeWebViewAsync; fires once, and reveals the window only if Reveal has
        // not already run.
        _revealTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(RevealFallbackSeconds) };
        _revealTimer.Tick += (_, _) =>
        {
            _revealTimer.Stop();
            if (!_revealed)
            {
                Log.Warn($"The UI did not call app.ready within {RevealFallbackSeconds} s; showing the window anyway.");
                Reveal();
            }
        };

        // Restarted on each unresponsive report, so it fires only after the given number of
        // seconds with no new report.
        _unresponsiveTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(UnresponsiveQuietSeconds) };
        _unresponsiveTimer.Tick += (_, _) => OnRendererRecovered("no further unresponsive reports");

        // Any web message from the page while unresponsive reports are outstanding counts as proof
        // that the renderer recovered.
        _bridge.MessageReceived += () =>
        {
            if (_unresponsive.Count > 0) OnRendererRecovered("a web message arrived");
        };

        // Margin and visibility are updated before the maximized fixup; only after that are state
        // and presence listeners notified.
        StateChanged += (_, _) =>
        {
            UpdateWebViewMargin();
            SyncWebViewVisibility();
            ApplyMaximizedFixup();
            RaiseState();
            PresenceChanged?.Invoke();
        };
        IsVisibleChanged += (_, _) => PresenceChanged?.Invoke();
        // While maximized, size changes (for example moving to a monitor with another DPI) can
        // move the window rect, so the root margin is recomputed.
        SizeChanged += (_, _) =>
        {
            if (WindowState == WindowState.Maximized) ApplyMaximizedFixup();
        };
        Activated += (_, _) => { RaiseState(); FocusWebView(); };
        Deactivated += (_, _) => RaiseState();
        Closing += OnClosing;
    }

    internal bool IsRevealed => _revealed;

    /// <summary>
    /// Reports false while the fallback panel is shown, even when a core exists, so focus, fade-in
    /// and similar calls skip the hidden browser.
    /// </summary>
    internal bool IsWebViewReady => Core is not null && !_fallbackShown;

    /// <summary>
    /// Off the UI thread the property is read directly; on the UI thread an
    /// InvalidOperationException from the control is turned into null.
    /// </summary>
    internal CoreWebView2? Core
    {
        get
        {
            var wv = _webView;
            if (wv is null) return null;
            if (!wv.Dispatcher.CheckAccess()) return wv.CoreWebView2;
            try { return wv.CoreWebView2; }
            catch (InvalidOperationException) { return null; }
        }
    }

    internal IntPtr Handle => _hwnd;

    internal WindowStateDto CurrentState() => new(WindowState == WindowState.Maximized, IsActive);

    /// <summary>
    /// Restores a minimized window and asks Windows to bring it to the foreground before the WPF
    /// Activate call; foreground failures are ignored. If this is the first show, it also starts
    /// WebView2 initialization.
    /// </summary>
    internal void ShowAndActivate()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        if (_hwnd != IntPtr.Zero)
            try { NativeMethods.SetForegroundWindow(_hwnd); } catch { }
        Activate();
        if (!_webInitStarted) _ = InitializeWebViewAsync();
    }

    /// <summary>
    /// Placement is saved before hiding, so the bounds written to disk are the visible ones.
    /// </summary>
    internal void HideToTray()
    {
        SavePlacement();
        Hide();
        HiddenToTray?.Invoke();
    }

    /// <summary>
    /// Idempotent: only the first call stops the fallback timer and starts RevealAsync; later calls
    /// from the timer, the UI or a fallback do nothing.
    /// </summary>
    internal void Reveal()
    {
        if (_revealed) return;
        _revealed = true;
        _revealTimer.Stop();
        _ = RevealAsync();
    }

    /// <summary>
    /// Fades the page in with a Web Animations call when the browser is usable. The finally block
    /// uncloaks, shows, activates and focuses the window whether or not the script ran or failed.
    /// The animation's backwards fill keeps the opacity at 0 during the 40 ms delay.
    /// </summary>
    private async Task RevealAsync()
    {
        try
        {
            var core = IsWebViewReady ? Core : null;
            if (core is not null)
                try
                {
                    await core.ExecuteScriptAsync(
                        "(function(){try{var d=document.documentElement;" +
                        "d.animate([{opacity:0},{opacity:1}],{duration:150,delay:40,easing:'cubic-bezier(0.2,0.8,0.2,1)',fill:'backwards'});}catch(e){}})();");
                }
                catch { }
        }
        finally
        {
            Uncloak();
            if (!IsVisible) Show();
            try { Activate(); } catch { }
            FocusWebView();
            Revealed?.Invoke();
        }
    }

    /// <summary>
    /// WPF DragMove throws InvalidOperationException when the left button is not down. In that
    /// case, or when the button is released, the code releases mouse capture and sends the
    /// caption-click message so Windows runs the drag itself. Nothing happens before the handle
    /// exists.
    /// </summary>
    internal void BeginDragMove()
    {
        if (Mouse.LeftButton == MouseButtonState.Pressed)
        {
            try { DragMove(); return; } catch (InvalidOperationException) { }
        }
        if (_hwnd == IntPtr.Zero) return;
        NativeMethods.ReleaseCapture();
        NativeMethods.SendMessageW(_hwnd, WmNcLButtonDown, HtCaption, IntPtr.Zero);
    }

    internal void ToggleMaximize() => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    /// <summary>
    /// Setting _allowClose first keeps OnClosing from cancelling the close; the placement is then
    /// saved there.
    /// </summary>
    internal void CloseForExit()
    {
        _allowClose = true;
        try { Close(); } catch { }
    }

    /// <summary>
    /// Applies the color to the WPF background, to the live control's default background and to
    /// _background for controls created later.
    /// </summary>
    internal void ApplyBackground(string hex)
    {
        (byte r, byte g, byte b) = ThemePalette.ToRgb(hex);
        _background = Color.FromRgb(r, g, b);
        Background = new SolidColorBrush(_background);
        if (_webView is not null)
            try { _webView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(r, g, b); } catch { }
    }

    /// <summary>
    /// Teardown order: notify the effects object, detach the bridge, remove the control from the
    /// visual tree, then dispose it. Each step swallows its own failure so that later steps still
    /// run. _environment is kept so the next control can reuse it.
    /// </summary>
    internal void DisposeWebView()
    {
        if (_webView is null) return;
        _bgEffects.WebViewGone();
        try { _bridge.Detach(); } catch { }
        try { ContentHost.Children.Remove(_webView); } catch { }
        try { _webView.Dispose(); }
        catch (Exception ex) { Log.Warn("WebView dispose: " + ex.Message); }
        _webView = null;
    }

    /// <summary>
    /// The window handle exists from here. The message hook, the DWM dark mode and rounded corners,
    /// and the cloak are applied before the first frame, so the window can be shown by WPF yet stay
    /// invisible until Reveal. Placement is restored last.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _hwnd = new WindowInteropHelper(this).Handle;
        HwndSource.FromHwnd(_hwnd)?.AddHook(WndProc);
        NativeMethods.TrySetDwmAttribute(_hwnd, NativeMethods.DWMWA_USE_IMMERSIVE_DARK_MODE, 1);
        NativeMethods.TrySetDwmAttribute(_hwnd, NativeMethods.DWMWA_WINDOW_CORNER_PREFERENCE, NativeMethods.DWMWCP_ROUND);
        NativeMethods.TrySetDwmAttribute(_hwnd, NativeMethods.DWMWA_SYSTEMBACKDROP_TYPE, 1); // no system backdrop
        if (!_revealed) Cloak();
        RestorePlacement();
    }

    /// <summary>
    /// The first rendered frame starts WebView2 initialization if ShowAndActivate has not already
    /// done so.
    /// </summary>
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        if (!_webInitStarted) _ = InitializeWebViewAsync();
    }

    // ------------------------------------------------------------------ chrome

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Only CloseForExit lets a close go through. Every other close (Alt+F4, taskbar, the
        // fallback Close button) is cancelled and becomes either a hide to the tray or an exit
        // request.
        if (_allowClose) { SavePlacement(); return; }
        e.Cancel = true;
        if (HideOnClose?.Invoke() == true) HideToTray();
        else ExitRequested?.Invoke();
    }

    /// <summary>
    /// On WM_GETMINMAXINFO, the maximized position and size are set to the monitor's work area,
    /// expressed relative to the monitor origin. Example: a 40-pixel taskbar at the top of a
    /// 1080-pixel monitor gives ptMaxPosition.Y = 40 and ptMaxSize.Y = 1040. handled stays false,
    /// so default processing continues.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_GETMINMAXINFO
            && NativeMethods.TryGetMonitorInfo(NativeMethods.MonitorFromWindow(hwnd, NativeMethods.MONITOR_DEFAULTTONEAREST), out var monitor))
        {
            var info = Marshal.PtrToStructure<NativeMethods.MINMAXINFO>(lParam);
            info.ptMaxPosition.X = monitor.rcWork.Left - monitor.rcMonitor.Left;
            info.ptMaxPosition.Y = monitor.rcWork.Top - monitor.rcMonitor.Top;
            info.ptMaxSize.X = monitor.rcWork.Width;
            info.ptMaxSize.Y = monitor.rcWork.Height;
            double scale = DpiScale(hwnd);
            // The minimum track size converts MinWidth and MinHeight from device-independent units
            // to pixels; for example, a MinWidth of 800 at scale 1.25 becomes 1000.
            info.ptMinTrackSize.X = (int)Math.Ceiling(MinWidth * scale);
            info.ptMinTrackSize.Y = (int)Math.Ceiling(MinHeight * scale);
            Marshal.StructureToPtr(info, lParam, false);
            handled = false;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// When maximized, measures how far the window rect extends beyond the work area on each side
    /// and pads Root by that amount in device-independent units. Example: rect.Left = -8, work area
    /// left = 0 and scale 1 give a left margin of 8. In every other state the margin is 0, and it
    /// is assigned only when it changes.
    /// </summary>
    private void ApplyMaximizedFixup()
    {
        if (_hwnd == IntPtr.Zero) return;
        Thickness margin = new(0);
        if (WindowState == WindowState.Maximized
            && NativeMethods.GetWindowRect(_hwnd, out var rect)
            && NativeMethods.TryGetMonitorInfo(NativeMethods.MonitorFromWindow(_hwnd, NativeMethods.MONITOR_DEFAULTTONEAREST), out var monitor))
        {
            double scale = DpiScale(_hwnd);
            margin = new Thickness(
                Math.Max(0, monitor.rcWork.Left - rect.Left) / scale,
                Math.Max(0, monitor.rcWork.Top - rect.Top) / scale,
                Math.Max(0, rect.Right - monitor.rcWork.Right) / scale,
                Math.Max(0, rect.Bottom - monitor.rcWork.Bottom) / scale);
        }
        if (Root.Margin != margin) Root.Margin = margin;
    }

    /// <summary>
    /// Divides the window's DPI by the Win32 default of 96; for example, 120 DPI gives 1.25. A DPI
    /// of zero or a failed call gives 1.
    /// </summary>
    private static double DpiScale(IntPtr hwnd)
    {
        try
        {
            uint dpi = NativeMethods.GetDpiForWindow(hwnd);
            return dpi > 0 ? dpi / (double)NativeMethods.USER_DEFAULT_SCREEN_DPI : 1;
        }
        catch { return 1; }
    }

    /// <summary>
    /// A DWM-cloaked window is still shown as far as WPF is concerned but is not drawn; _cloaked
    /// records only a cloak that succeeded.
    /// </summary>
    private void Cloak()
    {
        if (_cloaked || _hwnd == IntPtr.Zero) return;
        _cloaked = NativeMethods.TrySetDwmAttribute(_hwnd, NativeMethods.DWMWA_CLOAK, 1);
    }

    private void Uncloak()
    {
        if (!_cloaked) return;
        NativeMethods.TrySetDwmAttribute(_hwnd, NativeMethods.DWMWA_CLOAK, 0);
        _cloaked = false;
    }

    private void RaiseState() => UiStateChanged?.Invoke(CurrentState());

    /// <summary>
    /// Skipped while the fallback panel is up or no core exists; focus failures are ignored.
    /// </summary>
    private void FocusWebView()
    {
        if (IsWebViewReady) try { _webView!.Focus(); } catch { }
    }

    /// <summary>
    /// Uses the saved bounds when WindowPlacement.IsUsable accepts them for the connected screens
    /// and the minimum pixel size; otherwise it centers the DPI-scaled default size in the primary
    /// work area. showCmd 0 (SW_HIDE) sets the restored rectangle without showing the window.
    /// Maximizing is then left to WPF's WindowState. Any failure is logged, and the window keeps
    /// its WPF default placement.
    /// </summary>
    private void RestorePlacement()
    {
        try
        {
            double scale = DpiScale(_hwnd);
            int minW = (int)Math.Ceiling(MinWidth * scale), minH = (int)Math.Ceiling(MinHeight * scale);
            var saved = WindowPlacement.Load(_options.PlacementPath);
            var screens = ConnectedScreens();
            WindowBounds bounds = WindowPlacement.IsUsable(saved, screens, minW, minH)
                ? saved!
                : WindowPlacement.Centered(PrimaryWorkArea(), (int)(DefaultWidth * scale), (int)(DefaultHeight * scale), minW, minH, (int)(24 * scale));

            var placement = new NativeMethods.WINDOWPLACEMENT
            {
                length = Marshal.SizeOf<NativeMethods.WINDOWPLACEMENT>(),
                showCmd = 0,
                rcNormalPosition = new NativeMethods.RECT { Left = bounds.Left, Top = bounds.Top, Right = bounds.Right, Bottom = bounds.Bottom },
            };
            NativeMethods.SetWindowPlacement(_hwnd, ref placement);
            if (bounds.Maximized) WindowState = WindowState.Maximized;
        }
        catch (Exception ex) { Log.Warn("Window placement could not be restored: " + ex.Message); }
    }

    /// <summary>
    /// GetWindowPlacement returns the restored rectangle even while the window is maximized or
    /// minimized. A minimized window that would restore to maximized is still saved as maximized.
    /// Empty or inverted rectangles are not written.
    /// </summary>
    internal void SavePlacement()
    {
        if (_hwnd == IntPtr.Zero) return;
        try
        {
            var placement = new NativeMethods.WINDOWPLACEMENT { length = Marshal.SizeOf<NativeMethods.WINDOWPLACEMENT>() };
            if (!NativeMethods.GetWindowPlacement(_hwnd, ref placement)) return;
            bool maximized = placement.showCmd == NativeMethods.SW_MAXIMIZE
                             || (placement.showCmd == NativeMethods.SW_SHOWMINIMIZED && (placement.flags & NativeMethods.WPF_RESTORETOMAXIMIZED) != 0);
            var n = placement.rcNormalPosition;
            if (n.Width <= 0 || n.Height <= 0) return;
            WindowPlacement.Save(_options.PlacementPath, new WindowBounds { Left = n.Left, Top = n.Top, Right = n.Right, Bottom = n.Bottom, Maximized = maximized });
        }
        catch (Exception ex) { Log.Warn("Window placement could not be saved: " + ex.Message); }
    }

    /// <summary>
    /// Uses the full monitor bounds, not the work areas; a failure yields an empty list for
    /// IsUsable to judge.
    /// </summary>
    private static IReadOnlyList<PixelRect> ConnectedScreens()
    {
        try
        {
            return System.Windows.Forms.Screen.AllScreens
                .Select(s => new PixelRect(s.Bounds.Left, s.Bounds.Top, s.Bounds.Right, s.Bounds.Bottom))
                .ToArray();
        }
        catch { return Array.Empty<PixelRect>(); }
    }

    /// <summary>
    /// Falls back in steps: the monitor at the point (0,0), defaulting to the primary one; then the
    /// Windows Forms primary working area; then a fixed 1920 × 1080 rectangle.
    /// </summary>
    private static PixelRect PrimaryWorkArea()
    {
        try
        {
            if (NativeMethods.TryGetMonitorInfo(NativeMethods.MonitorFromPoint(default, NativeMethods.MONITOR_DEFAULTTOPRIMARY), out var monitor))
                return new PixelRect(monitor.rcWork.Left, monitor.rcWork.Top, monitor.rcWork.Right, monitor.rcWork.Bottom);
        }
        catch { }
        try
        {
            var wa = System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea ?? new System.Drawing.Rectangle(0, 0, 1920, 1080);
            return new PixelRect(wa.Left, wa.Top, wa.Right, wa.Bottom);
        }
        catch { return new PixelRect(0, 0, 1920, 1080); }
    }

    // ------------------------------------------------------------------ WebView2

    private async Task InitializeWebViewAsync()
    {
        // The flag is set before the first await, so overlapping calls from OnContentRendered and
        // ShowAndActivate start only one initialization; RecreateWebViewAsync clears it again.
        if (_webInitStarted) return;
        _webInitStarted = true;
        _revealTimer.Start();

        // This call throws WebView2RuntimeNotFoundException when no runtime is installed. Any
        // other exception from the check is only logged, and creation is attempted anyway.
        try { CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (WebView2RuntimeNotFoundException)
        {
            Log.Error("WebView2 runtime is not installed.");
            ShowFallback(
                "Microsoft Edge WebView2 is not installed",
                "CydeLix draws its interface with the Microsoft Edge WebView2 runtime, which is part of Windows 11 and most Windows 10 installations but is missing here. Install the Evergreen runtime (about 2 MB), then start CydeLix again.",
                null,
                ("Get WebView2", () => OpenExternal(WebView2DownloadUrl)),
                ("Try again", () => _ = RecreateWebViewAsync()));
            return;
        }
        catch (Exception ex) { Log.Error("WebView2 runtime check failed", ex); }

        // Outside dev mode the interface must be present on disk; in dev mode it comes from the
        // dev server, so the check is skipped.
        if (!_options.IsDev && !File.Exists(Path.Combine(_options.WwwRoot, "index.html")))
        {
            Log.Error("UI files missing: " + _options.WwwRoot);
            ShowFallback(
                "The interface files are missing",
                "CydeLix's interface was not found next to the program. This usually means the build was incomplete. Reinstall CydeLix, or run build.ps1 to produce the wwwroot folder.",
                "Expected: " + Path.Combine(_options.WwwRoot, "index.html"),
                ("Try again", () => _ = RecreateWebViewAsync()),
                ("Open log folder", OpenLogFolder));
            return;
        }

        try
        {
            var envOptions = new CoreWebView2EnvironmentOptions
            {
                AllowSingleSignOnUsingOSPrimaryAccount = false,
                ExclusiveUserDataFolderAccess = false,
            };
            // The DevTools port is opened only in dev mode, with a positive configured port, and
            // in a process that is not elevated; otherwise 0 is passed to WebViewArguments.Build.
            int devToolsPort = _options.IsDev && _options.DevToolsPort > 0 && !Platform.IsElevated ? _options.DevToolsPort : 0;
            if (devToolsPort > 0) Log.Info($"DevTools protocol listening on 127.0.0.1:{devToolsPort}");
            envOptions.AdditionalBrowserArguments = WebViewArguments.Build(devToolsPort);

            // The environment is created once and reused by later recreations, so options and
            // arguments changed afterwards have no effect until the app restarts.
            _environment ??= await CoreWebView2Environment.CreateAsync(userDataFolder: _options.UserDataFolder, options: envOptions);
            CreateWebViewControl();
            await _webView!.EnsureCoreWebView2Async(_environment);
        }
        catch (Exception ex)
        {
            Log.Error("WebView2 could not be created", ex);
            ShowFallback(
                "The embedded browser could not start",
                "The Microsoft Edge WebView2 runtime is installed but it could not be started. Another program may be blocking it, or its data folder may be locked.",
                ex.Message,
                ("Try again", () => _ = RecreateWebViewAsync()),
                ("Open log folder", OpenLogFolder));
            return;
        }

        // GetLeftPart(Authority) keeps the scheme, host and port of StartUrl and drops the path,
        // so the bridge's trusted origin matches the page origin. The bridge is attached before
        // navigation, so its handlers are present when the first page loads.
        var core = _webView!.CoreWebView2;
        ConfigureCore(core);
        _bridge.TrustedOrigin = Uri.TryCreate(_options.StartUrl, UriKind.Absolute, out var start)
            ? start.GetLeftPart(UriPartial.Authority) : "https://cydelix.app";
        _bridge.Attach(core);
        HideFallback();
        Log.Info("WebView2 " + core.Environment.BrowserVersionString + " → " + _options.StartUrl);
        core.Navigate(_options.StartUrl);
    }

    /// <summary>
    /// Any previous control is disposed first. The new control starts with the theme background,
    /// and its margin and visibility follow the current window state before it is shown.
    /// </summary>
    private void CreateWebViewControl()
    {
        DisposeWebView();
        var wv = new WebView2
        {
            DefaultBackgroundColor = System.Drawing.Color.FromArgb(_background.R, _background.G, _background.B),
            Focusable = true,
            AllowExternalDrop = false,
        };
        _webView = wv;
        ContentHost.Children.Add(wv);
        UpdateWebViewMargin();
        SyncWebViewVisibility();
        if (!_options.IsDev)
        {
            // Never let the user scale the interface with Ctrl + wheel.
            wv.ZoomFactorChanged += (_, _) => { if (Math.Abs(wv.ZoomFactor - 1.0) > 0.001) wv.ZoomFactor = 1.0; };
        }
    }

    /// <summary>
    /// In dev mode the context menu, DevTools and browser accelerator keys are turned on; every
    /// other setting here is the same in both modes.
    /// </summary>
    private void ConfigureCore(CoreWebView2 core)
    {
        bool dev = _options.IsDev;
        var s = core.Settings;
        s.AreDefaultContextMenusEnabled = dev;
        s.AreDevToolsEnabled = dev;
        s.AreBrowserAcceleratorKeysEnabled = dev;
        s.IsZoomControlEnabled = false;
        s.IsPinchZoomEnabled = false;
        s.IsSwipeNavigationEnabled = false;
        s.IsStatusBarEnabled = false;
        s.IsBuiltInErrorPageEnabled = false; // failed loads show the fallback panel instead
        s.IsGeneralAutofillEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        s.AreHostObjectsAllowed = false;     // no window.chrome.webview host objects; web messages only
        s.IsWebMessageEnabled = true;
        s.IsScriptEnabled = true;
        try { s.IsReputationCheckingRequired = false; } catch { /* not on every runtime version */ }

        // Maps the virtual host name to WwwRoot on disk, so packaged UI files load under an https
        // origin that IsAllowedNavigation accepts; DenyCors keeps other origins from reading these
        // files.
        if (Directory.Exists(_options.WwwRoot))
            try { core.SetVirtualHostNameToFolderMapping("cydelix.app", _options.WwwRoot, CoreWebView2HostResourceAccessKind.DenyCors); }
            catch (Exception ex) { Log.Warn("Virtual host mapping failed: " + ex.Message); }
        else if (!dev)
            Log.Warn("wwwroot not found at " + _options.WwwRoot);

        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted += OnNavigationCompleted;
        core.NewWindowRequested += OnNewWindowRequested;
        core.ProcessFailed += OnProcessFailed;
        // A window.close() from the page is handled on the dispatcher with the same hide-or-exit
        // choice that OnClosing makes.
        core.WindowCloseRequested += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (HideOnClose?.Invoke() == true) HideToTray();
            else ExitRequested?.Invoke();
        });
        // Outside dev mode every context menu request is marked handled, so no menu appears.
        core.ContextMenuRequested += (_, e) => { if (!dev) e.Handled = true; };
    }

    /// <summary>
    /// For allowed navigations, the id is recorded so that OnNavigationCompleted reports only this
    /// navigation. Every other navigation is cancelled; http and https targets open in the system
    /// browser, and anything else is only logged.
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (IsAllowedNavigation(e.Uri))
        {
            _allowedNavigationId = e.NavigationId;
            NavigationStarted?.Invoke();
            return;
        }
        e.Cancel = true;
        if (e.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || e.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            OpenExternal(e.Uri);
        else
            Log.Warn("Blocked navigation to " + e.Uri);
    }

    /// <summary>
    /// Allowed: the virtual host path prefix and the about:, data: and blob: schemes. In dev mode,
    /// any URI whose host and port match DevUrl is also allowed. Uri.Port supplies 80 or 443 when a
    /// port is omitted, so a dev server on port 5173 does not match the same host on 5174.
    /// </summary>
    private bool IsAllowedNavigation(string uri)
    {
        if (uri.StartsWith("https://cydelix.app/", StringComparison.OrdinalIgnoreCase)) return true;
        if (uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
            || uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            || uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)) return true;
        // Dev mode: the configured dev server only — matched on host + port, never scheme alone.
        return _options.IsDev
               && Uri.TryCreate(_options.DevUrl, UriKind.Absolute, out var dev)
               && Uri.TryCreate(uri, UriKind.Absolute, out var target)
               && string.Equals(dev.Host, target.Host, StringComparison.OrdinalIgnoreCase)
               && dev.Port == target.Port;
    }

    internal static bool ShouldReportNavigationOutcome(ulong completedId, ulong allowedId) => completedId == allowedId;

    /// <summary>
    /// Completions of cancelled or superseded navigations carry other ids and are dropped. Success
    /// clears the unresponsive state and the fallback panel. A failure shows a dev or built-in
    /// message; its Retry navigates the existing core again rather than recreating it.
    /// </summary>
    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!ShouldReportNavigationOutcome(e.NavigationId, _allowedNavigationId))
        {
            if (!e.IsSuccess)
                Log.Info($"Ignoring cancelled/superseded navigation {e.NavigationId}: {e.WebErrorStatus}");
            return;
        }

        if (e.IsSuccess)
        {
            ResetUnresponsive();
            HideFallback();
            return;
        }

        var status = e.WebErrorStatus;
        Log.Error($"Navigation to {_options.StartUrl} failed: {status} (HTTP {e.HttpStatusCode})");
        if (_options.IsDev)
            ShowFallback(
                "The dev server is not reachable",
                "CYDELIX_DEV_URL points at " + _options.DevUrl + ", but nothing answered there. Start the UI dev server (cd ui; npm run dev) and press Retry, or unset the variable to use the built-in interface.",
                StatusDetail(status, e.HttpStatusCode),
                ("Retry", () => { Core?.Navigate(_options.StartUrl); }),
                ("Open log folder", OpenLogFolder));
        else
            ShowFallback(
                "The interface could not be loaded",
                "CydeLix's interface files are present but the embedded browser could not open them. " + Describe(status),
                StatusDetail(status, e.HttpStatusCode),
                ("Retry", () => { Core?.Navigate(_options.StartUrl); }),
                ("Open log folder", OpenLogFolder));
        // The page will never call ready after a failed load, so the window is revealed here to
        // show the panel.
        Reveal();
    }

    /// <summary>
    /// Example: (Timeout, 0) gives "Status: Timeout"; (Unknown, 404) gives "HTTP 404"; (Unknown, 0)
    /// gives null, which hides the detail box.
    /// </summary>
    private static string? StatusDetail(CoreWebView2WebErrorStatus status, int httpStatus)
    {
        if (status == CoreWebView2WebErrorStatus.Unknown && httpStatus <= 0) return null;
        var text = status == CoreWebView2WebErrorStatus.Unknown ? "" : $"Status: {status}";
        if (httpStatus > 0) text += (text.Length > 0 ? ", " : "") + $"HTTP {httpStatus}";
        return text;
    }

    private static string Describe(CoreWebView2WebErrorStatus status) => status switch
    {
        CoreWebView2WebErrorStatus.ConnectionAborted or CoreWebView2WebErrorStatus.ConnectionReset or CoreWebView2WebErrorStatus.Disconnected => "The connection to the local page was interrupted.",
        CoreWebView2WebErrorStatus.CannotConnect or CoreWebView2WebErrorStatus.HostNameNotResolved => "The local address for the interface could not be resolved.",
        CoreWebView2WebErrorStatus.Timeout => "Loading timed out.",
        CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse => "The interface files returned an invalid response.",
        _ => "Retrying usually fixes this; if it keeps happening, reinstall CydeLix.",
    };

    /// <summary>
    /// Always marked handled, so the browser never opens a window of its own; http and https
    /// targets go to the system browser, and other schemes are dropped.
    /// </summary>
    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        if (e.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || e.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            OpenExternal(e.Uri);
    }

    /// <summary>
    /// Browser or renderer exits show a reload panel. Unresponsive reports go to
    /// OnRendererUnresponsive. A subframe renderer exit and every other helper failure are only
    /// logged.
    /// </summary>
    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        switch (e.ProcessFailedKind)
        {
            // Reload recreates the control through RecreateWebViewAsync, reusing the cached
            // environment.
            case CoreWebView2ProcessFailedKind.BrowserProcessExited:
            case CoreWebView2ProcessFailedKind.RenderProcessExited:
                Log.Error($"WebView2 process failed: {e.ProcessFailedKind} ({e.Reason}) exit={e.ExitCode} {e.ProcessDescription}");
                ResetUnresponsive();
                ShowFallback(
                    "The interface stopped responding",
                    "The embedded browser process ended unexpectedly. Your data and settings are safe; reloading brings the interface back.",
                    $"{e.ProcessFailedKind}: {e.Reason} (exit code {e.ExitCode})",
                    ("Reload", () => _ = RecreateWebViewAsync()),
                    ("Open log folder", OpenLogFolder));
                Reveal();
                break;
            case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                OnRendererUnresponsive(e);
                break;
            case CoreWebView2ProcessFailedKind.FrameRenderProcessExited:
                Log.Warn($"WebView2 frame renderer exited: {e.Reason} exit={e.ExitCode} {e.ProcessDescription}");
                break;
            default:
                Log.Warn($"WebView2 helper process failed: {e.ProcessFailedKind} ({e.Reason}) exit={e.ExitCode} {e.ProcessDescription}");
                break;
        }
    }

    /// <summary>
    /// Each report restarts the quiet timer. A trivial script probe is sent; if it completes
    /// successfully, its continuation runs on the UI thread and marks recovery. When Core is null,
    /// the whole probe chain is skipped. The panel appears only when Report returns true and no
    /// fallback is already shown.
    /// </summary>
    private void OnRendererUnresponsive(CoreWebView2ProcessFailedEventArgs e)
    {
        Log.Warn($"WebView2 renderer unresponsive (report {_unresponsive.Count + 1}): {e.Reason} {e.ProcessDescription}");
        _unresponsiveTimer.Stop();
        _unresponsiveTimer.Start();

        bool firstInWindow = _unresponsive.Report();
        Core?.ExecuteScriptAsync("1").ContinueWith(_ =>
        {
            if (_unresponsive.Count > 0) OnRendererRecovered("the page answered a script probe");
        }, System.Threading.CancellationToken.None,
           TaskContinuationOptions.OnlyOnRanToCompletion,
           TaskScheduler.FromCurrentSynchronizationContext());

        if (!firstInWindow || _fallbackShown) return;

        ShowFallback(
            "The interface is taking a long time",
            "CydeLix's interface is still working on something and has not responded for a while. You can keep waiting, or reload it (selections made in the interface will be lost).",
            $"{e.ProcessFailedKind}: {e.Reason}",
            ("Keep waiting", () => { ResetUnresponsive(); HideFallback(); FocusWebView(); }),
            ("Reload", () => _ = RecreateWebViewAsync()));
        // Set after ShowFallback because ShowFallback resets this flag; it marks the panel as one
        // that recovery may hide.
        _unresponsiveFallback = true;
        Reveal();
    }

    /// <summary>
    /// Recovered() decides whether anything was outstanding. The panel is hidden only if it was
    /// raised for unresponsiveness, so crash or load-failure panels stay up.
    /// </summary>
    private void OnRendererRecovered(string why)
    {
        bool wasUnresponsive = _unresponsive.Recovered();
        _unresponsiveTimer.Stop();
        if (!wasUnresponsive) return;
        Log.Info("WebView2 renderer is responsive again (" + why + ").");
        if (_unresponsiveFallback && _fallbackShown)
        {
            HideFallback();
            FocusWebView();
        }
        _unresponsiveFallback = false;
    }

    /// <summary>
    /// Clears tracker, timer and flag without touching the panel; callers hide or replace the panel
    /// themselves.
    /// </summary>
    private void ResetUnresponsive()
    {
        _unresponsive.Recovered();
        _unresponsiveTimer.Stop();
        _unresponsiveFallback = false;
    }

    /// <summary>
    /// Clears the bridge backlog, resets the unresponsive state and disposes the old control. It
    /// then clears the init flag so InitializeWebViewAsync runs again, which restarts the reveal
    /// timer. _revealed is left set, so the window stays visible.
    /// </summary>
    private async Task RecreateWebViewAsync()
    {
        _bridge.ClearBacklog();
        ResetUnresponsive();
        DisposeWebView();
        _webInitStarted = false;
        _revealTimer.Stop();
        await InitializeWebViewAsync();
    }

    private void UpdateWebViewMargin()
    {
        if (_webView is null) return;
        _webView.Margin = WindowState == WindowState.Maximized ? new Thickness(0) : new Thickness(ResizeBand);
    }

    private void SyncWebViewVisibility()
    {
        if (_webView is null) return;
        // The browser is hidden while minimized or while the fallback panel is shown, and shown
        // again otherwise.
        var visibility = WindowState == WindowState.Minimized || _fallbackShown ? Visibility.Hidden : Visibility.Visible;
        // Assigned only when it differs, to avoid extra layout work.
        if (_webView.Visibility != visibility) _webView.Visibility = visibility;
    }

    // ------------------------------------------------------------------ diagnostic screen

    private void ShowFallback(string title, string body, string? detail,
        (string Text, Action Action) primary, (string Text, Action Action)? secondary)
    {
        // Fills the panel, binds the button actions, hides the browser and reveals the window. It
        // also clears _unresponsiveFallback, so only OnRendererUnresponsive marks a panel as one
        // that recovery may dismiss.
        _fallbackShown = true;
        _unresponsiveFallback = false;
        FallbackTitle.Text = title;
        FallbackBody.Text = body;
        FallbackDetail.Text = detail ?? "";
        // The detail box is collapsed when the detail is null or whitespace, for example when
        // StatusDetail returns null.
        FallbackDetailBox.Visibility = string.IsNullOrWhiteSpace(detail) ? Visibility.Collapsed : Visibility.Visible;

        FallbackPrimary.Content = primary.Text;
        _fallbackPrimaryAction = primary.Action;
        if (secondary is { } sec)
        {
            FallbackSecondary.Content = sec.Text;
            _fallbackSecondaryAction = sec.Action;
            FallbackSecondary.Visibility = Visibility.Visible;
        }
        else
        {
            _fallbackSecondaryAction = null;
            FallbackSecondary.Visibility = Visibility.Collapsed;
        }

        if (_webView is not null) _webView.Visibility = Visibility.Hidden;
        FallbackPanel.Visibility = Visibility.Visible;
        Reveal();
    }

    /// <summary>
    /// Does nothing when no panel is shown; otherwise it restores the browser's visibility
    /// directly.
    /// </summary>
    private void HideFallback()
    {
        if (!_fallbackShown) return;
        _fallbackShown = false;
        FallbackPanel.Visibility = Visibility.Collapsed;
        if (_webView is not null) _webView.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Primary and secondary run whatever the last ShowFallback bound; the secondary button does
    /// nothing after a call that passed no secondary.
    /// </summary>
    private void OnFallbackPrimary(object sender, RoutedEventArgs e) => _fallbackPrimaryAction?.Invoke();
    private void OnFallbackSecondary(object sender, RoutedEventArgs e) => _fallbackSecondaryAction?.Invoke();
    private void OnFallbackTertiary(object sender, RoutedEventArgs e) => ExitRequested?.Invoke();
    private void OnFallbackMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    /// <summary>
    /// Close goes through OnClosing, so it hides to the tray or requests exit instead of closing
    /// directly.
    /// </summary>
    private void OnFallbackClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// A double-click toggles maximize; a single press with the left button drags the window, and a
    /// drag that cannot start is ignored.
    /// </summary>
    private void OnFallbackTitleMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) ToggleMaximize();
        else if (e.LeftButton == MouseButtonState.Pressed)
            try { DragMove(); } catch (InvalidOperationException) { }
    }

    private void OpenLogFolder()
    {
        try
        {
            // The folder is created first so Explorer opens an existing path; the quotes keep
            // paths containing spaces intact.
            Directory.CreateDirectory(_logsFolder);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _logsFolder + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Warn("Log folder could not be opened: " + ex.Message); }
    }

    internal static void OpenExternal(string url)
    {
        try
        {
            // Only absolute http and https URIs are passed to the shell for its default handler;
            // anything else returns silently, and launch failures are logged.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Warn("Link could not be opened: " + ex.Message); }
    }
}
