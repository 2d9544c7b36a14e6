using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

/// <summary>
/// CapabilityAccessManager.db-wal — the write-ahead log of the permission history grows
/// without bound when camsvc cannot checkpoint it. A log over the threshold and larger
/// than the database marks the broken mode. The log and its shared-memory index are
/// reported; the database itself is kept.
/// </summary>
internal sealed class CapabilityAccessManagerProbe : ProbeBase
{
    /// <summary>Below this, a write-ahead log is normal operation and is left alone.</summary>
    public const long Threshold = 256L * 1048576;

    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        var dir = ProbeHelpers.Sub(ctx, "PROGRAMDATA", ["Microsoft", "Windows", "CapabilityAccessManager"]);
        // A missing PROGRAMDATA folder gives Nothing, with no service state.
        if (dir is null)
        {
            return Task.FromResult(DetectionResult.Nothing);
        }
        var wal = Path.Combine(dir, "CapabilityAccessManager.db-wal");
        var shm = Path.Combine(dir, "CapabilityAccessManager.db-shm");
        var db = Path.Combine(dir, "CapabilityAccessManager.db");

        var walBytes = ctx.Probe.FileSize(wal);
        var state = new Dictionary<string, string> { ["service"] = "camsvc" };
        if (walBytes is null)
        {
            return Task.FromResult(DetectionResult.Nothing with { Detail = "No write-ahead log present.", State = state });
        }
        // A missing database counts as 0 bytes, so any log over the threshold then also passes the
        // size comparison.
        var dbBytes = ctx.Probe.FileSize(db) ?? 0L;
        var reason = "CapabilityAccessManager.db-wal is " + ByteSize.Format(walBytes.Value, 1)
            + ", the database is " + ByteSize.Format(dbBytes, 1);
        // The threshold is inclusive: a log of exactly 256 MB (268,435,456 bytes) is still treated
        // as normal.
        if (walBytes.Value <= Threshold)
        {
            return Task.FromResult(DetectionResult.Nothing with { Detail = reason + " (under the 256 MB threshold).", State = state });
        }
        if (walBytes.Value <= dbBytes)
        {
            // A log that is not larger than the database is still inside the normal checkpoint
            // cycle — nothing is stuck.
            return Task.FromResult(DetectionResult.Nothing with
            {
                Detail = reason + "; the log is not larger than the database, so it is still being checkpointed normally.",
                State = state,
            });
        }

        // The shared-memory file is optional. When it is absent, only the log is reported and
        // counted.
        var shmBytes = ctx.Probe.FileSize(shm);
        var files = new List<string> { wal };
        var ev = new List<BloatEvidence> { ProbeHelpers.Ev(wal, walBytes.Value, detail: "write-ahead log of the capability access database") };
        if (shmBytes is not null)
        {
            files.Add(shm);
            ev.Add(ProbeHelpers.Ev(shm, shmBytes.Value, detail: "shared-memory index of the write-ahead log"));
        }
        return Task.FromResult(new DetectionResult
        {
            Bytes = walBytes.Value + (shmBytes ?? 0),
            Count = files.Count,
            Paths = files,
            Evidence = ProbeHelpers.Top(ctx, ev),
            State = state,
            Drive = ProbeHelpers.DriveOf(dir),
            Detail = reason + "; the log has outgrown the database and is no longer checkpointed; the database itself is kept",
        });
    }
}
