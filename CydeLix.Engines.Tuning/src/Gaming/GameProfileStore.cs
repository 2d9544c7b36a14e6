/*
 * Keeps the three built-in game profiles in a static list, and keeps the person's own profiles
 * plus edited copies of the built-ins in memory. Both come from one JSON file that is read once in
 * the constructor, after the file has been moved from its old name. List lays each override over
 * its built-in, in built-in order, and then appends the custom profiles; Get searches that merged
 * list. Save and Delete change the in-memory state under one lock and rewrite the whole file each
 * time. Read and write failures are logged rather than thrown.
 */
using System.Text.Json;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Tuning.Gaming;

/// <summary>
/// The game profile store: the three built-ins plus the profiles a person made, in one file in the
/// profiles directory. Built-ins are never deleted, and a built-in the person changed is saved as an
/// override so the built-in is still there when the profile is reset.
/// </summary>
public sealed class GameProfileStore
{
    /// <summary>The built-in ids.</summary>
    public const string CompetitiveId = "competitive";
    public const string BalancedId = "balanced";
    public const string StreamingId = "streaming";

    /// <summary>The file's current name.</summary>
    public const string FileName = "_gaming.json";

    /// <summary>The name the file had before, for the one-time move.</summary>
    public const string LegacyFileName = "gaming.json";

    /// <summary>
    /// Guards _custom and _overrides. After construction, every read and change of them, and every
    /// Persist, happens inside this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _file;
    /// <summary>
    /// Custom profiles in the order they were added. No entry ever has a built-in id: Load filters
    /// those out, and Save routes built-in ids to _overrides.
    /// </summary>
    private readonly List<GameProfile> _custom;
    /// <summary>
    /// Keyed by built-in id with the case-insensitive comparer set in Load. An entry replaces its
    /// built-in as a whole, not field by field.
    /// </summary>
    private readonly Dictionary<string, GameProfile> _overrides;

    public GameProfileStore(string profilesDirectory)
    {
        // _file has to be set before MigrateLegacyFile and Load run, because both of them read it.
        _file = Path.Combine(profilesDirectory, FileName);
        MigrateLegacyFile(profilesDirectory);
        (_custom, _overrides) = Load();
    }

