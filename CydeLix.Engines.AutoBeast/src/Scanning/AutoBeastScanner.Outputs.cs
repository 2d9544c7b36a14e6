/*
 * Bundles a BloatMap with string-keyed DetectionResult entries into one record that callers can
 * build by constructor or initializer and unpack with tuple syntax.
 */
using System.Collections.Generic;

namespace CydeLix.Engines.AutoBeast.Scanning;

public sealed record ScanOutput
{
    private readonly BloatMap _map;

    private readonly IReadOnlyDictionary<string, CydeLix.Engines.AutoBeast.Detection.DetectionResult> _detections;

    public ScanOutput(BloatMap Map, IReadOnlyDictionary<string, CydeLix.Engines.AutoBeast.Detection.DetectionResult> Detections)
    {
        _map = Map;
        _detections = Detections;
    }

    public BloatMap Map
    {
        get => _map;
        init => _map = value;
    }

    public IReadOnlyDictionary<string, CydeLix.Engines.AutoBeast.Detection.DetectionResult> Detections
    {
        get => _detections;
        init => _detections = value;
    }

    /// <summary>
    /// The out parameters follow the constructor's order, so var (map, detections) = output;
    /// returns both values.
    /// </summary>
    public void Deconstruct(out BloatMap Map, out IReadOnlyDictionary<string, CydeLix.Engines.AutoBeast.Detection.DetectionResult> Detections)
    {
        Map = this.Map;
        Detections = this.Detections;
    }
}
