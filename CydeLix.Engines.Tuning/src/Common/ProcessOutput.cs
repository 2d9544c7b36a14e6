namespace CydeLix.Engines.Tuning.Common;

/// <summary>Exit code and captured output of one external command; TimedOut when it was killed.</summary>
public sealed record ProcessOutput(int ExitCode, string StdOut, string StdErr, bool TimedOut)
{
    /// <summary>Both streams, stdout first: defrag and powercfg put their errors on either.</summary>
    public string Combined => string.IsNullOrEmpty(StdErr) ? StdOut : StdOut + Environment.NewLine + StdErr;
}
