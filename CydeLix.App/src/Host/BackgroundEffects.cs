/*
 * Applies reversible cuts when the window goes to the background and undoes them on leaving. Enter
 * lowers the host process and the WebView2 processes once, suspends the page only at Tray, and
 * compacts memory now and again after a settle delay. Leave resumes the page, releases the bridge
 * hold and restores what the flags say was lowered. A generation counter, bumped by Leave and
 * WebViewGone, lets the delayed sweep and an in-flight suspension notice that their order is stale
 * and drop out.
 */
using CydeLix.App.Bridge;
using CydeLix.App.Native;
using CydeLix.Core.Logging;
using Microsoft.Web.WebView2.Core;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace CydeLix.App.Host;

/// <summary>
/// Reversible resource reductions for background mode. Everything applied is recorded and undone on leaving, including from
/// <see cref="BackgroundController.Dispose"/>.
///
/// The page is only suspended at <see cref="BackgroundLevel.Tray"/>, which requires a hidden window and an idle renderer.
/// </summary>
internal sealed class BackgroundEffects : IBackgroundEffects
{
    /// <summary>
    /// A single compaction on entry is not enough: pages touched shortly afterwards (WebView2 children, work already under way) would
    /// stay resident. A second compaction runs after this delay while the same order is still in effect.
    /// </summary>
    private static readonly System.TimeSpan SettleSweepDelay = System.TimeSpan.FromSeconds(30);

    /// <summary>
    /// Read again on each Enter and Leave, so a recreated or missing WebView is seen; null means
    /// there is none right now.
    /// </summary>
    private readonly System.Func<CoreWebView2?> _core;
    private readonly RpcBridge _bridge;
    private BackgroundLevel _level = BackgroundLevel.Foreground;
    /// <summary>
    /// These flags record what was actually lowered, so Enter does each step once and Leave undoes
    /// only those steps.
    /// </summary>
    private bool _selfLowered;
    private bool _webLowered;
    private bool _suspended;
    /// <summary>
    /// Async work captures this value and does nothing once it no longer matches.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Read just before lowering and written back by RestoreSelf; stays Normal if the read failed.
    /// </summary>
    private ProcessPriorityClass _originalPriority = ProcessPriorityClass.Normal;
    /// <summary>
    /// Holds only the process ids for which Apply succeeded, so restoring touches nothing else.
    /// </summary>
    private readonly HashSet<int> _webProcesses = new();

    public BackgroundEffects(System.Func<CoreWebView2?> core, RpcBridge bridge)
    {
        _core = core;
        _bridge = bridge;
    }

    /// <summary>Whether the renderer is currently frozen. UI thread.</summary>
    public bool IsSuspended => _suspended;

    public void Enter(BackgroundLevel level)
    {
        // Foreground is reached only through Leave, and repeating the current level is a no-op.
        if (level == BackgroundLevel.Foreground || _level == level)
        {
            return;
        }
        _level = level;

        var core = _core();
        // Entering Minimized and then Tray skips both lowering steps the second time; only the
        // suspension is added.
        if (!_selfLowered)
        {
            LowerSelf();
        }

        if (core is not null)
        {
            if (!_webLowered)
            {
                LowerWebView(core);
            }
            if (level == BackgroundLevel.Tray && !_suspended)
            {
                // Not awaited; the generation is passed so a Leave during the suspend is detected
                // afterwards.
                _ = SuspendAsync(core, _generation);
            }
        }

        _ = Task.Run(ProcessEfficiency.CompactAndTrimSelf);

        // Captured after any earlier Leave, so only a later Leave or WebViewGone cancels this
        // sweep.
        var generation = _generation;
        _ = Task.Delay(SettleSweepDelay).ContinueWith(_ =>
        {
            // Only while this order is still the current one and still in the background.
            if (generation == System.Threading.Volatile.Read(ref _generation) && _level != BackgroundLevel.Foreground)
            {
                ProcessEfficiency.CompactAndTrimSelf();
            }
        }, System.Threading.Tasks.TaskScheduler.Default);
    }

