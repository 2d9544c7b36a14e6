using System.Text.Json;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>
/// The Copilot's own settings, kept in copilot-settings.json under the data root. A patch changes
/// only the fields it carries; an endpoint must pass <see cref="EndpointValidator"/> and is stored
/// in its normalized form. Status and Detected are live values and are never stored.
/// </summary>
public sealed class CopilotSettingsStore
{
    public const string FileName = "copilot-settings.json";

    private readonly string _file;
    private readonly object _gate = new();
    private CopilotSettings _current;

    public CopilotSettingsStore(string root)
    {
        _file = Path.Combine(root, FileName);
        _current = Load();
    }

    public CopilotSettings Current { get { lock (_gate) return _current; } }

    public CopilotSettings Apply(CopilotSettingsPatch patch)
    {
        lock (_gate)
        {
            // Changes are built on a copy and assigned only at the end, so a refused endpoint
            // leaves the current settings as they were.
            var next = _current;
            if (patch.LocalEndpoint is not null)
            {
                // A blank endpoint clears the stored value without validation; a null one leaves
                // it unchanged.
                if (patch.LocalEndpoint.Trim().Length == 0) next = next with { LocalEndpoint = null };
                else
                {
                    var v = EndpointValidator.Validate(patch.LocalEndpoint);
                    if (!v.Ok) throw RpcException.InvalidParams("The model endpoint was refused: " + v.Error);
                    next = next with { LocalEndpoint = v.Normalized };
                }
            }
            if (patch.Model is not null) next = next with { Model = patch.Model.Trim().Length == 0 ? null : patch.Model.Trim() };
            if (patch.Enabled is { } enabled) next = next with { Enabled = enabled };
            if (patch.UseLocalLlm is { } useLlm) next = next with { UseLocalLlm = useLlm };
            if (patch.Streaming is { } streaming) next = next with { Streaming = streaming };
            if (patch.RememberSessions is { } remember) next = next with { RememberSessions = remember };
            // Live fields are cleared before storing, so they never reach the file.
            _current = next with { Status = null, Detected = null };
            // A failed save is only logged, so the new settings still take effect in memory and
            // are returned.
            Save(_current);
            return _current;
        }
    }

    private CopilotSettings Load()
    {
        try
        {
            if (File.Exists(_file))
                return (JsonSerializer.Deserialize<CopilotSettings>(File.ReadAllText(_file), RpcJson.Options) ?? new())
                    with { Status = null, Detected = null };
        }
        catch (Exception ex) { Log.Warn("Copilot settings could not be read, using defaults: " + ex.Message); }
        return new CopilotSettings();
    }

    private void Save(CopilotSettings s)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // Writing to a temporary file and moving it over the old one means a failed write
            // leaves the previous file whole.
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(s, RpcJson.Options));
            File.Move(tmp, _file, overwrite: true);
        }
        catch (Exception ex) { Log.Warn("Copilot settings could not be saved: " + ex.Message); }
    }
}
