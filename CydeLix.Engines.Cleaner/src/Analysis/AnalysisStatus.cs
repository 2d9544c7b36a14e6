using System.Collections.Concurrent;
using CydeLix.Engines.Cleaner.Rules;

namespace CydeLix.Engines.Cleaner.Analysis;

/// <summary>
/// Lifecycle of an <see cref="AnalysisSession"/>: Running → Completed/Cancelled/Failed.
/// </summary>
public enum AnalysisStatus
{
    /// <summary>
    /// Running is the only non-terminal state; the other three end the session.
    /// </summary>
    Running,
    Completed,
    Cancelled,
    Failed,
}
