/*
 * Drives the monitor module only through router method names, as the App does, and checks replies,
 * RpcException codes and events caught by the recording sink. Passing one services instance to
 * Start again gives a new module the same storage root and router, so saved alert rules can be
 * read back. Asynchronous effects such as ticks and notifications are polled for with WaitFor
 * rather than awaited directly. The last test also registers the safety module so an undo entry
 * for a priority change can be listed and applied.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using CydeLix.Core;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Engines.Monitor;
using CydeLix.Engines.Monitor.Processes;
using CydeLix.Engines.Safety;

namespace CydeLix.Tests.Monitor;

/// <summary>The monitor's jobs through the router, as the App calls them.</summary>
public class MonitorModuleTests
{
    /// <summary>
    /// Services are created only when none are given, so a caller can reuse an existing set and get
    /// a fresh module over the same paths. Registering on services.Router is what makes the
    /// "monitor." methods callable.
    /// </summary>
    private static (AppServices Services, MonitorModule Module) Start(AppServices? services = null)
    {
        services ??= AppServices.CreateForTests();
        var module = new MonitorModule(services);
        module.Register(services.Router);
        return (services, module);
    }

    /// <summary>
    /// Checks up to 100 times, 50 ms apart, about five seconds in all. It then asserts once more,
    /// so a condition that never comes true fails the test instead of passing silently.
    /// </summary>
    private static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task Alert_rules_are_validated_saved_and_read_back_by_a_new_module()
    {
        var (services, module) = Start();
        using (module)
        {
            var defaults = await services.Router.InvokeAsync<AlertRule[]>("monitor.alerts.get");
            Assert.Contains(defaults!, r => r.Id == "temp-high" && r.NotifySystem);

            // A rule with no id is refused with InvalidParams.
            var bad = await Assert.ThrowsAsync<RpcException>(() => services.Router.InvokeAsync<AlertRule[]>("monitor.alerts.set",
                new { rules = new[] { new { metric = "cpu", op = ">=", threshold = 50 } } }));
            Assert.Equal(RpcErrorCodes.InvalidParams, bad.Code);

            // The ids "cpu" and "CPU" differ only in case, and the second comes back as "CPU-1",
            // so ids clash ignoring case and a clash gets a suffix. The threshold 80.456 is kept
            // as 80.46, and the drive "d:\\data" is cut down to "D:".
            var set = await services.Router.InvokeAsync<AlertRule[]>("monitor.alerts.set", new
            {
                rules = new object[]
                {
                    new { id = "cpu", metric = "cpu", op = ">", threshold = 80.456, sustainedSeconds = 30 },
                    new { id = "CPU", metric = "freeSpace", op = "<", threshold = 10, drive = "d:\\data" },
                },
            });
            Assert.Equal(["cpu", "CPU-1"], set!.Select(r => r.Id));
            Assert.Equal(80.46, set[0].Threshold);
            Assert.Equal("D:", set[1].Drive);
        }

        // A second module over the same services loads what the first one saved.
        var (_, again) = Start(services);
        using (again)
        {
            var loaded = await services.Router.InvokeAsync<AlertRule[]>("monitor.alerts.get");
            Assert.Equal(["cpu", "CPU-1"], loaded!.Select(r => r.Id));
        }

        // A file that no longer parses gives the defaults for now but stays as the user left it.
        var file = Path.Combine(services.Paths.Root, "alerts.json");
        File.WriteAllText(file, "[{\"id\": \"cpu\",");
        var (_, third) = Start(services);
        using (third)
            Assert.Contains((await services.Router.InvokeAsync<AlertRule[]>("monitor.alerts.get"))!, r => r.Id == "temp-high");
        // The cut-off text is still there byte for byte after the third module starts, so loading
        // must not rewrite an unreadable file.
        Assert.Equal("[{\"id\": \"cpu\",", File.ReadAllText(file));
    }

    [Fact]
    public async Task Subscribe_streams_ticks_until_its_own_subscriber_leaves()
    {
        var (services, module) = Start();
        using var _ = module;
        var sink = (RecordingEventSink)services.Router.Sink;

        // The first snapshot comes back from the call itself; later readings arrive only as
        // "monitor.tick" events on the sink.
        var first = await services.Router.InvokeAsync<MonitorSnapshot>("monitor.subscribe", new { intervalMs = 250, subscriptionId = "a" });
        Assert.True(first!.TimestampMs > 0);
        await WaitFor(() => sink.Events.Any(e => e.Item1 == "monitor.tick"));

        // A stale stream's late unsubscribe leaves the current stream running.
        await services.Router.InvokeAsync<object>("monitor.unsubscribe", new { subscriptionId = "old" });
        Assert.True(module.Sampler.IsRunning);
        // Only the id that started the stream stops the sampler.
        await services.Router.InvokeAsync<object>("monitor.unsubscribe", new { subscriptionId = "a" });
        Assert.False(module.Sampler.IsRunning);
    }

    [Fact]
    public async Task A_breached_rule_emits_an_alert_and_a_system_notification_with_its_text()
    {
        var (services, module) = Start();
        using var _ = module;
        var sink = (RecordingEventSink)services.Router.Sink;
        // Stands in for the App's app.notify handler.
        var notes = new ConcurrentQueue<JsonElement>();
        // Captures each "app.notify" call the module makes, keeping its params as a JsonElement so
        // the body can be read.
        services.Router.Register<JsonElement, object?>("app.notify", (p, _) =>
        {
            notes.Enqueue(p);
            return Task.FromResult<object?>(null);
        });
        // CPU load is always below 101 %, so the rule breaches on the first reading.
        await services.Router.InvokeAsync<AlertRule[]>("monitor.alerts.set",
            new { rules = new[] { new { id = "always", metric = "cpu", op = "<", threshold = 101, notifySystem = true } } });

        // Taking one snapshot is enough for the new rule to be evaluated. The notification arrives
        // asynchronously, so it is polled for.
        await services.Router.InvokeAsync<MonitorSnapshot>("monitor.snapshot");

        await WaitFor(() => !notes.IsEmpty);
        var alert = (AlertEvent)sink.Events.First(e => e.Item1 == "monitor.alert").Item2!;
        Assert.Equal("always", alert.RuleId);
        // The notification body carries the same text as the alert event's message.
        Assert.Equal(alert.Message, notes.First().GetProperty("body").GetString());
    }

    [Theory]
    [InlineData(-1, RpcErrorCodes.InvalidParams)]
    [InlineData(int.MaxValue, RpcErrorCodes.NotFound)]
    public async Task A_process_action_on_no_running_process_is_refused(int pid, int code)
    {
        var (services, module) = Start();
        using var _ = module;

        // A negative pid is refused as bad params, while int.MaxValue is a valid number that no
        // running process has, so it is refused as not found.
        var ex = await Assert.ThrowsAsync<RpcException>(() =>
            services.Router.InvokeAsync<ProcessActionResult>("monitor.processAction", new { pid, action = "kill" }));
        Assert.Equal(code, ex.Code);
    }

    [Fact]
    public async Task A_priority_change_whose_process_has_exited_is_listed_as_expired_and_undoes_nothing()
    {
        var services = AppServices.CreateForTests();
        new SafetyModule(services).Register(services.Router);
        var (_, module) = Start(services);
        using var _ = module;
        // No process can be running with pid int.MaxValue, so the recorded step names one that has
        // exited.
        var gone = new RawProcess { Pid = int.MaxValue, Name = "notepad.exe", CreateTime = 133_000_000_000_000_000 };
        var entry = await services.Undo!.RecordAsync(UndoKind.Monitor, "Set notepad.exe priority to High",
            [new UndoStep("monitor", "setPriority", gone.Pid.ToString(), "Normal", ProcessActions.JournalIdentity(gone))]);

        var listed = await services.Router.InvokeAsync<IReadOnlyList<UndoEntry>>("safety.undo.list");
        var shown = Assert.Single(listed!);
        Assert.False(shown.Reversible);
        Assert.Equal("notepad.exe has exited; there is nothing left to undo.", shown.LastError);
        // Applying the entry undoes zero steps rather than throwing or acting on some other
        // process.
        Assert.Equal(0, await services.Undo.ApplyAsync(entry.Id));
    }
}
