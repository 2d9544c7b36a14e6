/*
 * Keeps user preferences in an immutable record with defaults, plus a Sanitized step that clamps
 * ranges, falls back to the default accent when the color is malformed, and forces Telemetry off.
 * SettingsStore loads the record from a JSON file when it is built, serves it through Current, and
 * replaces it through Patch (JSON properties merged by name) or Update (a function over the
 * record). Both sanitize, swap and save the new value under one lock, then raise Changed after the
 * lock is released.
 */
using System.Text.Json;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Core.Settings;

public sealed record AppSettings
{
    public ThemeMode Theme { get; init; } = ThemeMode.Dark;
    public string Accent { get; init; } = "#8F7BFF";
    public UiDensity Density { get; init; } = UiDensity.Comfortable;
    public MotionMode Motion { get; init; } = MotionMode.Full;
    public RenderQuality RenderQuality { get; init; } = RenderQuality.Balanced;
    public double FontScale { get; init; } = 1.0;            // 0.85 - 1.6
    public ColorBlindMode ColorBlindMode { get; init; } = ColorBlindMode.None;

    public SafetyTier SafetyTier { get; init; } = SafetyTier.Balanced;
    public bool QuarantineByDefault { get; init; } = true;
    public int QuarantineRetentionDays { get; init; } = 30;  // 1 - 365
    public bool AutoRestorePoint { get; init; } = true;

    public bool MinimizeToTray { get; init; } = true;
    public bool StartWithWindows { get; init; }
    public bool StartMinimized { get; init; }
    public bool EfficiencyMode { get; init; } = true;

    public ExperienceLevel ExperienceLevel { get; init; } = ExperienceLevel.Balanced;

    public DateTime? IgnoreGuideCompletedUtc { get; init; }

    public bool IgnoreGuideDismissed { get; init; }

    public bool UpdatesEnabled { get; init; } = true;
    public bool UpdatesAutoInstall { get; init; } = true;
    public bool ContextMenuIntegration { get; init; } = true;
    public bool ShowTour { get; init; } = true;

    public int MonitorIntervalMs { get; init; } = 1000;      // 250..5000
    public bool Telemetry { get; init; }                      // always forced off by Sanitized
    public string Language { get; init; } = "en";

    public AppSettings Sanitized()
    {
        // Out-of-range values are clamped, not rejected: FontScale 2.0 becomes 1.6 and a retention
        // of 0 days becomes 1.
        return this with
        {
            FontScale = Math.Clamp(FontScale, 0.85, 1.6),
            QuarantineRetentionDays = Math.Clamp(QuarantineRetentionDays, 1, 365),
            MonitorIntervalMs = Math.Clamp(MonitorIntervalMs, 250, 5000),
            Accent = IsHexColor(Accent) ? Accent : "#8F7BFF",
            Telemetry = false
        };
    }

    /// <summary>
    /// Accepts '#' plus 6 or 8 hex digits, such as "#8F7BFF" or "#8F7BFF80"; "#FFF" has length 4,
    /// fails, and Sanitized falls back to the default accent.
    /// </summary>
    private static bool IsHexColor(string s) => (s.Length is 7 or 9) && s[0] == '#' && s.Skip(1).All(char.IsAsciiHexDigit);
}

/// <summary>Single source of truth for app settings, persisted to one file.</summary>
public sealed class SettingsStore
{
    private readonly string _path;
    private readonly object _gate = new();
    /// <summary>
    /// Read and replaced only under _gate; since the record is immutable, a value returned by
    /// Current never changes afterward.
    /// </summary>
    private AppSettings _current;

    public event Action<AppSettings>? Changed;

    public SettingsStore(string path)
    {
        _path = path;
        _current = Load();
    }

    public AppSettings Current { get { lock (_gate) return _current; } }

    /// <summary>Applies a partial patch ({camelCaseName: value}) on top of the current settings.</summary>
    public AppSettings Patch(JsonElement patch)
    {
        AppSettings next;
        lock (_gate)
        {
            // Merges by round-tripping: the current settings become a mutable JSON object, patch
            // keys overwrite its entries, and the object is deserialized back. A patch that is not
            // an object changes nothing but is still sanitized and saved.
            var node = JsonSerializer.SerializeToNode(_current, RpcJson.Options)!.AsObject();
            if (patch.ValueKind == JsonValueKind.Object)
                foreach (var prop in patch.EnumerateObject())
                    node[ToCamel(prop.Name)] = JsonSerializer.SerializeToNode(prop.Value, RpcJson.Options);
            // A null result keeps the current settings; if deserialization throws, the exception
            // leaves the method and _current is unchanged.
            next = (JsonSerializer.Deserialize<AppSettings>(node, RpcJson.Options) ?? _current).Sanitized();
            _current = next;
            Save(next);
        }
        // Runs outside the lock, so slow handlers don't block other readers or writers; by the
        // time a handler runs, Current may already hold a newer value.
        Changed?.Invoke(next);
        return next;
    }

    public AppSettings Update(Func<AppSettings, AppSettings> mutate)
    {
        AppSettings next;
        lock (_gate)
        {
            next = mutate(_current).Sanitized();
            _current = next;
            Save(next);
        }
        Changed?.Invoke(next);
        return next;
    }

    private AppSettings Load()
    {
        try
        {
            // A missing file yields defaults, which are not written to disk until the first
            // change.
            if (File.Exists(_path))
                return (JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), RpcJson.Options) ?? new AppSettings()).Sanitized();
        }
        catch (Exception ex) { Log.Warn($"Settings could not be read, using defaults: {ex.Message}"); }
        return new AppSettings();
    }

    private void Save(AppSettings s)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a temporary file and then moving it over the target means an interrupted
            // write leaves the previous file in place. Failures are only logged, so memory can
            // then differ from disk.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(s, new JsonSerializerOptions(RpcJson.Options) { WriteIndented = true }));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) { Log.Error("Settings could not be saved", ex); }
    }

    /// <summary>
    /// Lowers only the first character: "Theme" becomes "theme" and "UIDensity" becomes
    /// "uIDensity".
    /// </summary>
    private static string ToCamel(string name)
        => name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name[1..];
}
