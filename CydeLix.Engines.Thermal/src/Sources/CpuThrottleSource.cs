/*
 * Reads two processor-wide PDH counters on each sample and writes the results into the shared
 * SampleContext. It reports a rounded limit percentage when the processor runs below full speed,
 * and adds throttle flags and a reason. Status is set once in the constructor and never changes.
 */
using CydeLix.Engines.Thermal.Native;

namespace CydeLix.Engines.Thermal.Sources;

/// <summary>
/// Processor clock throttling as a status item. "\Processor Information(_Total)\% Performance Limit" sits below
/// 100 only while the processor is being clamped. "Performance Limit Flags" names the reason.
/// </summary>
internal sealed class CpuThrottleSource : IThermalSource
{
    private const string Limit = @"\Processor Information(_Total)\% Performance Limit";
    private const string Flags = @"\Processor Information(_Total)\Performance Limit Flags";

    private readonly PdhQuery _pdh;
    private readonly bool _hasLimit, _hasFlags;

    public CpuThrottleSource(PdhQuery pdh)
    {
        _pdh = pdh;
        _hasLimit = pdh.Add(Limit);
        _hasFlags = pdh.Add(Flags);
        Status = new ThermalSource
        {
            Id = "cpu-throttle", Name = "Processor performance limit",
            Available = _hasLimit || _hasFlags,
            Reason = _hasLimit || _hasFlags ? null : "Windows does not provide the processor performance limit counters on this PC.",
        };
    }

    public ThermalSource Status { get; }
    public bool Cheap => true;

    public void Sample(SampleContext ctx)
    {
        double? limit = _hasLimit ? _pdh.Value(Limit) : null;
        double? flags = _hasFlags ? _pdh.Value(Flags) : null;
        // Values of 99.5 or more are treated as unclamped, so 99.6 is ignored while 87.4 is
        // reported as 87.
        if (limit is { } pct && pct < 99.5) ctx.CpuLimitPercent = Math.Round(pct);
        if (flags is { } f && f > 0)
        {
            uint bits = (uint)f;
            // Only bit 0x1 sets ThermalThrottle; any other set bits only feed the description.
            if ((bits & 0x1) != 0) ctx.ThermalThrottle = true;
            string named = ThermalUnits.DescribeFlags(bits);
            // When DescribeFlags returns an empty string, no reason is added.
            if (named.Length > 0) ctx.ThrottleReasons.Add("Processor: " + named);
        }
    }

    public void Dispose() { }
}
