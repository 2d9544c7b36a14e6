/*
 * Declares an async runner that takes an argument list, a timeout and cancellation, and returns
 * process output.
 */
namespace CydeLix.Engines.Insights.Scheduler;

using System.Text.Encodings.Web;
using System.Text.Json;

public interface ISchtasksRunner
{
    Task<ProcessOutput> RunAsync(IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken ct);
}
