/*
 * Integration tests that drive ThermalModule through RpcRouter, the same path the app uses. Each
 * Rig pairs the module with a fake sensor source, a clock the test moves by hand and a fullscreen
 * flag. Readings, history, settings, alerts, the background watcher and test notifications are all
 * reached by router method names. Alerts are observed in the RecordingEventSink and through
 * handlers the test registers for outgoing notification methods. Most timing comes from moving
 * Rig.Now, but alert delivery runs asynchronously, so some tests poll or sleep for real.
 */
using System.Text.Json;
using CydeLix.Core;
using CydeLix.Core.Ignore;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Thermal;
using CydeLix.Stubs.Thermal;

namespace CydeLix.Tests.Thermal;

/// <summary>The thermal jobs through the router, with test sensors standing in for the Windows ones.</summary>
public class ThermalModuleTests
{
    /// <summary>
    /// Wires one module to FakeThermalSource and the test clock. Disposing it disposes the module.
    /// </summary>
    private sealed class Rig : IDisposable
    {
        public readonly AppServices Services;
        public readonly FakeThermalSource Sensors = new();
        public readonly ThermalModule Module;
        /// <summary>
        /// The engine reads this field through the clock delegate, so later assignments move the
        /// engine's time forward without waiting.
        /// </summary>
        public DateTime Now = DateTime.UtcNow.AddMinutes(-5);
        public bool Fullscreen;

        /// <summary>
        /// Passing services lets a second Rig share the same data folder, which the restart test
        /// relies on.
        /// </summary>
        public Rig(ThermalAlertSettings? saved = null, AppServices? services = null)
        {
            Services = services ?? AppServices.CreateForTests();
            // Settings saved before the engine starts are what it loads, as after a restart.
            if (saved is not null)
            {
                var folder = Path.Combine(Services.Paths.Root, "thermal");
                Directory.CreateDirectory(folder);
                // Written to the engine's settings path before the module exists, so the engine
                // loads this file on its first start.
                File.WriteAllText(Path.Combine(folder, "settings.json"), RpcJson.Serialize(saved));
            }

            // The module gets a factory rather than an engine, and the lambdas capture the Rig.
            // Changes to Now and Fullscreen are therefore seen on the next call.
            Module = new ThermalModule(Services, () => new ThermalEngine(Services, [Sensors], () => Now, () => false, () => Fullscreen));
            Module.Register(Services.Router);
        }

        public RpcRouter Router => Services.Router;
        /// <summary>
        /// This cast assumes CreateForTests installs a RecordingEventSink; any other sink would
        /// throw here.
        /// </summary>
        public RecordingEventSink Sink => (RecordingEventSink)Services.Router.Sink;

        /// <summary>
        /// The request may be null or an anonymous object carrying options such as showIgnored or
        /// background.
        /// </summary>
        public Task<ThermalSnapshot?> Read(object? request = null) => Router.InvokeAsync<ThermalSnapshot>("thermal.sensors", request);

        public void Dispose() => Module.Dispose();
    }

    /// <summary>
    /// Polls every 50 ms for at most 100 rounds (about 5 s). The final Assert turns a timeout into
    /// a test failure instead of a silent pass.
    /// </summary>
    private static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task The_real_module_answers_with_every_source_health_row()
    {
        // No engine factory is given, so the module builds its own engine with the machine's
        // sources.
        var services = AppServices.CreateForTests();
        using var module = new ThermalModule(services);
        module.Register(services.Router);

        var snap = await services.Router.InvokeAsync<ThermalSnapshot>("thermal.sensors");

        // Superset only requires each of these ten ids to have a health row. Extra rows are
        // allowed, and no readings are checked, since they depend on the machine.
        Assert.Superset(new HashSet<string> { "acpi", "acpi-trips", "cpu-throttle", "gpu-driver", "gpu-nvml", "drives", "battery", "hp-bios", "dell-sysman", "temperature-probe" },
            snap!.Sources.Select(s => s.Id).ToHashSet());
    }

