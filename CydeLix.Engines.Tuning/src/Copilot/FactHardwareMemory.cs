namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>RAM as Windows sees it, expanded to sticks.</summary>
public sealed record FactHardwareMemory(
    long TotalBytes = 0,
    int? Slots = 0,
    double? SpeedMhz = null,
    FactHardwareMemoryModule[] Modules = null)
{
    /// <summary>Describes the populated sticks, the slot count and the channel layout.</summary>
    public string SlotsText()
    {
        // Sticks with zero capacity are treated as empty slots.
        var filled = (Modules ?? Array.Empty<FactHardwareMemoryModule>())
            .Where(m => m.CapacityBytes > 0)
            .ToList();
        if (filled.Count == 0)
        {
            return Slots > 0 ? $"in {Slots} slots" : "";
        }
        // Distinct runs on formatted text, so sizes that format alike count as one capacity and
        // print as "2 x ...".
        var capacities = filled
            .Select(m => Fmt.B(m.CapacityBytes))
            .Distinct()
            .ToList();
        var sizing = filled.Count == 1
            ? $"one {capacities[0]} stick"
            : capacities.Count == 1
              ? $"{filled.Count} x {capacities[0]}"
              : string.Join(" + ", filled.Select(m => Fmt.B(m.CapacityBytes)));
        // Slots is nullable; a null count makes both slot tests false, so a lone stick is never
        // called single channel and the slot phrase is dropped. Two or more filled sticks read as
        // dual channel whatever the slot count.
        var channel = Slots > 1 && filled.Count == 1 ? ", single channel"
                   : filled.Count >= 2 ? ", dual channel"
                   : "";
        return Slots > 0 ? $"{sizing} in {Slots} slots{channel}" : sizing;
    }

    /// <summary>
    /// True when the stick population points at single channel operation: more
    /// than one slot but only one populated.
    /// </summary>
    public bool SingleChannel =>
        Slots > 1 && (Modules ?? Array.Empty<FactHardwareMemoryModule>())
            .Count(m => m.CapacityBytes > 0) == 1;
}
