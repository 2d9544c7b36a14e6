using System;
using System.Collections.Generic;

namespace CydeLix.Engines.Thermal.Sources;

/// <summary>The shape every source fills in.</summary>
internal sealed class RawSensor
{
    public ThermalGroup Group;
    public string Id = "", Name = "", Source = "";
    public string? Hardware;
    public double? Celsius, Warning, Critical;
    public string? Reason;
    public List<ThermalExtra>? Extra;
    public bool FirmwareZone;
    public bool Fine;
    public bool Secondary;

    /// <summary>
    /// Extra stays null until the first label is added, so sensors without extras allocate nothing.
    /// </summary>
    public void AddExtra(string label, string value) => (Extra ??= new()).Add(new(label, value));
}

/// <summary>
/// What a pass over the sources found, handed to each source.
/// </summary>
internal sealed class SampleContext
{
    /// <summary>
    /// One list per pass; sources append to it and never replace it, which is why it is readonly.
    /// </summary>
    public readonly List<RawSensor> Sensors = new(24);
    public readonly List<string> ThrottleReasons = new(4);
    public bool Full;
    public DateTime NowUtc;
    public double? CpuLimitPercent;
    public bool ThermalThrottle;
}

/// <summary>
/// The contract a thermal source meets.
/// </summary>
internal interface IThermalSource : IDisposable
{
    ThermalSource Status { get; }

    /// Whether the source is cheap enough for every pass.
    bool Cheap { get; }

    void Sample(SampleContext ctx);

    /// <summary>
    /// A source that reports more than one status overrides this; the default yields its single
    /// Status.
    /// </summary>
    IEnumerable<ThermalSource> Statuses() { yield return Status; }
}