    [Fact]
    public async Task Sensors_name_the_hottest_and_hide_an_ignored_one_unless_asked()
    {
        using var rig = new Rig();
        rig.Sensors.Set("cpu", ThermalGroup.Cpu, 70);
        rig.Sensors.Set("gpu:0:core", ThermalGroup.Gpu, 80);
        rig.Sensors.Set("drive:0", ThermalGroup.Storage, 62.04);
        ((IgnoreList)rig.Services.Ignore).Add(new IgnoreAddRequest { Kind = IgnoreKind.Item, Namespace = IgnoreNamespace.Sensor, Value = "gpu:0:core" });

        var snap = (await rig.Read())!;
        // The ignored GPU sensor is left out, so only two sensors remain in their set order.
        Assert.Equal(["cpu", "drive:0"], snap.Sensors.Select(s => s.Id));
        // The GPU reads 80 °C, but once ignored it can no longer be the hottest, so the CPU at 70
        // °C wins.
        Assert.Equal(new ThermalHottest("cpu", 70), snap.Hottest);
        var drive = snap.Sensors[1];
        // 62.04 is shown as 62.0. Being over the storage warning level makes the status Hot.
        Assert.Equal((ThermalStatus.Hot, 62.0), (drive.Status, drive.Celsius));
        Assert.Equal("2 °C over its warning level of 60 °C.", drive.Reason);

        var all = (await rig.Read(new { showIgnored = true }))!;
        // With showIgnored the GPU row comes back flagged, yet the hottest sensor stays the CPU.
        Assert.True(all.Sensors.Single(s => s.Id == "gpu:0:core").Ignored);
        Assert.Equal("cpu", all.Hottest!.SensorId);
    }

    [Fact]
    public async Task History_keeps_a_line_per_sensor_and_a_daily_summary()
    {
        using var rig = new Rig();
        rig.Sensors.Set("cpu", ThermalGroup.Cpu, 60);
        // The background read is recorded too: the 60 °C point below comes from it.
        await rig.Read(new { background = true });
        rig.Now = rig.Now.AddSeconds(30);
        rig.Sensors.Set("cpu", ThermalGroup.Cpu, 70);
        rig.Sensors.Set("gpu:0:core", ThermalGroup.Gpu, 50);
        await rig.Read();

        // sensorIds filters the series to the CPU, so the GPU reading taken later is not returned.
        var history = (await rig.Router.InvokeAsync<ThermalHistory>("thermal.history", new { minutes = 60, sensorIds = new[] { "cpu" } }))!;

        var cpu = Assert.Single(history.Series);
        Assert.Equal([60.0, 70.0], cpu.Points.Select(p => p.Celsius));
        var daily = history.Daily.Single(d => d.Group == ThermalGroup.Cpu);
        // Two points, 60 and 70, give min 60, average (60 + 70) / 2 = 65 and max 70.
        Assert.Equal((60.0, 65.0, 70.0), (daily.MinCelsius, daily.AvgCelsius, daily.MaxCelsius));
    }

    [Fact]
    public async Task Settings_switch_presets_refuse_a_bad_curve_and_survive_a_restart()
    {
        var services = AppServices.CreateForTests();
        using (var rig = new Rig(services: services))
        {
            // Choosing the strict preset replaces the CPU curve with its two points.
            var strict = await rig.Router.InvokeAsync<ThermalAlertSettings>("thermal.settings.set", new { preset = "strict" });
            Assert.Equal("strict", strict!.Preset);
            Assert.Equal([new ThermalCurvePoint(80, 60), new ThermalCurvePoint(85, 15)], strict.Curves.Single(c => c.Target == "cpu").Points);

            var set = await rig.Router.InvokeAsync<ThermalAlertSettings>("thermal.settings.set", new
            {
                enabled = false,
                curves = new object[]
                {
                    new { target = "CPU", points = new[] { new { celsius = -5, seconds = 10 } } },
                    new { target = "drive:0", points = new[] { new { celsius = 55, seconds = 30 } } },
                },
            });

            // The CPU curve had no usable point, so the built-in one stands in its place.
            Assert.Equal(ThermalPresets.Balanced().Single(c => c.Target == "cpu").Points, set!.Curves.Single(c => c.Target == "cpu").Points);
            // After curves are set directly, the reply reports "balanced" even though strict was
            // chosen just before.
            Assert.Equal("balanced", set.Preset);
        }

        // A new engine on the same data folder reads the saved file.
        using var again = new Rig(services: services);
        // The first rig was disposed when its using block ended, and the settings come back from
        // the file it saved.
        var loaded = await again.Router.InvokeAsync<ThermalAlertSettings>("thermal.settings.get");
        Assert.False(loaded!.Enabled);
        Assert.Equal([new ThermalCurvePoint(55, 30)], loaded.Curves.Single(c => c.Target == "drive:0").Points);
    }

