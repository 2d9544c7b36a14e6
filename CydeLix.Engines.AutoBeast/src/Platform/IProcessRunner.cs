namespace CydeLix.Engines.AutoBeast.Platform;

/// <summary>
/// The single abstraction every external executable goes through.
/// </summary>
public interface IProcessRunner
{
    /// <param name="fileName">Executable name or file path.</param>
    /// <param name="arguments">Raw native command tail (for tools whose switches are space-delimited by design).</param>
    Task<ProcessResult> RunAsync(string fileName, string arguments, TimeSpan timeout,
        CancellationToken ct = default);
}

/// <summary>One finished (or abandoned) tool run: exit code, captured output, and whether it timed out.</summary>
public sealed record ProcessResult(int ExitCode, string Output, bool TimedOut = false)
{
    /// <summary>Finished in time with exit code 0.</summary>
    public bool Ok => !TimedOut && ExitCode == 0;
}
