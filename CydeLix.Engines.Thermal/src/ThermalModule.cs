using CydeLix.Core;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Thermal;

public sealed class ThermalModule : IRpcModule, IDisposable
{
    private readonly AppServices _services;

    /// <summary>
    /// Built on the first use rather than in the constructor, so registering
    /// the module does not open the hardware.
    /// </summary>
    private readonly Lazy<ThermalEngine> _engine;

    public ThermalModule(AppServices services)
        : this(services, null) { }

    /// <param name="factory">
    /// Test seam: builds the engine instead of the default one.
    /// </param>
    internal ThermalModule(AppServices services, Func<ThermalEngine>? factory)
    {
        _services = services;
        // With ExecutionAndPublication, concurrent first calls build exactly one engine. The
        // factory may return null, in which case the default engine is built.
        _engine = new Lazy<ThermalEngine>(() => factory?.Invoke()
            ?? new ThermalEngine(_services), LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public string Name => "thermal";

    internal ThermalEngine Engine => _engine.Value;

    public void Register(RpcRouter router)
    {
        // Handlers run on the thread pool, so the engine is built and used off the router's
        // thread.
        router.Register<ThermalSensorsRequest, ThermalSnapshot>("thermal.sensors", (req, ct) => Task.Run(() =>
        {
            // A background poll is not the panel being looked at. Only a
            // foreground read counts as a page poll.
            if (req is null || !req.Background.GetValueOrDefault()) Engine.NotePagePoll();
            var snap = Engine.Sample(full: req?.Background != true);
            return ThermalIgnore.Apply(snap, _services.Ignore, req?.ShowIgnored == true);
        }, ct));

        router.Register<ThermalHistoryRequest, ThermalHistory>("thermal.history", (req, ct) => Task.Run(() =>
        {
            // Reading the history counts as the panel being looked at.
            Engine.NotePagePoll();
            var ignore = _services.Ignore;
            // The default window is 60 minutes. Ignored sensors are filtered out unless
            // ShowIgnored is true.
            return Engine.History.Query(
                DateTime.UtcNow,
                req.Minutes ?? 60,
                req.SensorIds,
                req.ShowIgnored == true ? null : new Func<string, bool>(id => ignore.IsIgnoredItem("sensor", id)));
        }, ct));

        // The settings are served without the lock; a cancelled token is not passed in.
        router.Register<ThermalAlertSettings>("thermal.settings.get", _ => Task.Run(() => Engine.Settings));

        router.Register<ThermalAlertSettingsPatch, ThermalAlertSettings>("thermal.settings.set",
            (patch, ct) => Task.Run(() => Engine.SetSettings(patch), ct));

        router.Register<IReadOnlyList<ThermalPreset>>("thermal.presets", _ => Task.FromResult(ThermalPresets.All()));

        router.Register<ThermalTestRequest, ThermalTestResult>("thermal.testNotification",
            async (req, _) => await Engine.TestAsync(req.Group ?? ThermalGroup.Gpu).ConfigureAwait(false));

        router.Register<ThermalAlertsRequest, IReadOnlyList<ThermalAlertEvent>>("thermal.alerts",
            (req, _) => Task.Run(() => Engine.AlertLog.Recent(req.Limit ?? 50)));
    }

    public Task StartAsync(CancellationToken ct)
    {
        // Starting the engine is best effort: a failure is logged rather than
        // stopping the client.
        return Task.Run(() =>
        {
            try { Engine.Start(); }
            catch (Exception ex) { Core.Logging.Log.Warn("Thermal: start failed: " + ex.Message); }
        }, ct);
    }

    public Task StopAsync()
    {
        // A module that was never used does not build its engine just to stop or dispose it.
        if (_engine.IsValueCreated) Engine.Stop();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (_engine.IsValueCreated) Engine.Dispose();
    }
}
