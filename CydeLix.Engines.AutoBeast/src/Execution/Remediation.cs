using CydeLix.Core;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Detection;
using CydeLix.Engines.AutoBeast.Infrastructure;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Engines.AutoBeast.Execution;

/// <summary>What one executed step produced: the Core result plus the undo steps it earned.</summary>
public sealed record RemediationResult
{
    /// <summary>
    /// Defaults to success; the Skipped and Failed helpers set the other outcomes.
    /// </summary>
    public StepOutcome Outcome { get; init; } = StepOutcome.Success;
    public long BytesReclaimed { get; init; }
    public long Count { get; init; }
    public string? Message { get; init; }
    public IReadOnlyList<UndoStep> UndoSteps { get; init; } = [];
    public IReadOnlyList<JobError> Errors { get; init; } = [];
    /// <summary>Files were moved to the item vault rather than deleted.</summary>
    public bool Quarantined { get; init; }
    public string? Command { get; init; }
    public bool EstimatedBytes { get; init; }
    /// <summary>The step stopped at its cancellation token.</summary>
    public bool Cancelled { get; init; }

    public static RemediationResult Skipped(string message) => new() { Outcome = StepOutcome.Skipped, Message = message };
    /// <summary>
    /// Failed also records the message as a single JobError with the optional code, so Errors is
    /// never empty for a failure made this way.
    /// </summary>
    public static RemediationResult Failed(string message, string? code = null)
        => new() { Outcome = StepOutcome.Failed, Message = message, Errors = [new JobError(null, message, code)] };
}

/// <summary>Shared services handed to every remediation: system probe, process runner,
/// detector runner and the shared job scope.</summary>
public sealed class RemediationContext
{
    public RemediationContext(
        AppServices services, ISystemProbe probe, IProcessRunner runner, IDetectorRunner detectors,
        JobContext job, VectorDefinition vector, PlanStep step, DetectionResult detection)
    {
        Services = services;
        Probe = probe;
        Runner = runner;
        Detectors = detectors;
        Job = job;
        Vector = vector;
        Step = step;
        Detection = detection;
    }

    public AppServices Services { get; }
    public ISystemProbe Probe { get; }
    public IProcessRunner Runner { get; }
    public IDetectorRunner Detectors { get; }
    public JobContext Job { get; }
    public VectorDefinition Vector { get; }
    public PlanStep Step { get; }
    public DetectionResult Detection { get; }

    /// <summary>One quarantine batch per job, so a run's file cleanup undoes as a unit.</summary>
    public string QuarantineBatchId => Job.JobId;
    public CancellationToken CancellationToken => Job.CancellationToken;

    /// <summary>The sequence number of the restore point this run created, if any.</summary>
    public int? OwnRestorePointSequence { get; init; }
    /// <summary>
    /// Files go to the vault unless a caller turns it off.
    /// </summary>
    public bool Quarantine { get; init; } = true;
    /// <summary>
    /// Defaults to keeping three restore points.
    /// </summary>
    public int KeepRestorePoints { get; init; } = 3;
    public Action<double, string?>? Progress { get; init; }
    public Action<string>? Log { get; init; }
}
