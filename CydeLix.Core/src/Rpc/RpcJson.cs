/*
 * Shared serializer settings for RPC traffic, with helpers that convert values to and from strings
 * and JsonElements.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydeLix.Core.Rpc;

public static class RpcJson
{
    public static readonly JsonSerializerOptions Options = Create();

    /// <summary>
    /// Web defaults give camelCase names; null properties are left out on write; numbers may arrive
    /// as strings; enums must be camelCase strings, because allowIntegerValues is false and a
    /// number such as 1 for an enum fails.
    /// </summary>
    private static JsonSerializerOptions Create() => new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) },
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

    /// <summary>
    /// A default (Undefined) element yields default(T) instead of throwing.
    /// </summary>
    public static T? Deserialize<T>(JsonElement el) =>
        el.ValueKind != JsonValueKind.Undefined ? el.Deserialize<T>(Options) : default;

    /// <summary>
    /// A null value becomes an Undefined element, which the router binds as default parameters.
    /// </summary>
    public static JsonElement ToElement(object? value) =>
        value is not null ? JsonSerializer.SerializeToElement(value, Options) : default;
}

/// <summary>
/// Parameter type for methods that take no arguments.
/// </summary>
public sealed record NoParams
{
    public static readonly NoParams Instance = new();
}
