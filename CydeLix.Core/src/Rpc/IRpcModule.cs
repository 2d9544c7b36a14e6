/*
 * Module contract: register methods on a router; start and stop default to no-ops.
 */
namespace CydeLix.Core.Rpc;

public interface IRpcModule
{
    string Name { get; }

    void Register(RpcRouter router);

    Task StartAsync(CancellationToken ct) => Task.CompletedTask;

    Task StopAsync() => Task.CompletedTask;
}