    public void Leave()
    {
        if (_level == BackgroundLevel.Foreground)
        {
            return;
        }
        _level = BackgroundLevel.Foreground;
        // Makes the pending settle sweep and any in-flight suspension stale.
        _generation++;

        var core = _core();
        if (_suspended)
        {
            _suspended = false;
            try
            {
                core?.Resume();
            }
            catch (System.Exception ex)
            {
                Log.Debug("WebView2 resume: " + ex.Message);
            }
        }

        // Cleared even if nothing was suspended, because SuspendAsync sets the hold before its
        // await.
        _bridge.Held = false;

        if (_webLowered)
        {
            // The core may be null by now; the recorded processes are still restored by id.
            RestoreWebView(core);
        }
        if (_selfLowered)
        {
            RestoreSelf();
        }
    }

    /// <summary>The WebView died on its own (content process crash or gone). Nothing to resume; just forget it.</summary>
    public void WebViewGone()
    {
        // Neither _level nor the host lowering is reset here, so a later Leave still returns and
        // restores the host priority.
        _generation++;
        _suspended = false;
        _webLowered = false;
        _webProcesses.Clear();
        _bridge.Held = false;
    }

    private void LowerSelf()
    {
        _selfLowered = true;
        try
        {
            using var process = Process.GetCurrentProcess();
            _originalPriority = process.PriorityClass;
            process.PriorityClass = ProcessPriorityClass.BelowNormal;
            // A false result is only logged; the priority change above still stands.
            bool eco = ProcessEfficiency.SetEcoQos(process.Handle, true);
            bool memory = ProcessEfficiency.SetMemoryPriority(process.Handle, true);
            Log.Debug("Host lowered: below-normal priority, efficiency mode " + (eco ? "on" : "unavailable") + ", low memory priority " + (memory ? "on" : "unavailable"));
        }
        catch (System.Exception ex)
        {
            Log.Debug("Host priority not lowered: " + ex.Message);
        }
    }

    private void RestoreSelf()
    {
        _selfLowered = false;
        try
        {
            using var process = Process.GetCurrentProcess();
            process.PriorityClass = _originalPriority;
            ProcessEfficiency.SetEcoQos(process.Handle, false);
            ProcessEfficiency.SetMemoryPriority(process.Handle, false);
            Log.Debug("Host restored: normal priority, efficiency mode off");
        }
        catch (System.Exception ex)
        {
            Log.Debug("Host priority not restored: " + ex.Message);
        }
    }

    private void LowerWebView(CoreWebView2 core)
    {
        // Set before trying, so a failed attempt is not retried until RestoreWebView clears it.
        _webLowered = true;
        try
        {
            core.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Low;
        }
        catch (System.Exception ex)
        {
            Log.Debug("WebView2 memory target not lowered: " + ex.Message);
        }

        try
        {
            foreach (var info in core.Environment.GetProcessInfos())
            {
                if (ProcessEfficiency.Apply(info.ProcessId, true))
                {
                    _webProcesses.Add(info.ProcessId);
                }
            }
        }
        catch (System.Exception ex)
        {
            Log.Debug("WebView2 processes not lowered: " + ex.Message);
        }
    }

    private void RestoreWebView(CoreWebView2? core)
    {
        // Cleared first, so a failing restore is not repeated on the next Leave.
        _webLowered = false;
        try
        {
            if (core is not null)
            {
                core.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Normal;
            }
        }
        catch (System.Exception ex)
        {
            Log.Debug("WebView2 memory target not restored: " + ex.Message);
        }

        foreach (var pid in _webProcesses)
        {
            ProcessEfficiency.Apply(pid, false);
        }
        _webProcesses.Clear();
    }

    private async Task SuspendAsync(CoreWebView2 core, int generation)
    {
        // Set before suspending so the hold covers the whole await.
        _bridge.Held = true;
        bool ok = false;
        try
        {
            ok = await core.TrySuspendAsync();
        }
        catch (System.Exception ex)
        {
            Log.Debug("WebView2 suspend: " + ex.Message);
        }

        // Leave, WebViewGone or a new Enter changed the state while the await ran.
        if (generation != _generation || _level != BackgroundLevel.Tray)
        {
            // The order changed while suspension was in flight: undo it rather than leave the page frozen.
            if (ok)
            {
                try
                {
                    core.Resume();
                }
                catch { }
            }
            return;
        }

        if (ok)
        {
            _suspended = true;
            Log.Debug("WebView2 suspended");
        }
        else
        {
            // The suspension was declined: the hold is released, and _suspended stays false so
            // Leave will not try to resume.
            _bridge.Held = false;
            Log.Debug("WebView2 was not suspended (still visible or busy)");
        }
    }
}
