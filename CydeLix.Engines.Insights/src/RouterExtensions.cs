/*
 * Wraps router calls as best-effort. A method that is not registered, that throws, or that runs
 * past its timeout yields a null result instead of an exception. Only cancellation of the caller's
 * own token propagates.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Insights;

public static class RouterExtensions
{
    /// <summary>Invokes when the method is registered, bounded by <paramref name="timeout"/>; default when anything fails.</summary>
    public static async Task<T?> TryInvokeAsync<T>(
        this RpcRouter router, string method, object? @params, TimeSpan timeout,
        CancellationToken ct = default)
        where T : class
    {
        if (!router.Has(method))
        {
            return default;
        }

        try
        {
            // The linked source adds the timeout to the caller's token, so the callee sees
            // cancellation from either one.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);

            // WaitAsync covers stubs that ignore the token.
            return await router.InvokeAsync<T>(method, @params, cts.Token).WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The filter lets only caller cancellation escape. A cancellation caused by the
            // timeout leaves ct uncancelled, falls to the general catch below and returns default.
            throw;
        }
        catch (Exception ex)
        {
            Log.Debug($"Best-effort call {method} unavailable: {ex.Message}");
            return default;
        }
    }

    public static async Task<IReadOnlyList<T>?> TryInvokeListAsync<T>(
        this RpcRouter router, string method, object? @params, TimeSpan timeout,
        CancellationToken ct = default)
    {
        if (!router.Has(method))
        {
            return null;
        }

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            // Failures return null rather than an empty list, which keeps them apart from a call
            // that returned no items.
            return await router.InvokeAsync<List<T>>(method, @params, cts.Token).WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Debug($"Best-effort call {method} unavailable: {ex.Message}");
            return null;
        }
    }
}
