/*
 * Turns raw JSON-RPC 2.0 request text into a parse result and builds the response, error and event
 * strings sent back. Parse checks the message in order: the root must be an object, the id, the
 * method name, then params. Any failure returns a status and message rather than throwing. Result,
 * Error and Event each write one object into a growable UTF-8 buffer through WriteValue.
 * MapException turns a thrown exception into the code, message and data that Error takes.
 */
using System;
using System.Buffers;
using System.Text;
using System.Text.Json;
using CydeLix.Core.Rpc;

namespace CydeLix.App.Bridge;

internal static class JsonRpc
{
    /// <summary>
    /// Written as the "jsonrpc" member of every response, error and event built here.
    /// </summary>
    public const string Version = "2.0";

    public static JsonRpcParseResult Parse(string json)
    {
        // Whitespace-only input is treated as a parse error, the same as malformed JSON, not as an
        // invalid request.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new JsonRpcParseResult
            {
                Status = JsonRpcParseStatus.ParseError,
                Error = "Empty message."
            };
        }

        JsonDocument document;
        try
        {
            // Only JsonException is caught here, so each syntax failure becomes a ParseError
            // result carrying the parser's message.
            document = JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            return new JsonRpcParseResult
            {
                Status = JsonRpcParseStatus.ParseError,
                Error = "Invalid JSON: " + ex.Message
            };
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new JsonRpcParseResult
                {
                    Status = JsonRpcParseStatus.InvalidRequest,
                    Error = "A request must be a JSON object."
                };
            }

            // An id that is missing or explicitly null stays null, so later errors go out with a
            // null id.
            JsonElement? id = null;
            if (root.TryGetProperty("id", out var idElement)
                && (idElement.ValueKind is JsonValueKind.Number or JsonValueKind.String))
            {
                // Cloned because the document is disposed when the using block ends, and an
                // element that is not cloned would no longer be readable.
                id = idElement.Clone();
            }
            else if (root.TryGetProperty("id", out var badId)
                     && badId.ValueKind != JsonValueKind.Null)
            {
                // Id is left unset here because the id that was sent cannot be echoed back.
                return new JsonRpcParseResult
                {
                    Status = JsonRpcParseStatus.InvalidRequest,
                    Error = "The request id must be a number or a string."
                };
            }

            if (!root.TryGetProperty("method", out var methodElement)
                || methodElement.ValueKind != JsonValueKind.String)
            {
                // From here on the errors carry the parsed id, so the caller can answer the
                // request it failed on.
                return new JsonRpcParseResult
                {
                    Status = JsonRpcParseStatus.InvalidRequest,
                    Id = id,
                    Error = "The request has no method name."
                };
            }

            var method = methodElement.GetString();
            if (string.IsNullOrWhiteSpace(method))
            {
                return new JsonRpcParseResult
                {
                    Status = JsonRpcParseStatus.InvalidRequest,
                    Id = id,
                    Error = "The request has an empty method name."
                };
            }

            // If params is absent this stays default, with ValueKind Undefined, which differs from
            // an explicit null.
            JsonElement parameters = default;
            if (root.TryGetProperty("params", out var paramsElement))
            {
                // Null is accepted and cloned as a Null element, but strings, numbers and booleans
                // are rejected.
                if (paramsElement.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array
                                                     or JsonValueKind.Null))
                {
                    return new JsonRpcParseResult
                    {
                        Status = JsonRpcParseStatus.InvalidRequest,
                        Id = id,
                        Error = "Request params must be an object or an array."
                    };
                }

                parameters = paramsElement.Clone();
            }

            return new JsonRpcParseResult
            {
                Status = JsonRpcParseStatus.Ok,
                Id = id,
                Request = new JsonRpcRequest(id, method, parameters)
            };
        }
    }

    public static string Result(JsonElement id, object? result)
    {
        // 256 bytes is only the starting capacity, and the buffer grows for larger results.
        var buffer = new ArrayBufferWriter<byte>(256);
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("jsonrpc", Version);
            writer.WritePropertyName("id");
            // Writes the id exactly as received, so "7" stays a string and 7 stays a number. A
            // default JsonElement has no document behind it and cannot be written.
            id.WriteTo(writer);
            writer.WritePropertyName("result");
            WriteValue(writer, result);
            writer.WriteEndObject();
        }

        // Read only after the using block, because disposing the writer flushes its pending bytes
        // into the buffer.
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    public static string Error(JsonElement? id, int code, string message, object? data = null)
    {
        var buffer = new ArrayBufferWriter<byte>(256);
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("jsonrpc", Version);
            writer.WritePropertyName("id");
            if (id.HasValue)
            {
                id.Value.WriteTo(writer);
            }
            else
            {
                writer.WriteNullValue();
            }

            writer.WritePropertyName("error");
            writer.WriteStartObject();
            writer.WriteNumber("code", code);
            writer.WriteString("message", message);
            // The data member is left out completely when null, rather than being written as null.
            if (data != null)
            {
                writer.WritePropertyName("data");
                WriteValue(writer, data);
            }

            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    public static string Event(string eventName, object? payload)
    {
        var buffer = new ArrayBufferWriter<byte>(512);
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("jsonrpc", Version);
            // Has no id member, so it has the shape of a notification. The event name and payload
            // are nested inside params.
            writer.WriteString("method", "event");
            writer.WritePropertyName("params");
            writer.WriteStartObject();
            writer.WriteString("event", eventName);
            writer.WritePropertyName("payload");
            WriteValue(writer, payload);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    public static (int Code, string Message, object? Data) MapException(Exception ex, string method)
    {
        // The checks run in this order, so an RpcException keeps its own code, message and data.
        if (ex is RpcException rpc)
        {
            return (rpc.Code, rpc.Message, rpc.ErrorData);
        }

        if (ex is OperationCanceledException)
        {
            return (-32000, "The operation was cancelled.", null);
        }

        if (ex is UnauthorizedAccessException unauthorized)
        {
            return (-32001,
                    unauthorized.Message + " Restart CydeLix as administrator to continue.",
                    null);
        }

        // Unwraps only one level. An AggregateException wrapping an OperationCanceledException
        // gets -32603, because the cancellation check above has already run.
        var inner = ex is AggregateException aggregate && aggregate.InnerException != null
            ? aggregate.InnerException
            : ex;

        // Example: an AggregateException wrapping an IOException "disk full" while running "scan"
        // gives (-32603, "Something went wrong while running scan: disk full", "IOException").
        return (-32603,
                $"Something went wrong while running {method}: {inner.Message}",
                inner.GetType().Name);
    }

    private static void WriteValue(Utf8JsonWriter w, object? value)
    {
        // Checked first so JSON that has already been parsed is copied into the output as it is,
        // rather than passed through the serializer.
        if (value is JsonElement element)
        {
            element.WriteTo(w);
            return;
        }

        if (value is null)
        {
            w.WriteNullValue();
            return;
        }

        // Serializes by runtime type, so properties of a derived class are written too, using the
        // shared RpcJson options.
        JsonSerializer.Serialize(w, value, value.GetType(), RpcJson.Options);
    }
}
