/*
 * Checks the RPC router on the test services. A handler registered for a record type gets its
 * fields bound from lower-case JSON property names. A value of the wrong type fails as
 * InvalidParams and names the JSON property. An unregistered method name fails as MethodNotFound.
 */
using System.Text.Json;
using CydeLix.Core;
using CydeLix.Core.Rpc;

namespace CydeLix.Tests.Core;

public class RpcRouterTests
{
    private sealed record EchoParams(int Count, string? Name);

    [Fact]
    public async Task Registered_method_answers_and_binding_errors_name_the_property()
    {
        var services = AppServices.CreateForTests();
        var router = services.Router;
        router.Register<EchoParams, string>("test.echo", (p, _) => Task.FromResult($"{p.Name}:{p.Count}"));

        Assert.Equal("a:3", await router.InvokeAsync<string>("test.echo", new { count = 3, name = "a" }));

        // "many" cannot bind to the int Count, and the message is expected to quote the JSON name
        // 'count' in quotes.
        var bad = JsonDocument.Parse("""{"count":"many"}""").RootElement;
        var ex = await Assert.ThrowsAsync<RpcException>(() => router.InvokeAsync("test.echo", bad));
        Assert.Equal(RpcErrorCodes.InvalidParams, ex.Code);
        Assert.Contains("'count'", ex.Message);

        var missing = await Assert.ThrowsAsync<RpcException>(() => router.InvokeAsync("test.nothing", default(JsonElement)));
        Assert.Equal(RpcErrorCodes.MethodNotFound, missing.Code);
    }
}
