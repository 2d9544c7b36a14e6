/*
 * Maps method names to handlers that take JSON parameters and a cancellation token, and publishes
 * events to a replaceable sink and to in-process observers. Each Register overload ends in one
 * closure that binds the JSON to the typed parameters and turns binding errors into InvalidParams
 * with a readable message. InvokeAsync looks up that closure and turns thrown exceptions into
 * RpcException codes. The typed InvokeAsync lets in-process callers pass and receive plain objects
 * through the same JSON path.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using CydeLix.Core.Logging;

namespace CydeLix.Core.Rpc;

public sealed class RpcRouter
{
    /// <summary>
    /// Volatile so that a sink swapped in through the setter is seen by Emit on other threads
    /// without a lock; it is never null.
    /// </summary>
    private volatile IEventSink _sink;
    /// <summary>
    /// Method names match case-sensitively.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<JsonElement, CancellationToken, Task<object?>>> _handlers = new(StringComparer.Ordinal);

    public RpcRouter(IEventSink? sink = null)
    {
        _sink = sink ?? NullEventSink.Instance;
    }

    public IEventSink Sink
    {
        get => _sink;
        set => _sink = value ?? NullEventSink.Instance;
    }

    /// <summary>
    /// A sorted copy of the registered method names.
    /// </summary>
    public IReadOnlyCollection<string> Methods => _handlers.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();

    public bool Has(string method) => _handlers.ContainsKey(method);

    public void Register<TParams, TResult>(string method, Func<TParams, CancellationToken, Task<TResult>> handler)
    {
        // Registering a name that is already present replaces the earlier handler.
        _handlers[method] = async (el, ct) =>
        {
            TParams p;
            try
            {
                // Missing or null params bind to a default instance, so a handler always receives
                // a non-null value.
                p = el.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                    ? CreateDefault<TParams>()
                    : el.Deserialize<TParams>(RpcJson.Options) ?? CreateDefault<TParams>();
            }
            catch (JsonException ex)
            {
                // Only JsonException is turned into InvalidParams; other exceptions reach
                // InvokeAsync's general mapping.
                throw RpcException.InvalidParams(DescribeBindingError(typeof(TParams), ex));
            }
            return await handler(p, ct).ConfigureAwait(false);
        };
    }

    internal static string DescribeBindingError(Type paramsType, Exception ex)
    {
        if (ex is not JsonException jsonEx)
            return ex.Message;

        // Walks the error path against the parameter type, for example "$.items[2].kind" splits
        // into "items[2]" and "kind": items resolves to, say, List<Item>, the bracket steps to
        // Item, kind resolves to an enum, and the message becomes "'items.kind' must be one of
        // ...".
        var path = jsonEx.Path ?? "";
        Type? type = paramsType;
        string? propertyPath = null;
        foreach (var segment in path.TrimStart('$').Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var bracket = segment.IndexOf('[');
            var name = bracket >= 0 ? segment[..bracket] : segment;
            if (name.Length > 0)
            {
                // The case-insensitive lookup matches the serializer's setting; an unknown name
                // gives null and ends the walk.
                type = type?.GetProperty(name, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public)?.PropertyType;
                propertyPath = propertyPath is null ? name : propertyPath + "." + name;
            }
            // Each '[' in a segment steps into one element level, so "grid[0][1]" goes down two
            // levels.
            for (var i = bracket; i >= 0 && type is not null; i = segment.IndexOf('[', i + 1))
                type = ElementType(type);
            if (type is null)
                break;
        }

        var subject = propertyPath is null ? "the request" : "'" + propertyPath + "'";
        if (type is null)
            return propertyPath is not null ? subject + " is not valid for this method." : "the request is not valid JSON for this method.";

        // Unwraps Nullable so int? is described as "a whole number".
        type = Nullable.GetUnderlyingType(type) ?? type;
        // Enum names go through camelCase to match how the converter reads them.
        if (type.IsEnum)
            return subject + " must be one of " + string.Join(", ", Enum.GetNames(type).Select(n => JsonNamingPolicy.CamelCase.ConvertName(n))) + ".";

        var friendly = Friendly(type);
        return friendly is not null ? subject + " must be " + friendly + "." : subject + " has the wrong type.";
    }

    private static Type? ElementType(Type t)
    {
        if (t.IsArray)
            return t.GetElementType();
        // Arrays give their element type; otherwise the type itself if it is IEnumerable<T>, or
        // the first such interface it implements, so a string yields char.
        var enumerable = t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>)
            ? t
            : t.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        return enumerable?.GetGenericArguments()[0];
    }

    /// <summary>
    /// Types with no matching case, such as char or non-array structs, return null, and the caller
    /// falls back to "has the wrong type".
    /// </summary>
    private static string? Friendly(Type t) => Type.GetTypeCode(t) switch
    {
        TypeCode.Boolean => "true or false",
        TypeCode.Byte or TypeCode.Int16 or TypeCode.UInt16 or TypeCode.Int32 or TypeCode.UInt32 or TypeCode.Int64 or TypeCode.UInt64 => "a whole number",
        TypeCode.Single or TypeCode.Double or TypeCode.Decimal => "a number",
        TypeCode.String => "text",
        TypeCode.DateTime => "a date/time",
        _ => t.IsArray ? "a list" : t.IsClass ? "an object" : null,
    };

    /// <summary>
    /// Incoming params still bind to NoParams, so a JSON object is accepted but a number or string
    /// fails as InvalidParams.
    /// </summary>
    public void Register<TResult>(string method, Func<CancellationToken, Task<TResult>> handler) =>
        Register<NoParams, TResult>(method, (_, ct) => handler(ct));

    public void RegisterVoid<TParams>(string method, Func<TParams, CancellationToken, Task> handler) =>
        Register<TParams, object?>(method, async (p, ct) =>
        {
            await handler(p, ct).ConfigureAwait(false);
            return null;
        });

    public void RegisterVoid(string method, Func<CancellationToken, Task> handler) =>
        Register<NoParams, object?>(method, async (_, ct) =>
        {
            await handler(ct).ConfigureAwait(false);
            return null;
        });

    /// <summary>
    /// The codes are: -32601 for an unknown name, -32000 for cancellation, -32001 for access
    /// denied, and -32603 for any other failure, which is also logged and carries the exception
    /// type name as data.
    /// </summary>
    public async Task<object?> InvokeAsync(string method, JsonElement @params, CancellationToken ct = default)
    {
        if (!_handlers.TryGetValue(method, out var handler))
            throw new RpcException(-32601, "Unknown method: " + method);

        try
        {
            return await handler(@params, ct).ConfigureAwait(false);
        }
        catch (RpcException)
        {
            // RpcException is caught first so that codes set by handlers or binding are not
            // remapped by the general catch.
            throw;
        }
        catch (OperationCanceledException)
        {
            throw RpcException.Cancelled();
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new RpcException(-32001, ex.Message);
        }
        catch (Exception ex)
        {
            Log.Error("RPC " + method + " failed", ex);
            throw new RpcException(-32603, ex.Message, ex.GetType().Name);
        }
    }

    public async Task<TResult?> InvokeAsync<TResult>(string method, object? @params = null, CancellationToken ct = default)
    {
        // Null params become an Undefined element, which binds to default parameters.
        var el = RpcJson.ToElement(@params);
        var result = await InvokeAsync(method, el, ct).ConfigureAwait(false);
        if (result is null)
            return default;
        if (result is TResult typed)
            return typed;
        // A result of another type goes through JSON, so an anonymous object can be read back as a
        // matching record.
        return JsonSerializer.SerializeToElement(result, RpcJson.Options).Deserialize<TResult>(RpcJson.Options);
    }

    public event Action<string, object?>? EventEmitted;

    /// <summary>
    /// The sink is called first and then each observer; no failure in either reaches the caller.
    /// </summary>
    public void Emit(string eventName, object? payload)
    {
        try
        {
            _sink.Publish(eventName, payload);
        }
        catch (Exception ex)
        {
            // A sink failure is only logged, and observers still receive the event.
            Log.Warn("Event " + eventName + " could not be delivered: " + ex.Message);
        }

        var observers = EventEmitted;
        if (observers is null)
            return;

        // Each observer is called on its own, so one that throws does not stop the rest.
        foreach (var observer in observers.GetInvocationList())
        {
            try
            {
                ((Action<string, object?>)observer)(eventName, payload);
            }
            catch (Exception ex)
            {
                Log.Warn("Event observer for " + eventName + " failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Uses a parameterless constructor when there is one; otherwise deserializes "{}", and a null
    /// result is reported as -32602.
    /// </summary>
    private static T CreateDefault<T>()
    {
        try
        {
            return Activator.CreateInstance<T>();
        }
        catch (MissingMethodException)
        {
            var value = JsonSerializer.Deserialize<T>("{}", RpcJson.Options);
            if (value is null)
                throw new RpcException(-32602, "Parameters of type " + typeof(T).Name + " are required.");
            return value;
        }
    }
}
