/*
 * Checks the monitor's pure logic with hand-made inputs: alert evaluation over an injected clock,
 * the health score, process categories and explanations, GPU counter parsing and summing,
 * nvidia-smi text parsing, refusals and pid-reuse checks for process actions, and hardware tier
 * refinement. Each test feeds plain records or strings into a static method or an evaluator and
 * compares the result, so no live counters are read. In the alert test, the evaluator reads a
 * captured local time through its clock delegate, so the order of Evaluate calls and time steps is
 * the scenario itself.
 */
using CydeLix.Core;
using CydeLix.Engines.Monitor;
using CydeLix.Engines.Monitor.Alerts;
using CydeLix.Engines.Monitor.Explanations;
using CydeLix.Engines.Monitor.Hardware;
using CydeLix.Engines.Monitor.Health;
using CydeLix.Engines.Monitor.Processes;
using CydeLix.Engines.Monitor.Sampling;

namespace CydeLix.Tests.Monitor;

/// <summary>The rules the monitor's jobs rest on, where the readings themselves need Windows.</summary>
public class MonitorRulesTests
{
    [Fact]
    public void A_rule_fires_once_sustained_restarts_when_back_in_range_and_waits_out_its_cooldown()
    {
        var now = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var rule = new AlertRule { Id = "cpu", Metric = AlertMetric.Cpu, Op = ">", Threshold = 90, SustainedSeconds = 60 };
        var evaluator = new AlertEvaluator([rule], () => now);
        var hot = new AlertMetrics { CpuPercent = 95 };

        // Trace: at t=0, 95% starts a breach, and at t=30, 50% ends it. At t=70 a new breach
        // starts, and at t=130, 60 s into it, the rule fires. At t=430, five minutes later, the
        // cooldown still holds; at t=790, eleven minutes after firing, the rule fires again.
        Assert.Empty(evaluator.Evaluate(hot));
        now = now.AddSeconds(30);
        Assert.Empty(evaluator.Evaluate(new AlertMetrics { CpuPercent = 50 }));
        now = now.AddSeconds(40);
        Assert.Empty(evaluator.Evaluate(hot));
        now = now.AddSeconds(60);
        var fired = Assert.Single(evaluator.Evaluate(hot));
        // A 60-second hold is written as "1 min", and the current reading is appended.
        Assert.Equal("CPU usage has been above 90% for 1 min (now 95%).", fired.Message);
        now = now.AddMinutes(5);
        Assert.Empty(evaluator.Evaluate(hot));
        now = now.AddMinutes(6);
        Assert.Single(evaluator.Evaluate(hot));
    }

    [Fact]
    public void Health_score_takes_penalties_from_the_last_ten_samples_and_from_each_full_drive()
    {
        // Five perfect samples come before the ten bad ones, so the expected score holds only if
        // samples older than the last ten are ignored.
        var old = Enumerable.Repeat(new HealthSample(100, 100, 100, 100, 100), 5);
        var recent = Enumerable.Repeat(new HealthSample(85, 50, 10, null, 95), 10);

        // The three penalties named below sum to 35, so 100 - 35 = 65. D: at 50% free and the
        // recent readings of 50, 10 and null add nothing.
        var score = HealthScore.Compute([.. old, .. recent], [new DriveFreeSample("C:", 5), new DriveFreeSample("D:", 50)]);

        // CPU above 80 (15), commit above 90 (10), drive C: under 10 % free (10).
        Assert.Equal(65, score);
    }

    [Theory]
    [InlineData("chrome.exe", @"C:\Program Files\Google\Chrome\chrome.exe", 1u, false, false, ProcessCategory.Browser)]
    [InlineData("game.exe", @"D:\Lib\steamapps\common\Game\game.exe", 1u, true, false, ProcessCategory.Game)]
    [InlineData("steamwebhelper.exe", @"D:\Games\Steam\steamwebhelper.exe", 1u, true, false, ProcessCategory.Background)]
    [InlineData("notepad++.exe", @"C:\Program Files\Notepad++\notepad++.exe", 0u, false, false, ProcessCategory.Service)]
    [InlineData("backupsvc.exe", @"C:\Tools\backupsvc.exe", 1u, false, true, ProcessCategory.Service)]
    [InlineData("tool.exe", @"C:\Tools\tool.exe", 1u, true, false, ProcessCategory.App)]
    [InlineData("tool.exe", @"C:\Tools\tool.exe", 1u, false, false, ProcessCategory.Background)]
    [InlineData("tool.exe", null, 1u, false, false, ProcessCategory.Unknown)]
    public void Processes_are_categorized_from_name_path_session_and_windows(
        string name, string? path, uint session, bool window, bool hostsServices, ProcessCategory expected)
    {
        // Read the cases top to bottom. A browser name wins in session 1 without a window. A path
        // under steamapps\common with a window is a game, yet Steam's own helper with a window is
        // background. Session 0 or hosting services makes a service whatever the name. Otherwise a
        // window means an app and none means background, and with no path the process is Unknown.
        var facts = new ProcessFacts
        {
            Name = name, Path = path, SessionId = session, Pid = 1000, HasVisibleWindow = window, HostsServices = hostsServices,
        };
        Assert.Equal(expected, ProcessCategorizer.Categorize(facts));
    }

