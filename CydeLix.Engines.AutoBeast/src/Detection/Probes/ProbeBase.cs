/*
 * Wraps each probe's RunAsync so that any exception other than requested cancellation becomes a
 * DetectionResult carrying only a Reason, logged to both the context's callback and the shared
 * warning log.
 */
using CydeLix.Core.Logging;
using CydeLix.Engines.AutoBeast.Catalog;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

/// <summary>Catches probe failures and turns them into "this vector could not be measured".</summary>
internal abstract class ProbeBase : IProbe
{
    public async Task<DetectionResult> DetectAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        try
        {
            // The token is checked before RunAsync starts. An OperationCanceledException is
            // rethrown only when this context's token was cancelled, so one raised by another
            // token falls to the general handler.
            ctx.CancellationToken.ThrowIfCancellationRequested();
            return await RunAsync(vector, spec, ctx).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ctx.CancellationToken.IsCancellationRequested)
        {
            throw; // cooperative cancellation propagates
        }
        catch (Exception e)
        {
            var message = $"{spec.Kind} probe failed for {vector.Id}: {e.GetType().Name}: {e.Message}";
            ctx.Log?.Invoke(message);
            Log.Warn("autobeast: " + message);
            return new DetectionResult
                {Reason = $"Could not measure {vector.Name}: {e.Message}"};
        }
    }

    protected abstract Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx);
}
