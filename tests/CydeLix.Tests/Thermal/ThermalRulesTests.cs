/*
 * Rule-level tests that call thermal helpers directly with a fixed start time, T0, and no router.
 * They cover how ThermalEvaluator handles holds, dips, cooldowns, time gaps, critical limits and
 * per-sensor curves, and how ThermalEngine treats a firmware zone that never changes. They also
 * check zone-name, unit and flag helpers, curve cleaning and the parsing of a drive temperature
 * reply.
 */
using CydeLix.Core;
using CydeLix.Engines.Thermal;
using CydeLix.Engines.Thermal.Sources;
using CydeLix.Stubs.Thermal;

namespace CydeLix.Tests.Thermal;

/// <summary>The rules the thermal jobs rest on, where the readings themselves need Windows.</summary>
public class ThermalRulesTests
{
    private static readonly DateTime T0 = new(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    private static ThermalReading Cpu(double c) => new("cpu", "CPU", ThermalGroup.Cpu, c);

    /// <summary>
    /// A trace with Balanced and a 15-minute cooldown. 86 °C at 0 s starts a hold, and the 80 °C
    /// dip at 60 s ends it. 87 °C from 90 s is held 110 s at 200 s, which is too short. At 215 s it
    /// has been held 125 s, which fires.
    /// </summary>
    [Fact]
    public void A_hold_fires_once_restarts_after_a_dip_and_waits_out_the_cooldown()
    {
        var evaluator = new ThermalEvaluator();
        evaluator.Configure(ThermalPresets.Balanced(), cooldownMinutes: 15);

        Assert.Empty(evaluator.Evaluate(T0, [Cpu(86)]));
        Assert.Empty(evaluator.Evaluate(T0.AddSeconds(60), [Cpu(80)]));
        Assert.Empty(evaluator.Evaluate(T0.AddSeconds(90), [Cpu(87)]));
        Assert.Empty(evaluator.Evaluate(T0.AddSeconds(200), [Cpu(87)]));
        var fired = Assert.Single(evaluator.Evaluate(T0.AddSeconds(215), [Cpu(87)]));
        Assert.Equal((ThermalSeverity.Warning, 125.0), (fired.Severity, fired.SustainedSeconds));

        // Repeats every 60 s during the 900 s cooldown stay silent, and the first reading at 215 +
        // 900 s fires again.
        for (var t = 275; t < 215 + 900; t += 60) Assert.Empty(evaluator.Evaluate(T0.AddSeconds(t), [Cpu(87)]));
        Assert.Single(evaluator.Evaluate(T0.AddSeconds(215 + 900), [Cpu(87)]));
    }

    [Fact]
    public void The_critical_limit_fires_at_once_and_an_own_curve_outranks_the_group_curve()
    {
        var evaluator = new ThermalEvaluator();
        evaluator.Configure([.. ThermalPresets.Balanced(), new ThermalCurve { Target = "gpu:1:core", Enabled = false, Points = [new(40, 0)] }], 15);

        // 97 °C fires as Critical on the very first reading, with no hold.
        var critical = Assert.Single(evaluator.Evaluate(T0, [Cpu(97)]));
        Assert.Equal(ThermalSeverity.Critical, critical.Severity);
        Assert.Equal("Your CPU reached 97 °C, close to its safe limit. Save your work and stop heavy tasks now.", critical.Message);

        // A disabled own curve silences the sensor although its group curve would fire.
        Assert.True(evaluator.HasOwnCurve("gpu:1:core"));
        // A disabled own curve silences the sensor, even at 99 °C with the GPU group curve active.
        Assert.Empty(evaluator.Evaluate(T0, [new ThermalReading("gpu:1:core", "GPU core", ThermalGroup.Gpu, 99)]));
    }

    [Fact]
    public void Readings_further_apart_than_the_gap_do_not_make_one_stretch()
    {
        var evaluator = new ThermalEvaluator();
        evaluator.Configure(ThermalPresets.Balanced(), 15);

        Assert.Empty(evaluator.Evaluate(T0, [Cpu(91)]));
        // A reading 10 minutes after the last does not extend the hold, so the 10 minutes are not
        // counted.
        Assert.Empty(evaluator.Evaluate(T0.AddMinutes(10), [Cpu(91)]));
        // The 30 s from the 10-minute reading is enough under Balanced at 91 °C, so this read
        // fires.
        Assert.Single(evaluator.Evaluate(T0.AddMinutes(10).AddSeconds(30), [Cpu(91)]));
    }

    [Fact]
    public void A_firmware_zone_that_never_moves_is_checked_then_shown_as_fixed_and_never_alerted()
    {
        var services = AppServices.CreateForTests();
        var sensors = new FakeThermalSource();
        var now = T0;
        using var engine = new ThermalEngine(services, [sensors], () => now, () => false, () => false);
        sensors.Set("acpi:TZ00", ThermalGroup.Chipset, 27.8, firmwareZone: true, fine: true);

        // The first value of a firmware zone is not trusted, and the returned readings list stays
        // empty.
        var first = engine.Build(true, out var readings).Sensors.Single();
        Assert.StartsWith("Checking whether", first.Reason);
        Assert.Empty(readings);

        now = T0.AddMinutes(5);
        // Five minutes unchanged marks the zone Unavailable with no temperature and adds a note.
        var snap = engine.Build(true, out readings);
        Assert.Equal((ThermalStatus.Unavailable, (double?)null), (snap.Sensors[0].Status, snap.Sensors[0].Celsius));
        Assert.Contains(snap.Notes, n => n.StartsWith("acpi:TZ00 reports a fixed value"));
        Assert.Empty(readings);

        sensors.Set("acpi:TZ00", ThermalGroup.Chipset, 28.1, firmwareZone: true, fine: true);
        var live = engine.Build(true, out readings).Sensors.Single();
        // Once the value moves, the zone counts as live. The earlier 27.8 °C still counts toward
        // the minimum.
        Assert.Equal((ThermalStatus.Ok, 28.1, 27.8, 28.1), (live.Status, live.Celsius, live.MinCelsius, live.MaxCelsius));
        Assert.Single(readings);
    }

    /// <summary>
    /// Both naming forms reduce to the same upper-cased name. A name like "TZ_0" is kept whole.
    /// </summary>
    [Theory]
    [InlineData(@"\_TZ.TZ00", "TZ00")]
    [InlineData(@"ACPI\ThermalZone\TZ00_0", "TZ00")]
    [InlineData(@"\_TZ.cpuz", "CPUZ")]
    [InlineData(@"ACPI\ThermalZone\TZ_0", "TZ_0")]
    public void Zone_names_from_PDH_and_WMI_meet(string instance, string name) =>
        Assert.Equal(name, ThermalUnits.FriendlyZoneName(instance));

    /// <summary>
    /// 3000 tenths is 300 K, and 300 - 273.15 gives 26.85 °C. A zero reading gives -273.15 °C, and
    /// 4231.5 gives about 150 °C. Both are refused as implausible.
    /// </summary>
    [Theory]
    [InlineData(3000.0, 26.85, true)]   // tenths of a kelvin
    [InlineData(0.0, -273.15, false)]   // an unset zone
    [InlineData(4231.5, 149.999, false)]
    public void Deci_kelvin_readings_convert_and_implausible_ones_are_refused(double deciKelvin, double celsius, bool plausible)
    {
        var c = ThermalUnits.DeciKelvinToCelsius(deciKelvin);
        Assert.Equal(celsius, c, 2);
        Assert.Equal(plausible, ThermalUnits.IsPlausible(c));
    }

    /// <summary>
    /// The 0x1 flag has its own words. The leftover 0x4 bit falls back to a generic sentence naming
    /// the flag, joined with "; ". No flags give an empty string.
    /// </summary>
    [Theory]
    [InlineData(0x1u, "held back to stay cool")]
    [InlineData(0x5u, "held back to stay cool; limited by firmware or power policy (flags 0x4)")]
    [InlineData(0x0u, "")]
    public void Processor_limit_flags_are_put_in_words(uint flags, string words) =>
        Assert.Equal(words, ThermalUnits.DescribeFlags(flags));

    /// <summary>
    /// The cleaned result has one curve. Its target is trimmed and lower-cased, and the later
    /// "motherboard" duplicate is dropped. The NaN and negative-second points are removed, and the
    /// two 80 °C points reduce to (80, 120). The points are sorted by temperature. The empty-target
    /// curve and the point-less drive curve are both dropped.
    /// </summary>
    [Fact]
    public void Curves_are_cleaned_sorted_and_deduplicated()
    {
        var curves = ThermalCurves.NormalizeAll(
        [
            new ThermalCurve { Target = " Motherboard ", Points = [new(90, 30), new(80, 300), new(80, 120), new(double.NaN, 5), new(85, -1)] },
            new ThermalCurve { Target = "motherboard", Points = [new(70, 10)] },
            new ThermalCurve { Target = "", Points = [new(70, 10)] },
            new ThermalCurve { Target = "drive:0", CriticalCelsius = 500 },
        ]);

        var board = Assert.Single(curves);
        Assert.Equal("motherboard", board.Target);
        Assert.Equal([new ThermalCurvePoint(80, 120), new ThermalCurvePoint(90, 30)], board.Points);
        Assert.True(ThermalGroups.TryParse(board.Target, out var group) && group == ThermalGroup.Chipset);
    }

    [Fact]
    public void A_drive_temperature_reply_is_read_and_a_short_one_refused()
    {
        // The buffer is zero-filled, so every field the test does not write stays 0, including the
        // first entry's index.
        var buffer = new byte[Parsers.TemperatureHeaderSize + 2 * Parsers.TemperatureInfoSize];
        BitConverter.TryWriteBytes(buffer.AsSpan(8), (short)84);  // critical
        // A zero warning threshold means none was given, so Threshold returns null for it.
        BitConverter.TryWriteBytes(buffer.AsSpan(10), (short)0);  // warning: not given
        BitConverter.TryWriteBytes(buffer.AsSpan(12), (ushort)2);
        // The entries begin at offsets 24 and 40, each with its temperature 2 bytes after the
        // index.
        BitConverter.TryWriteBytes(buffer.AsSpan(24 + 2), (short)41);
        BitConverter.TryWriteBytes(buffer.AsSpan(40), (ushort)1);
        BitConverter.TryWriteBytes(buffer.AsSpan(40 + 2), (short)47);

        var t = Parsers.ParseStorageTemperature(buffer)!;
        Assert.Equal([(0, 41), (1, 47)], t.Entries.Select(e => ((int)e.Index, (int)e.Current)));
        Assert.Equal((84.0, (double?)null), (Parsers.Threshold(t.Critical)!.Value, Parsers.Threshold(t.Warning)));
        // A 40-byte slice cannot hold both entries the header announces, so parsing returns null.
        Assert.Null(Parsers.ParseStorageTemperature(buffer.AsSpan(0, 40)));
    }
}
