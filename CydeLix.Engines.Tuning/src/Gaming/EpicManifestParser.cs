using System.Text.Json;

namespace CydeLix.Engines.Tuning.Gaming;

/// <summary>The parts of an Epic Games Launcher *.item manifest the detector uses.</summary>
public sealed record EpicManifest(
    string DisplayName,
    string InstallLocation,
    string? LaunchExecutable,
    long InstallSize,
    bool IsIncomplete,
    bool IsApplication);

/// <summary>Reads an Epic *.item manifest (JSON).</summary>
public static class EpicManifestParser
{
    /// <summary>The manifest, or null when it names no game or no install folder.</summary>
    public static EpicManifest? Parse(string json)
    {
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true });
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return null;
        var name = Str(root, "DisplayName");
        var location = Str(root, "InstallLocation");
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(location)) return null;
        var exe = Str(root, "LaunchExecutable");
        long size = root.TryGetProperty("InstallSize", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt64(out var n) ? n : 0;
        return new EpicManifest(
            name.Trim(),
            VdfParser.NormalizePath(location),
            string.IsNullOrWhiteSpace(exe) ? null : exe.Trim(),
            size,
            Bool(root, "bIsIncompleteInstall") ?? false,
            // Older manifests carry no flag; they describe applications.
            Bool(root, "bIsApplication") ?? true);
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool? Bool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
}