    [Fact]
    public void Explanations_name_hosted_services_busy_work_and_who_suspended_a_process()
    {
        // Five hosted services are cut to the first four plus "and 1 more".
        var host = ProcessExplainer.Explain(new ExplanationContext
        {
            Name = "svchost.exe", Category = ProcessCategory.Service, HostedServices = ["a", "b", "c", "d", "e"],
        });
        Assert.Equal("Windows service host running: a, b, c, d and 1 more.", host);

        // 37.4% is shown rounded to 37%, and 2 GiB of memory as "2 GB". The Steam name brings both
        // the client label and the download guess.
        var busy = ProcessExplainer.Explain(new ExplanationContext
        {
            Name = "Steam.exe", SustainedCpuPercent = 37.4, MemoryBytes = 2L * 1024 * 1024 * 1024,
        });
        Assert.Equal("Steam game client. Sustained 37% CPU for the last minute — probably a game is downloading, installing or being verified. Using 2 GB of memory.", busy);

        // A suspension by "monitor" is credited to CydeLix, and its sentence replaces any CPU
        // remark, even at 90% sustained.
        var held = ProcessExplainer.Explain(new ExplanationContext
        {
            Name = "tool.exe", Category = ProcessCategory.App, IsSuspended = true, SuspendedBy = "monitor", SustainedCpuPercent = 90,
        });
        Assert.Equal("Application with an open window. Suspended by CydeLix — resume it from the process list.", held);
    }

    [Fact]
    public void Gpu_engine_counters_add_up_per_engine_and_report_the_busiest_engine()
    {
        (string Name, double Value)[] counters =
        [
            ("pid_100_luid_0x00000000_0x0000D1B0_phys_0_eng_0_engtype_3D", 30),
            ("pid_200_luid_0x00000000_0x0000D1B0_phys_0_eng_0_engtype_3D", 25),
            ("pid_100_luid_0x00000000_0x0000D1B0_phys_0_eng_3_engtype_VideoDecode", 40),
            ("pid_300_luid_0x00000001_0x00000002_phys_1_eng_0_engtype_Compute_0", 10),
            ("_Total", 99),
        ];
        // "_Total" fails TryParseEngine and is skipped, leaving four engines in input order.
        var engines = new List<(GpuEngineInstance Instance, double Value)>();
        foreach (var (name, value) in counters)
            if (GpuInstanceParser.TryParseEngine(name, out var instance)) engines.Add((instance, value));

        Assert.Equal(4, engines.Count);
        Assert.Equal("Compute_0", engines[3].Instance.EngineType);
        // On luid 0xD1B0, the 3D engine sums to 30 + 25 = 55 and beats VideoDecode at 40, so 55 is
        // reported. The second adapter's luid halves 0x00000001 and 0x00000002 join into
        // 0x1_0000_0002.
        Assert.Equal(
            [new GpuUsageAggregator.AdapterUsage(0, 0xD1B0, 55), new GpuUsageAggregator.AdapterUsage(1, 0x1_0000_0002, 10)],
            GpuUsageAggregator.PerAdapter(engines));
        // Per process, the busiest engine wins rather than a sum: pid 100 has 30 on 3D and 40 on
        // VideoDecode, and gets 40.
        var perProcess = GpuUsageAggregator.PerProcess(engines);
        Assert.Equal(40, perProcess[100]);
        Assert.Equal(25, perProcess[200]);

        // A name without a pid or engine parses to the same luid and physical index;
        // GpuAdapterInstance takes the luid first.
        Assert.True(GpuInstanceParser.TryParseAdapter("luid_0x00000000_0x0000D1B0_phys_0", out var adapter));
        Assert.Equal(new GpuAdapterInstance(0xD1B0, 0), adapter);
    }

