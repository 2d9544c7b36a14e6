/*
 * Declares immutable records for export, folder-pick, notify and log requests and results,
 * navigation and toast events, plus read-only structs holding a parsed JSON-RPC request and a
 * parse outcome.
 */
using System.Text.Json;

namespace CydeLix.App.Bridge;

public sealed record ExportFileRequest(string SuggestedName, string Content, string Mime);
public sealed record ExportFileResult(string? Path, bool Cancelled);
public sealed record PickFolderRequest(string? Title = null);
public sealed record PickFolderResult(string? Path);
public sealed record NotifyRequest(string Title, string Body);
public sealed record LogRequest(string Level, string Message);

public sealed record NavigateEvent(string Route, IReadOnlyDictionary<string, string>? Params = null);
public sealed record ToastEvent(string Title, string Body, string Level);

internal readonly struct JsonRpcRequest
{
    public JsonRpcRequest(JsonElement? id, string method, JsonElement @params)
    {
        Id = id;
        Method = method;
        Params = @params;
    }

    /// <summary>
    /// Nullable because a JSON-RPC notification carries no id.
    /// </summary>
    public JsonElement? Id { get; }
    public string Method { get; }
    public JsonElement Params { get; }
}

internal readonly struct JsonRpcParseResult
{
    public JsonRpcParseStatus Status { get; init; }
    public JsonRpcRequest Request { get; init; }
    /// <summary>
    /// Kept apart from Request so an outcome that is not Ok can still carry an id.
    /// </summary>
    public JsonElement? Id { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Checks only Status; Error and Request are not consulted.
    /// </summary>
    public bool Ok => Status == JsonRpcParseStatus.Ok;
}
