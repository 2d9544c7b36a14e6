namespace CydeLix.Engines.Tuning.Common;

/// <summary>
/// Timeout results carry TimedOut set rather than throwing. Caller cancellation throws
/// OperationCanceledException.
/// </summary>
public interface IProcessRunner
{
    /// <summary>Runs an external command, capturing stdout/stderr. ct is honoured.</summary>
    Task<ProcessOutput> RunAsync(string fileName, string arguments, TimeSpan timeout,
        CancellationToken ct = default, Action<string>? onLine = null);
}