    [Fact]
    public async Task A_sustained_reading_is_alerted_once_on_every_channel_and_the_cooldown_holds_the_next()
    {
        // All three channels are switched on so that the delivered list can be compared in full.
        using var rig = new Rig(ThermalSettingsTools.Defaults() with { Channels = new ThermalChannels { Windows = true, InApp = true, Copilot = true } });
        var sent = new List<(string Method, JsonElement Params)>();
        foreach (var method in new[] { "app.notify", "copilot.postNotice" })
        {
            // The handlers may run off the test thread, so the shared list is locked on both write
            // and read.
            rig.Router.Register<JsonElement, object?>(method, (p, _) =>
            {
                lock (sent) sent.Add((method, p));
                return Task.FromResult<object?>(null);
            });
        }

        // Balanced warns for a CPU held at 85 °C or more for 120 s.
        rig.Sensors.Set("cpu", ThermalGroup.Cpu, 88);
        await rig.Read(new { background = true });
        // 130 s after the first 88 °C reading, the hold exceeds 120 s and a warning fires.
        rig.Now = rig.Now.AddSeconds(130);
        await rig.Read();
        await WaitFor(() => rig.Sink.Events.Any(e => e.Item1 == "thermal.alert"));

        await Task.Delay(1100); // past the snapshot cache
        // Another 60 s is well within the cooldown, so this read must not produce a second alert.
        rig.Now = rig.Now.AddSeconds(60);
        await rig.Read();
        await Task.Delay(200);

        var alert = Assert.Single((await rig.Router.InvokeAsync<ThermalAlertEvent[]>("thermal.alerts", new { limit = 10 }))!);
        // SustainedSeconds is the clock difference between the two reads, 130 s.
        Assert.Equal((ThermalSeverity.Warning, 130.0, 88.0), (alert.Severity, alert.SustainedSeconds, alert.Celsius));
        Assert.Equal("Your CPU has been at 88 °C for 2 minutes. Check the fans or ease off the load.", alert.Message);
        Assert.Equal(["windows", "copilot", "inApp"], alert.Delivered);
        lock (sent)
        {
            // Three channels were delivered, but only two of them called a recorded router method.
            Assert.Equal(2, sent.Count);
            Assert.Equal("temperatures", sent.Single(s => s.Method == "copilot.postNotice").Params.GetProperty("route").GetString());
        }
    }

    [Fact]
    public async Task The_watcher_alerts_on_a_secondary_sensor_only_through_its_own_curve_and_stops_when_turned_off()
    {
        // An own curve for drive:0:1 that fires at 50 °C with no hold time.
        var curves = ThermalPresets.Balanced().Append(new ThermalCurve { Target = "drive:0:1", Points = [new ThermalCurvePoint(50, 0)] }).ToList();
        using var rig = new Rig(ThermalSettingsTools.Defaults() with { Curves = curves });
        rig.Sensors.Set("drive:0:1", ThermalGroup.Storage, 55, secondary: true);
        // drive:0:2 is hotter but has no own curve. The single alert below shows that secondary
        // sensors are not judged by group curves.
        rig.Sensors.Set("drive:0:2", ThermalGroup.Storage, 99, secondary: true);

        // StartAsync starts the background watcher; no Read call is made in this test.
        await rig.Module.StartAsync(CancellationToken.None);
        await WaitFor(() => rig.Sink.Events.Any(e => e.Item1 == "thermal.alert"));
        var alert = (ThermalAlertEvent)rig.Sink.Events.Single(e => e.Item1 == "thermal.alert").Item2!;
        Assert.Equal("drive:0:1", alert.SensorId);
        Assert.True(rig.Module.Engine.WatcherRunning);

        await rig.Router.InvokeAsync<ThermalAlertSettings>("thermal.settings.set", new { enabled = false });
        // The watcher has stopped by the time the settings call returns.
        Assert.False(rig.Module.Engine.WatcherRunning);
    }

    [Fact]
    public async Task A_test_notification_goes_out_even_during_a_fullscreen_app()
    {
        using var rig = new Rig();
        // Fullscreen is on, and the test notification must still be delivered.
        rig.Fullscreen = true;
        rig.Router.Register<JsonElement, object?>("app.notify", (_, _) => Task.FromResult<object?>(null));

        var result = await rig.Router.InvokeAsync<ThermalTestResult>("thermal.testNotification", new { group = "cpu" });

        // The default channels give windows and inApp here, with no copilot delivery.
        Assert.Equal(["windows", "inApp"], result!.Delivered);
        Assert.StartsWith("This is a test. Your CPU has been at 87 °C", result.Message);
        // The test alert is also published as an event, carrying the sensor id "test".
        Assert.Contains(rig.Sink.Events, e => e.Item1 == "thermal.alert" && ((ThermalAlertEvent)e.Item2!).SensorId == "test");
    }
}