    // The file moves to its new name once, so nobody has to rename anything by hand. If it cannot be
    // moved the store reads the new name as empty and the built-ins still apply.
    private void MigrateLegacyFile(string profilesDirectory)
    {
        var legacy = Path.Combine(profilesDirectory, LegacyFileName);
        try
        {
            if (!File.Exists(legacy))
            {
                return;
            }
            // With only the old file present, it becomes the new file. With both present, the new
            // file wins and the old one is set aside, replacing any earlier backup.
            if (!File.Exists(_file))
            {
                File.Move(legacy, _file);
                Log.Info("Gaming profiles moved from gaming.json to " + FileName);
            }
            else
            {
                File.Move(legacy, Path.Combine(profilesDirectory, "_gaming.legacy.bak"), true);
                Log.Info("Stale gaming.json set aside as _gaming.legacy.bak");
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Gaming profile store could not be migrated from " + LegacyFileName + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Always the new-name path, whether or not the file exists yet.
    /// </summary>
    public string FilePath => _file;

    /// <summary>The built-ins, in order.</summary>
    public static IReadOnlyList<GameProfile> BuiltIns { get; } = new[]
    {
        new GameProfile
        {
            // The suspend lists are built once, when the class is initialized. Competitive joins
            // the default and chat lists, Balanced copies the defaults, and Streaming drops every
            // default name found in StreamingKeepList, ignoring case.
            Id = CompetitiveId,
            Name = "Competitive",
            BuiltIn = true,
            Description = "Everything for frame time: pauses cloud sync, updaters and chat apps, switches to the High performance plan, runs the game at high priority, silences notifications and requests a 1 ms timer.",
            SuspendBackground = true,
            SuspendList = ProcessGuard.DefaultSuspendList.Concat(ProcessGuard.ChatFreeList).ToArray(),
            SetPriority = true,
            GamePriority = ProcessPriority.High,
            PowerPlan = PowerPlanChoice.HighPerformance,
            DisableNotifications = true,
            ClearStandbyMemory = true,
            GpuPreference = GpuPreferenceChoice.HighPerformance,
            TimerResolution = true,
        },
        new GameProfile
        {
            Id = BalancedId,
            Name = "Balanced",
            BuiltIn = true,
            Description = "Pauses cloud sync and updaters only, moves from Balanced to High performance and runs the game slightly above normal priority. Notifications stay on.",
            SuspendBackground = true,
            SuspendList = ProcessGuard.DefaultSuspendList.ToArray(),
            SetPriority = true,
            GamePriority = ProcessPriority.AboveNormal,
            PowerPlan = PowerPlanChoice.HighPerformance,
            DisableNotifications = false,
            ClearStandbyMemory = false,
            GpuPreference = GpuPreferenceChoice.Keep,
            TimerResolution = false,
        },
        new GameProfile
        {
            Id = StreamingId,
            Name = "Streaming",
            BuiltIn = true,
            Description = "Keeps Discord and OBS running, pauses cloud sync and updaters, switches to High performance. The game runs above normal so capture keeps its share of the CPU.",
            SuspendBackground = true,
            SuspendList = ProcessGuard.DefaultSuspendList
                .Where(name => !ProcessGuard.StreamingKeepList.Contains(name, StringComparer.OrdinalIgnoreCase)).ToArray(),
            SetPriority = true,
            GamePriority = ProcessPriority.AboveNormal,
            PowerPlan = PowerPlanChoice.HighPerformance,
            DisableNotifications = true,
            ClearStandbyMemory = false,
            GpuPreference = GpuPreferenceChoice.Keep,
            TimerResolution = false,
        },
    };

    /// <summary>
    /// Matching ignores case, so "COMPETITIVE" counts as a built-in id; a null id matches nothing
    /// and gives false.
    /// </summary>
    public static bool IsBuiltInId(string? id)
        => BuiltIns.Any(b => b.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<GameProfile> List()
    {
        lock (_gate)
        {
            // Builds a new list on every call, so callers can keep it while the store changes. The
            // profile records in it are the same instances the store holds.
            var list = new List<GameProfile>(BuiltIns.Count + _custom.Count);
            foreach (var b in BuiltIns)
            {
                // An override takes its built-in's slot, so the three built-ins always come first
                // and in their fixed order.
                list.Add(_overrides.TryGetValue(b.Id, out var ov) ? ov : b);
            }
            list.AddRange(_custom);
            return list;
        }
    }

    public GameProfile? Get(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }
        // Builds the merged list and matches the id ignoring case. Custom ids never equal built-in
        // ids, so at most one built-in can match.
        return List().FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Saves a profile. An empty id makes a new one, a built-in id saves an override, anything else
    /// replaces a custom profile of that id or adds it.
    /// </summary>
    public GameProfile Save(GameProfile input)
    {
        if (input is null)
        {
            throw RpcException.InvalidParams("A profile is required.");
        }
        var name = (input.Name ?? "").Trim();
        if (name.Length == 0)
        {
            throw RpcException.InvalidParams("The profile needs a name.");
        }
        // A name longer than 60 characters is cut to 60 instead of being rejected.
        if (name.Length > 60)
        {
            name = name[..60];
        }

        // A blank id gets a fresh one: "gp-" plus 32 hex digits is 35 characters, cut to 14, so
        // "gp-" and the first 11 digits. A given id is trimmed, and it is rejected if it is over
        // 64 characters or holds control characters.
        var id = string.IsNullOrWhiteSpace(input.Id)
            ? $"gp-{Guid.NewGuid():N}"[..14]
            : input.Id.Trim();
        if (id.Length > 64 || id.Any(char.IsControl))
        {
            throw RpcException.InvalidParams("The profile id is not valid.");
        }

        // A blank path is stored as null. Only characters Path.GetInvalidPathChars lists are
        // rejected; whether the file exists is not checked.
        var path = string.IsNullOrWhiteSpace(input.GamePath) ? null : input.GamePath.Trim();
        if (path != null && path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            throw RpcException.InvalidParams("The game path contains invalid characters.");
        }

        // The copy takes every other setting from the input. BuiltIn is worked out again from the
        // id, so the caller's flag is ignored, and a null SuspendList becomes empty before
        // ProcessGuard.SafeSuspendList filters it.
        var saved = input with
        {
            Id = id,
            Name = name,
            BuiltIn = IsBuiltInId(id),
            GamePath = path,
            SuspendList = ProcessGuard.SafeSuspendList(input.SuspendList ?? Array.Empty<string>()),
            Description = string.IsNullOrWhiteSpace(input.Description) ? null : input.Description.Trim(),
        };

        lock (_gate)
        {
            // A built-in id writes only the override; the default in BuiltIns is untouched, so
            // Delete can bring it back.
            if (saved.BuiltIn)
            {
                _overrides[id] = saved;
            }
            else
            {
                // The search ignores case, so saving "MyGame" replaces "mygame" in the same
                // position, and the stored id takes the new casing.
                var index = _custom.FindIndex(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    _custom[index] = saved;
                }
                else
                {
                    _custom.Add(saved);
                }
            }
            // Persist runs inside the lock so file writes happen one at a time and always show the
            // state just changed. If the write fails, the profile is still returned.
            Persist();
        }
        return saved;
    }

    /// <summary>Deletes a custom profile, or drops the overrides of a built-in so it reverts to its defaults.</summary>
    public bool Delete(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }
        lock (_gate)
        {
            // Both collections are tried. For a built-in id only an override can exist, so a
            // built-in with no override gives false and the file is not rewritten.
            var overridden = _overrides.Remove(id);
            var removed = _custom.RemoveAll(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) > 0;
            var changed = overridden || removed;
            if (changed)
            {
                Persist();
            }
            return changed;
        }
    }

    /// <summary>
    /// A missing file gives empty collections. On any exception it logs and returns whatever had
    /// been gathered up to then, so the built-in defaults cover the rest.
    /// </summary>
    private (List<GameProfile> Custom, Dictionary<string, GameProfile> Overrides) Load()
    {
        var custom = new List<GameProfile>();
        var overrides = new Dictionary<string, GameProfile>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(_file))
            {
                var wrapper = JsonSerializer.Deserialize<FileShape>(File.ReadAllText(_file), RpcJson.Options);
                if (wrapper?.Custom != null)
                {
                    // Custom entries with blank or built-in ids are dropped, and BuiltIn is forced
                    // to false. Duplicate custom ids are all kept, while for overrides a later
                    // entry with the same id replaces the earlier one.
                    custom.AddRange(wrapper.Custom
                        .Where(p => !string.IsNullOrWhiteSpace(p.Id) && !IsBuiltInId(p.Id))
                        .Select(p => p with { BuiltIn = false, SuspendList = ProcessGuard.SafeSuspendList(p.SuspendList ?? Array.Empty<string>()) }));
                }
                if (wrapper?.Overrides != null)
                {
                    foreach (var ov in wrapper.Overrides.Where(p => !string.IsNullOrWhiteSpace(p.Id) && IsBuiltInId(p.Id)))
                    {
                        overrides[ov.Id] = ov with { BuiltIn = true, SuspendList = ProcessGuard.SafeSuspendList(ov.SuspendList ?? Array.Empty<string>()) };
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Gaming profiles could not be read, using built-ins: " + ex.Message);
        }
        return (custom, overrides);
    }

    private void Persist()
    {
        try
        {
            // Creates the profiles directory when it is missing. The options are copied so the
            // shared RpcJson.Options is not made indented.
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var tmp = _file + ".tmp";
            var json = JsonSerializer.Serialize(new FileShape(_custom, _overrides.Values.ToList()), new JsonSerializerOptions(RpcJson.Options) { WriteIndented = true });
            // The JSON is written to a .tmp file first and then moved over the target, so the file
            // is swapped in whole, never left half written.
            File.WriteAllText(tmp, json);
            File.Move(tmp, _file, overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Error("Gaming profiles could not be saved", ex);
        }
    }

    /// <summary>
    /// The layout of the JSON file. Overrides are stored as a list and keyed by Id again when
    /// loaded.
    /// </summary>
    private sealed record FileShape(List<GameProfile> Custom, List<GameProfile> Overrides);
}
