/*
 * Detection contracts: a runner detects any catalog vector, while a probe handles a single
 * probe-detector spec.
 */
using CydeLix.Engines.AutoBeast.Catalog;

namespace CydeLix.Engines.AutoBeast.Detection;

public interface IDetectorRunner
{
    Task<DetectionResult> DetectAsync(VectorDefinition vector, DetectorContext context);
}

public interface IProbe
{
    Task<DetectionResult> DetectAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx);
}