    [Fact]
    public void Nvidia_smi_output_is_read_into_readings_with_missing_values_as_null()
    {
        // Rows may end in CRLF or LF, and the "No devices were found" line gives no reading.
        // Memory columns in MiB become bytes, so 8192 is 8L << 30 and 1024 is 1L << 30.
        var readings = NvidiaSmi.Parse("0, NVIDIA GeForce RTX 3070, 45, 8192, 1024, 12\r\n1, Tesla T4, [N/A], 15360, [N/A], 0\nNo devices were found\n");

        Assert.Equal(2, readings.Count);
        Assert.Equal(new NvidiaGpuReading(0, "NVIDIA GeForce RTX 3070", 45, 8L << 30, 1L << 30, 12), readings[0]);
        // Each "[N/A]" field comes back null, not zero.
        Assert.Null(readings[1].TemperatureC);
        Assert.Null(readings[1].MemoryUsedBytes);
    }

    [Theory]
    [InlineData(4, "System", ProcessAction.Kill, true)]
    [InlineData(700, "lsass.exe", ProcessAction.SetPriority, true)]
    [InlineData(700, "lsass.exe", ProcessAction.OpenLocation, false)]
    [InlineData(900, "explorer.exe", ProcessAction.Suspend, true)]
    [InlineData(900, "explorer.exe", ProcessAction.SetPriority, false)]
    [InlineData(1200, "notepad.exe", ProcessAction.Kill, false)]
    public void Core_windows_processes_and_the_shell_are_refused(int pid, string name, ProcessAction action, bool refused)
    {
        // From the cases: pid 4 may not be killed. lsass.exe may not be reprioritised but may be
        // opened in its folder. explorer.exe may not be suspended but may be reprioritised.
        // notepad.exe may be killed.
        Assert.Equal(refused, ProcessActions.Refusal(new RawProcess { Pid = pid, Name = name }, action) is not null);
    }

    [Fact]
    public void A_pid_that_now_belongs_to_another_process_is_caught()
    {
        var started = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        var live = new RawProcess { Pid = 1200, Name = "notepad.exe", CreateTime = started.ToFileTimeUtc() };

        // A name given without ".exe" still matches, and a start time 500 ms off the live creation
        // time is accepted. A start 5 s off counts as reuse, so the tolerance lies between those
        // two.
        Assert.Null(ProcessActions.IdentityMismatch(live, null, "notepad", started.AddMilliseconds(500)));
        Assert.Contains("now belongs to notepad.exe", ProcessActions.IdentityMismatch(live, null, "chrome.exe", null));
        Assert.Contains("was reused", ProcessActions.IdentityMismatch(live, null, "notepad.exe", started.AddSeconds(5)));
        // Without a claim from the caller, the list's own copy of the pid is compared.
        var listed = new RawProcess { Pid = 1200, Name = "notepad.exe", CreateTime = started.AddMinutes(-1).ToFileTimeUtc() };
        // The listed copy was created a minute before the live process, so with no name or time
        // claimed, the pid is reported as changed.
        Assert.NotNull(ProcessActions.IdentityMismatch(live, listed, null, null));
    }

    [Theory]
    [InlineData(HardwareTier.Mid, 8, GpuVendor.Nvidia, 8, HardwareTier.High)]
    [InlineData(HardwareTier.Low, 6, GpuVendor.Amd, 6, HardwareTier.Mid)]
    [InlineData(HardwareTier.Mid, 8, GpuVendor.Nvidia, 4, HardwareTier.Mid)]
    [InlineData(HardwareTier.High, 16, GpuVendor.Intel, 8, HardwareTier.Mid)]
    public void The_hardware_tier_follows_a_discrete_gpu(HardwareTier baseTier, int logical, GpuVendor vendor, int vramGb, HardwareTier expected)
    {
        // VRAM is given in whole GiB. An 8 GB Nvidia card lifts Mid to High, and a 6 GB AMD card
        // lifts Low to Mid. A 4 GB card leaves Mid as it is, and an Intel GPU pulls a 16-thread
        // High down to Mid.
        var gpus = new[] { new HardwareGpu { Vendor = vendor, VramBytes = vramGb * (1L << 30) } };
        Assert.Equal(expected, HardwareInfoProvider.RefineTier(baseTier, new HardwareCpu { Logical = logical }, gpus));
    }
}
