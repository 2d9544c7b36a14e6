using System.Text.Json;

namespace CydeLix.Engines.Insights;

/// <summary>
/// Lenient readers for event payloads and job data: a missing property or one of another JSON
/// type gives null (or an empty list), never an exception.
/// </summary>
public static class JsonUtil
{
    public static JsonElement? GetElement(JsonElement el, string name)
        => el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var p) ? p : null;

    public static string? GetString(JsonElement el, string name)
        => GetElement(el, name) is { ValueKind: JsonValueKind.String } p ? p.GetString() : null;

    public static long? GetLong(JsonElement el, string name)
        => GetElement(el, name) is { ValueKind: JsonValueKind.Number } p && p.TryGetInt64(out var v) ? v : null;

    public static IReadOnlyList<string> GetStringArray(JsonElement el, string name)
        => GetElement(el, name) is { ValueKind: JsonValueKind.Array } p
            ? p.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.String).Select(i => i.GetString()!).ToArray()
            : Array.Empty<string>();
}
