// AppRpc — the RPC methods the UI and the CLI share. The handful that touch
// WPF hop to the dispatcher via OnUi.
//
// What's here: app info, window control, opening files/folders, settings,
// exports, folder pickers, notifications, UI logging — plus the registrations
// that belong to other services but need app context: updates and jobs.

using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CydeLix.App.Host;
using CydeLix.App.Tray;
using CydeLix.App.Update;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Settings;
using Microsoft.Win32;

namespace CydeLix.App.Bridge;

internal sealed class AppRpc
{
    /// <summary>
    /// Matching ignores case, and entries include the leading dot to match Path.GetExtension, so
    /// "Report.PDF" matches ".pdf". Only IsShellOpenable reads this set, and anything outside it is
    /// revealed in Explorer instead of started.
    /// </summary>
    internal static readonly HashSet<string> OpenableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".log", ".md", ".json", ".xml", ".csv", ".ini", ".cfg", ".yaml", ".yml", ".rtf",
        ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".odp",
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".ico", ".tif", ".tiff",
        ".mp3", ".wav", ".flac", ".m4a", ".ogg", ".mp4", ".mkv", ".avi", ".mov", ".webm",
        ".zip", ".7z", ".rar"
    };

    /// <summary>
    /// Both fields are optional. PickFileAsync keeps Filter only when it contains a '|' separator
    /// and falls back to "All files|*.*" otherwise. A null or blank Title becomes "Choose a file".
    /// </summary>
    public sealed record PickFileRequest(string? Title = null, string? Filter = null);

    private readonly App _app;
    private readonly AppServices _services;
    /// <summary>
    /// The tuple is filled on the first Info call. Lazy's default mode runs the factory once even
    /// if several app.info calls arrive together.
    /// </summary>
    private readonly Lazy<(string Os, string Cpu, long Ram, HardwareTier Tier)> _facts;

    public AppRpc(App app)
    {
        _app = app;
        _services = app.Services;
        // These are static for the whole session, so pay them once, not on
        // every app.info.
        _facts = new Lazy<(string, string, long, HardwareTier)>(() =>
        {
            // RAM is read once into a local because the tuple and the hardware tier detection both
            // need the same figure.
            long ram = Host.SystemInfo.TotalMemoryBytes();
            return (Host.SystemInfo.OsVersion(), Host.SystemInfo.CpuName(), ram,
                HardwareTierDetector.Detect(Environment.ProcessorCount, ram));
        });
    }

    /// <summary>
    /// True if the shell may hand this path to its registered viewer. Anything
    /// that could be spoofing a filename — a device path, a trailing dot or
    /// space, a stream name, an unknown extension — is revealed in the file
    /// manager instead, which never runs a viewer.
    /// </summary>
    internal static bool IsShellOpenable(string path)
    {
        // Traced cases: "\\?\C:\a.txt" is refused by the prefix check. "notes.txt." and "notes.txt
        // " are refused by the last-character check. "a.txt:x" is refused for its colon. "C:\dir\"
        // gives an empty file name. "README" has no extension and fails the Length > 1 test.
        string p = path.Trim();
        if (p.Length == 0 || p.StartsWith(@"\\?\", StringComparison.Ordinal)) return false;
        string file = Path.GetFileName(p);
        if (file.Length == 0 || file.Contains(':') || file[^1] == '.' || file[^1] == ' ') return false;
        string ext = Path.GetExtension(file);
        return ext.Length > 1 && OpenableExtensions.Contains(ext);
    }

    /// <summary>
    /// All UI marshalling in OnUi goes through this dispatcher of the running application.
    /// </summary>
    private Dispatcher Dispatcher => _app.Dispatcher;

    /// <summary>
    /// Maps each method name to a handler. Handlers that touch WPF objects go through OnUi; the
    /// rest run on the caller's thread and wrap synchronous results in completed tasks.
    /// </summary>
    public void Register(RpcRouter r)
    {
        r.Register<AppInfo>("app.info", _ => Task.FromResult(Info()));

        r.Register<WindowActionRequest, WindowStateDto>("app.window", (p, _) => WindowAsync(p.Action));
        // With no main window this reports not maximized and not minimized instead of failing.
        r.Register<WindowStateDto>("app.windowState", _ =>
            OnUi(() => _app.Window?.CurrentState() ?? new WindowStateDto(false, false), DispatcherPriority.Normal));

        r.Register<RestartElevatedResult>("app.restartElevated", async _ =>
            new RestartElevatedResult(await _app.RestartElevatedAsync().ConfigureAwait(false)));

        // OpenPath runs synchronously inside the handler, so its RpcExceptions are thrown from the
        // handler itself rather than through a faulted task.
        r.RegisterVoid<PathRequest>("app.openPath", (p, _) =>
        {
            OpenPath(p.Path);
            return Task.CompletedTask;
        });
        r.RegisterVoid<PathRequest>("app.revealInExplorer", (p, _) =>
        {
            RevealInExplorer(p.Path);
            return Task.CompletedTask;
        });

        r.Register<AppSettings>("app.getSettings", _ => Task.FromResult(_services.Settings.Current));
        // The raw JSON goes straight to Settings.Patch, so how partial objects merge is decided
        // there. SetSettings then applies any integration side effects.
        r.Register<JsonElement, AppSettings>("app.setSettings", (patch, _) => Task.FromResult(SetSettings(patch)));
        r.Register<IntegrationState>("app.integration.get", _ => Task.FromResult(IntegrationState()));
        r.Register<IntegrationPatch, IntegrationState>("app.integration.set", (p, _) => Task.FromResult(SetIntegration(p)));

        r.Register<ExportFileRequest, ExportFileResult>("app.exportFile", (p, _) => ExportFileAsync(p));
        r.Register<PickFolderRequest, PickFolderResult>("app.pickFolder", (p, _) => PickFolderAsync(p));
        r.Register<PickFileRequest, PickFolderResult>("app.pickFile", (p, _) => PickFileAsync(p));

        r.RegisterVoid<NotifyRequest>("app.notify", (p, _) => NotifyAsync(p));
        r.RegisterVoid<LogRequest>("app.log", (p, _) =>
        {
            UiLog(p);
            return Task.CompletedTask;
        });

        // The UI signals that it has finished loading.
        r.RegisterVoid("app.ready", _ => OnUi(() =>
        {
            _app.OnUiReady();
            return true;
        }));

        // The modules' own registrations live with their services, but updates
        // and jobs only come to life with app context, so they're wired here.
        UpdateRpc.Register(r, () => _app.Updates, _services);
        r.Register<IReadOnlyList<JobInfo>>("jobs.list", _ => Task.FromResult(_services.Jobs.List()));
        // A null JobId is looked up as an empty string, and a missing job becomes a NotFound error
        // naming the id.
        r.Register<JobHandle, JobInfo>("jobs.get", (p, _) => Task.FromResult(
            _services.Jobs.Get(p.JobId ?? "") ?? throw RpcException.NotFound("Job " + p.JobId)));
        r.RegisterVoid<JobHandle>("jobs.cancel", (p, _) =>
        {
            // Existence is checked first, so an unknown id reports NotFound instead of reaching
            // Cancel.
            if (_services.Jobs.Get(p.JobId ?? "") == null) throw RpcException.NotFound("Job " + p.JobId);
            _services.Jobs.Cancel(p.JobId!);
            return Task.CompletedTask;
        });
    }

    // ---- app info ---------------------------------------------------------

    private AppInfo Info()
    {
        // The first call here triggers the OS, CPU and memory probes; later calls reuse the cached
        // tuple.
        var (os, cpu, ram, tier) = _facts.Value;
        return new AppInfo
        {
            Version = Platform.Version,
            IsElevated = Platform.IsElevated,
            MachineName = Environment.MachineName,
            OsVersion = os,
            DataDir = _services.Paths.Root,
            HardwareTier = tier,
            CpuName = cpu,
            LogicalCores = Environment.ProcessorCount,
            TotalMemoryBytes = ram,
            UptimeMs = Environment.TickCount64,
            IsDev = Platform.IsDev,
            IsCrossUserElevation = Platform.IsCrossUserElevation,
            UserName = UserName()
        };
    }

    private static string? UserName()
    {
        // Any failure to read the Windows identity yields null, so app.info still succeeds without
        // a user name.
        try { return System.Security.Principal.WindowsIdentity.GetCurrent().Name; }
        catch { return null; }
    }

    // ---- window -----------------------------------------------------------

    private Task<WindowStateDto> WindowAsync(WindowAction action)
    {
        // Send is the dispatcher's highest priority, so a drag request runs ahead of queued UI
        // work. Every other action waits its normal turn.
        var priority = action == WindowAction.DragMove ? DispatcherPriority.Send : DispatcherPriority.Normal;
        return OnUi(() =>
        {
            var win = _app.Window;
            // Without a window nothing is changed. An action not listed in the switch also changes
            // nothing and just returns the current state.
            if (win == null) return new WindowStateDto(false, false);
            switch (action)
            {
                case WindowAction.Minimize: win.WindowState = WindowState.Minimized; break;
                case WindowAction.Maximize: win.WindowState = WindowState.Maximized; break;
                case WindowAction.Restore: win.WindowState = WindowState.Normal; break;
                case WindowAction.ToggleMaximize: win.ToggleMaximize(); break;
                case WindowAction.HideToTray: win.HideToTray(); break;
                case WindowAction.DragMove: win.BeginDragMove(); break;
                case WindowAction.Close:
                    // Close hides to the tray when the user asked for that;
                    // otherwise it exits.
                    if (_services.Settings.Current.MinimizeToTray) win.HideToTray();
                    else _app.ExitAsync(0);
                    break;
            }
            return win.CurrentState();
        }, priority);
    }

    private static void OpenPath(string path)
    {
        // Null and whitespace-only paths are both rejected as invalid parameters before any file
        // system check.
        string p = (path ?? "").Trim();
        if (p.Length == 0) throw RpcException.InvalidParams("A path is required.");

        // Explorer directly for directories.
        if (Directory.Exists(p))
        {
            // Directories always go to Explorer with the path quoted, so spaces in folder names
            // stay part of one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + p + "\"") { UseShellExecute = true });
            return;
        }
        // A path that is neither a directory nor an existing file is reported as NotFound, with
        // the trimmed path as the message.
        if (!File.Exists(p)) throw RpcException.NotFound(p);

        // UseShellExecute on an arbitrary file runs whatever is registered for
        // it, so only known document types are started; anything else is
        // revealed in Explorer instead.
        if (!IsShellOpenable(p))
        {
            RevealInExplorer(p);
            return;
        }
        try
        {
            // Start failures, such as no associated viewer, are rewrapped as InternalError
            // carrying only the file name and the exception message.
            Process.Start(new ProcessStartInfo(p) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            throw new RpcException(RpcErrorCodes.InternalError,
                Path.GetFileName(p) + " could not be opened: " + ex.Message);
        }
    }

    private static void RevealInExplorer(string path)
    {
        string p = (path ?? "").Trim();
        if (p.Length == 0) throw RpcException.InvalidParams("A path is required.");
        if (File.Exists(p) || Directory.Exists(p))
        {
            // The /select switch opens the parent folder with the item highlighted.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + p + "\"") { UseShellExecute = true });
            return;
        }
        // Fallback for a vanished item: for "C:\logs\old.txt" deleted but "C:\logs" present, the
        // folder opens without selection. GetDirectoryName returns null for a root such as "C:\",
        // which leads to NotFound.
        string? dir = Path.GetDirectoryName(p);
        if (dir != null && Directory.Exists(dir))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
            return;
        }
        throw RpcException.NotFound(p);
    }

    // ---- settings ---------------------------------------------------------

    private AppSettings SetSettings(JsonElement patch)
    {
        // The snapshot is taken before patching so each integration flag can be compared and, on
        // failure, restored to its old value.
        AppSettings before = _services.Settings.Current;
        AppSettings after = _services.Settings.Patch(patch);
        List<Exception> problems = new();

        // Side effects run only for flags the patch actually changed. A failure here is collected
        // and does not stop the context-menu step.
        if (after.StartWithWindows != before.StartWithWindows)
        {
            try
            {
                // Refused under cross-user elevation; any failure here rolls
                // the setting back.
                Platform.RequireSameUser("Changing Start with Windows");
                _app.Integration.SetStartWithWindows(after.StartWithWindows);
                _services.Audit.Append("app.startWithWindows", @"Software\Microsoft\Windows\CurrentVersion\Run",
                    AuditOutcome.Success, null, after.StartWithWindows ? "enabled" : "disabled");
            }
            catch (Exception ex) { problems.Add(ex); after = _services.Settings.Update(s => s with { StartWithWindows = before.StartWithWindows }); }
        }
        if (after.ContextMenuIntegration != before.ContextMenuIntegration)
        {
            try
            {
                Platform.RequireSameUser("Changing the Explorer context menu");
                _app.Integration.SetContextMenu(after.ContextMenuIntegration);
                _services.Audit.Append("app.contextMenu", @"Software\Classes\Directory\shell\CydeLix",
                    AuditOutcome.Success, null, after.ContextMenuIntegration ? "installed" : "removed");
            }
            catch (Exception ex) { problems.Add(ex); after = _services.Settings.Update(s => s with { ContextMenuIntegration = before.ContextMenuIntegration }); }
        }

        // The event is emitted even when a step failed, so listeners see the rolled-back settings
        // before the error reaches the caller.
        _services.Router.Emit("app.settingsChanged", after);
        if (problems.Count > 0) throw Combine(problems);
        return after;
    }

    private static RpcException Combine(List<Exception> problems)
    {
        // A single RpcException passes through with its own code. Anything else becomes one
        // InternalError whose messages are joined by spaces: failures "A." and "B." give "A. B.".
        if (problems.Count == 1 && problems[0] is RpcException one) return one;
        return new RpcException(RpcErrorCodes.InternalError, string.Join(" ", problems.Select(p => p.Message)));
    }

    private IntegrationState IntegrationState()
    {
        // Read fresh each time so the UI reflects what is actually registered.
        var probe = _app.Integration.ProbeStartup();
        // Arguments in order: context menu installed, startup enabled, process elevated, and the
        // probe's Foreign value.
        return new IntegrationState(_app.Integration.IsContextMenuInstalled(), probe.Enabled, Platform.IsElevated,
            probe.Foreign);
    }

    /// <summary>
    /// Explorer-integration actions cross the same process/owner boundary as
    /// preference writes: the registration they write under HKCU belongs to
    /// the visible user's account, and an elevated process from another user
    /// must not flip it.
    /// </summary>
    private IntegrationState SetIntegration(IntegrationPatch p)
    {
        // Each of the three optional requests is attempted independently. Failures are collected,
        // and the settings are reconciled afterwards with what the registry really holds.
        List<Exception> problems = new();

        if (p.StartWithWindows is { } startup)
        {
            try
            {
                Platform.RequireSameUser("Changing Start with Windows");
                _app.Integration.SetStartWithWindows(startup);
                _services.Audit.Append("app.startWithWindows", @"Software\Microsoft\Windows\CurrentVersion\Run", AuditOutcome.Success, null, startup ? "enabled" : "disabled");
            }
            catch (Exception ex) { problems.Add(ex); }
        }
        if (p.ContextMenu is { } menu)
        {
            try
            {
                Platform.RequireSameUser("Changing the Explorer context menu");
                _app.Integration.SetContextMenu(menu);
                _services.Audit.Append("app.contextMenu", @"Software\Classes\Directory\shell\CydeLix", AuditOutcome.Success, null, menu ? "installed" : "removed");
            }
            catch (Exception ex) { problems.Add(ex); }
        }
        // The comparison with true is needed because the flag is nullable; null and false both
        // skip removal.
        if (p.RemoveForeignStartupEntry == true)
        {
            try
            {
                // The entry is found first so its scope can decide which permission check applies.
                // If RemoveForeignStartupEntry then returns null, nothing is audited.
                var foreign = _app.Integration.FindForeignStartupEntry();
                if (foreign != null)
                {
                    // An all-users entry lives in HKLM and needs elevation;
                    // a current-user entry needs the same user.
                    if (foreign.Scope == "machine") Platform.RequireElevation("Removing the all-users startup entry");
                    else Platform.RequireSameUser("Removing the startup entry");
                    var removed = _app.Integration.RemoveForeignStartupEntry();
                    if (removed != null)
                        _services.Audit.Append("app.startWithWindows", @"Software\Microsoft\Windows\CurrentVersion\Run",
                            AuditOutcome.Success, null, $"removed a startup entry CydeLix did not write ({removed.Scope}): {removed.Name} = {removed.Command}");
                }
            }
            catch (Exception ex) { problems.Add(ex); }
        }

        // The fresh registry state wins. For example, if the menu install succeeded but the
        // startup change was refused, the settings take the registered values of both flags and
        // listeners are told.
        IntegrationState state = IntegrationState();
        AppSettings current = _services.Settings.Current;
        if (current.StartWithWindows != state.StartWithWindows || current.ContextMenuIntegration != state.ContextMenu)
        {
            AppSettings next = _services.Settings.Update(s => s with
            {
                StartWithWindows = state.StartWithWindows,
                ContextMenuIntegration = state.ContextMenu
            });
            _services.Router.Emit("app.settingsChanged", next);
        }
        // Errors are raised only after the reconciliation, so settings stay in step with the
        // registry even when a request failed.
        if (problems.Count > 0) throw Combine(problems);
        return state;
    }

    // ---- exports ----------------------------------------------------------

    private Task<ExportFileResult> ExportFileAsync(ExportFileRequest p)
    {
        // Only null content is refused, and before any dialog opens. An empty string is allowed
        // and writes an empty file.
        if (p.Content == null) throw RpcException.InvalidParams("Nothing to export: content is missing.");
        // Build derives the dialog filter, the default extension and the suggested file name from
        // the requested name and MIME type.
        var (filter, ext, fileName) = ExportFilters.Build(p.SuggestedName, p.Mime);
        return OnUi(() =>
        {
            var dlg = new SaveFileDialog
            {
                Title = "Export",
                FileName = fileName,
                Filter = filter,
                DefaultExt = ext,
                AddExtension = true,
                OverwritePrompt = true,
                InitialDirectory = SafeInitialDirectory()
            };
            // The dialog is owned by the main window only while it is visible; otherwise it opens
            // unowned.
            Window? parent = _app.Window is { IsVisible: true } w ? w : null;
            bool? ok = parent == null ? dlg.ShowDialog() : dlg.ShowDialog(parent);
            // Closing or cancelling the dialog is not an error: the result has a null path and
            // Cancelled set.
            if (ok != true || string.IsNullOrWhiteSpace(dlg.FileName))
                return new ExportFileResult(null, Cancelled: true);

            // Written as UTF-8 without a byte-order mark. Write failures are rewrapped as
            // InternalError.
            try { File.WriteAllText(dlg.FileName, p.Content, new UTF8Encoding(false)); }
            catch (Exception ex) { throw new RpcException(RpcErrorCodes.InternalError, "The file could not be saved: " + ex.Message); }

            // The audit records the encoded size in bytes, not characters: "é" counts as 2.
            _services.Audit.Append("app.exportFile", dlg.FileName, AuditOutcome.Success, Encoding.UTF8.GetByteCount(p.Content));
            return new ExportFileResult(dlg.FileName, false);
        }, DispatcherPriority.Normal);
    }

    // ---- pickers ----------------------------------------------------------

    private Task<PickFolderResult> PickFolderAsync(PickFolderRequest p) => OnUi(() =>
    {
        // A null request is tolerated; the picker then gets a null title.
        IntPtr hwnd = _app.Window?.Handle ?? IntPtr.Zero;
        // The shell's folder picker, parented to the main window when there
        // is one.
        return new PickFolderResult(FolderPicker.Pick(hwnd, p?.Title));
    });

    private Task<PickFolderResult> PickFileAsync(PickFileRequest p) => OnUi(() =>
    {
        // "Logs|*.log" is kept as given, while "*.log" has no '|' and is replaced by the catch-all
        // filter.
        string filter = p?.Filter is { } f && f.Contains('|') ? f : "All files|*.*";
        var dlg = new OpenFileDialog
        {
            Title = string.IsNullOrWhiteSpace(p?.Title) ? "Choose a file" : p!.Title,
            Filter = filter,
            CheckFileExists = true,
            Multiselect = false,
            InitialDirectory = SafeInitialDirectory()
        };
        Window? parent = _app.Window is { IsVisible: true } w ? w : null;
        bool? ok = parent == null ? dlg.ShowDialog() : dlg.ShowDialog(parent);
        // The folder result type is reused for files. The path is null when the user cancels or
        // returns a blank name.
        return new PickFolderResult(ok == true && !string.IsNullOrWhiteSpace(dlg.FileName) ? dlg.FileName : null);
    });

    /// <summary>
    /// Prefers Documents, falls back to the user profile, and returns an empty string if either
    /// lookup throws, which leaves the dialog's own default in place.
    /// </summary>
    private static string SafeInitialDirectory()
    {
        try
        {
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return Directory.Exists(docs) ? docs : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        catch { return ""; }
    }

    // ---- notifications + UI log ------------------------------------------

    private Task NotifyAsync(NotifyRequest p) => OnUi(() =>
    {
        // Thrown inside OnUi, so the failure reaches the caller through the returned task. A
        // missing title falls back to the app name, and a missing body to an empty string.
        TrayIcon tray = _app.Tray ?? throw RpcException.Unsupported("Notifications are not available while CydeLix runs without a tray icon.");
        tray.ShowBalloon(p.Title ?? "CydeLix", p.Body ?? "");
        return true;
    });

    private static void UiLog(LogRequest p)
    {
        // " WARN " becomes "warn". Null becomes "info", and any unlisted level such as "trace" is
        // also logged as "info".
        string level = (p.Level ?? "info").Trim().ToLowerInvariant();
        if (level != "debug" && level != "info" && level != "warn" && level != "error") level = "info";
        Log.Write(level, "[ui] " + p.Message);
    }

    /// <summary>Run on the UI thread; run inline when we're already on it.</summary>
    private async Task<T> OnUi<T>(Func<T> func, DispatcherPriority priority = DispatcherPriority.Normal)
    {
        // Off the UI thread the function is queued at the given priority. ConfigureAwait(false)
        // keeps the continuation off the UI thread, and exceptions from func surface through the
        // returned task.
        if (Dispatcher.CheckAccess()) return func();
        return await Dispatcher.InvokeAsync(func, priority).Task.ConfigureAwait(false);
    }

}
