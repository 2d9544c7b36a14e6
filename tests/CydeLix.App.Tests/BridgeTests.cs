/*
 * Checks the bridge's JSON-RPC helpers and its outbound queue. JsonRpc.Parse must sort raw text
 * into ok, parse-error and invalid-request results. A parsed request must stay readable after
 * parsing, and its id must come back unchanged in the reply. Exceptions must map to RPC error
 * codes. OutboundQueue, when over its backlog, may drop only progress snapshots, oldest first, and
 * must keep the order of everything that stays.
 */
using System.Text.Json;
using CydeLix.App.Bridge;
using CydeLix.Core.Rpc;

namespace CydeLix.App.Tests;

public class JsonRpcTests
{
    /// <summary>
    /// Each row pairs raw text with the status it must get. Empty and truncated text are not JSON.
    /// An array, a boolean id, a blank method and a number as params are JSON but not a valid
    /// request. A null id with array params is accepted.
    /// </summary>
    [Theory]
    [InlineData("", nameof(JsonRpcParseStatus.ParseError))]
    [InlineData("{\"id\":1,", nameof(JsonRpcParseStatus.ParseError))]
    [InlineData("[]", nameof(JsonRpcParseStatus.InvalidRequest))]
    [InlineData("{\"id\":true,\"method\":\"a.b\"}", nameof(JsonRpcParseStatus.InvalidRequest))]
    [InlineData("{\"id\":1,\"method\":\" \"}", nameof(JsonRpcParseStatus.InvalidRequest))]
    [InlineData("{\"id\":1,\"method\":\"a.b\",\"params\":5}", nameof(JsonRpcParseStatus.InvalidRequest))]
    [InlineData("{\"id\":null,\"method\":\"a.b\",\"params\":[1]}", nameof(JsonRpcParseStatus.Ok))]
    public void Parse_sorts_requests_into_the_json_rpc_error_classes(string json, string status) =>
        Assert.Equal(status, JsonRpc.Parse(json).Status.ToString());

    [Fact]
    public void A_parsed_request_outlives_its_document_and_its_id_is_echoed()
    {
        var request = JsonRpc.Parse("{\"jsonrpc\":\"2.0\",\"id\":\"7\",\"method\":\"app.info\",\"params\":{\"x\":1}}").Request;
        // The id is the string "7" and must come back as a string, not as the number 7.
        var reply = JsonDocument.Parse(JsonRpc.Result(request.Id!.Value, new { ok = true })).RootElement;

        Assert.Equal("app.info", request.Method);
        Assert.Equal(1, request.Params.GetProperty("x").GetInt32());
        Assert.Equal("7", reply.GetProperty("id").GetString());
    }

    [Fact]
    public void Exceptions_map_to_their_error_codes()
    {
        Assert.Equal(RpcErrorCodes.NotFound, JsonRpc.MapException(RpcException.NotFound("x"), "m").Code);
        // Cancellation and denied access get their own codes inside JSON-RPC's server-defined
        // range of -32000 to -32099.
        Assert.Equal(-32000, JsonRpc.MapException(new TaskCanceledException(), "m").Code);
        Assert.Equal(-32001, JsonRpc.MapException(new UnauthorizedAccessException("no"), "m").Code);
        // The AggregateException is looked through: the inner IOException's type name becomes the
        // data, and its message is prefixed with the method name.
        var (code, message, data) = JsonRpc.MapException(new AggregateException(new IOException("disk")), "m.x");
        Assert.Equal((RpcErrorCodes.InternalError, "IOException"), (code, data));
        Assert.Contains("m.x: disk", message);
    }
}

public class OutboundQueueTests
{
    /// <summary>
    /// app.progress is not droppable, so a .progress suffix alone is not enough; null stands for a
    /// response.
    /// </summary>
    [Theory]
    [InlineData("job.progress", true)]
    [InlineData("scan.progress", true)]
    [InlineData("app.progress", false)]
    [InlineData("app.navigate", false)]
    [InlineData(null, false)] // a response
    public void Only_progress_snapshots_may_be_dropped(string? eventName, bool droppable) =>
        Assert.Equal(droppable, OutboundQueue.IsDroppable(eventName));

    [Fact]
    public void Overflow_drops_the_oldest_droppable_item_and_keeps_the_order()
    {
        // Trace with a cap of 3: r1, p1 and p2 fill it. e1 would make four, so the oldest
        // droppable item, p1, goes. r2 drops p2. r3 finds only r1, e1 and r2, none droppable, so
        // the queue grows to four. Enqueue returns how many items it dropped.
        var queue = new OutboundQueue(maxBacklog: 3);
        queue.Enqueue("r1", null);
        queue.Enqueue("p1", "job.progress");
        queue.Enqueue("p2", "job.progress");
        Assert.Equal(1, queue.Enqueue("e1", "app.toast")); // p1 goes
        Assert.Equal(1, queue.Enqueue("r2", null));        // then p2
        // Nothing droppable is left: the backlog grows past its cap rather than lose a reply.
        Assert.Equal(0, queue.Enqueue("r3", null));

        var batch = new List<string>();
        queue.Drain(batch, 10);
        Assert.Equal(["r1", "e1", "r2", "r3"], batch);
        // Dropped totals the items lost over the queue's life, here p1 and p2.
        Assert.Equal(2, queue.Dropped);
    }
}
