namespace CydeLix.Engines.Tuning.Optimize;

/// <summary>Seam over filesystem/WMI OS data so the service is unit-testable on any platform.</summary>
public interface IVolumeSource
{
    /// <summary>
    /// Returns one snapshot of all volumes per call.
    /// </summary>
    Task<VolumeSnapshot> QueryAsync(CancellationToken ct);
}
