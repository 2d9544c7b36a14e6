using System.Globalization;
using System.Text.RegularExpressions;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Insights.Profiles;

/// <summary>A change to one of the built-in profiles. They have no file of their own — their shape is part of the app — but they can be switched off or given a schedule, which is stored here rather than on the (app-owned) profile.</summary>
public sealed record BuiltInOverride
{
    /// <summary>When the profile runs automatically. <c>null</c> means never (and is the default).</summary>
    public ProfileSchedule? Schedule { get; init; }

    /// <summary>Overrides on <see cref="ProfileStep.Enabled"/>, keyed by step id. Steps not listed keep the built-in value.</summary>
    public Dictionary<string, bool>? EnabledSteps { get; init; }

    public DateTime? LastRunUtc { get; init; }
    public EstimatedImpact? EstimatedImpact { get; init; }
}

/// <summary>
/// Stores Cleanup Profiles as JSON files in a profiles directory: one file per user profile,
/// plus <c>_overrides.json</c> holding the built-ins' schedules, enabled-step changes and last runs.
/// Files that are not profiles are skipped, and all reads and writes go through one lock.
/// </summary>
public sealed class ProfileStore
{
    private static readonly Regex IdPattern = new("^[a-z0-9][a-z0-9-]{1,63}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private readonly string _dir;
    private readonly string _overridesFile;
    private readonly object _gate = new();

    public ProfileStore(string profilesDirectory)
    {
        _dir = profilesDirectory;
        _overridesFile = Path.Combine(_dir, "_overrides.json");
        try { Directory.CreateDirectory(_dir); }
        catch (Exception ex) { Log.Warn("Profiles directory could not be created: " + ex.Message); }
    }

    public IReadOnlyList<Profile> List()
    {
        // The lock covers the whole read, so a concurrent Save or Delete cannot interleave with
        // the listing.
        lock (_gate)
        {
            var overrides = LoadOverrides();
            var result = new List<Profile>();
            foreach (var builtIn in BuiltInProfiles.All())
                result.Add(overrides.TryGetValue(builtIn.Id, out var o) ? Apply(builtIn, o) : builtIn);
            // Built-ins come first in their fixed order, then custom profiles sorted by name,
            // ignoring case.
            foreach (var custom in LoadCustoms().OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
                result.Add(custom);
            return result;
        }
    }

    /// <summary>
    /// This goes through the full List, so built-ins come out with their overrides applied, and a
    /// matching id is found regardless of case.
    /// </summary>
    public Profile? Get(string id) => List().FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    public Profile Require(string id) => Get(id) ?? throw RpcException.NotFound($"Profile \"{id}\"");

    /// <summary>
    /// Creates a new user profile (an empty <see cref="Profile.Id"/> is derived from the
    /// name) or replaces an existing one. Saving a built-in id stores its customisation as an
    /// override (schedule + enabled steps) and returns the effective built-in.
    /// </summary>
    public Profile Save(Profile incoming)
    {
        if (incoming is null) throw RpcException.InvalidParams("A profile is required.");

        // A blank id is derived from the name, and a supplied id is trimmed and lower-cased.
        // Either way, a custom profile's file name matches its id.
        var id = string.IsNullOrWhiteSpace(incoming.Id) ? Slug(incoming.Name) : incoming.Id.Trim().ToLowerInvariant();
        if (!IdPattern.IsMatch(id)) throw RpcException.InvalidParams("Profile ids use lower-case letters, digits and dashes (2–64 characters).");
        // The pattern already requires a letter or digit first, so this check only words the error
        // for a leading underscore. Underscore names are kept for store files such as the
        // overrides file.
        if (id.StartsWith('_')) throw RpcException.InvalidParams("Profile ids cannot start with an underscore.");

        ValidateSchedule(incoming.Schedule);

        lock (_gate)
        {
            if (BuiltInProfiles.IsBuiltIn(id))
            {
                // Only schedule and enabled-step changes are persisted for built-ins.
                var builtIn = BuiltInProfiles.All().First(p => p.Id == id);
                var overrides = LoadOverrides();
                overrides.TryGetValue(id, out var existing);
                // Only the step ids the built-in actually has are kept — anything else in the
                // request is silently ignored.
                var enabled = new Dictionary<string, bool>(StringComparer.Ordinal);
                foreach (var step in incoming.Steps)
                    if (builtIn.Steps.Any(s => s.Id == step.Id)) enabled[step.Id] = step.Enabled;
                var o = new BuiltInOverride
                {
                    Schedule = incoming.Schedule ?? existing?.Schedule,
                    EnabledSteps = enabled.Count > 0 ? enabled : existing?.EnabledSteps,
                    LastRunUtc = existing?.LastRunUtc ?? incoming.LastRunUtc,
                    EstimatedImpact = existing?.EstimatedImpact,
                };
                overrides[id] = o;
                SaveOverrides(overrides);
                return Apply(builtIn, o);
            }

            if (string.IsNullOrWhiteSpace(incoming.Name)) throw RpcException.InvalidParams("A profile needs a name.");
            if (incoming.Name.Length > 80) throw RpcException.InvalidParams("Profile names are limited to 80 characters.");
            if (incoming.Steps.Count == 0) throw RpcException.InvalidParams("A profile needs at least one step.");
            if (incoming.Steps.Count > 32) throw RpcException.InvalidParams("A profile can have at most 32 steps.");

            var seenStepIds = new HashSet<string>(StringComparer.Ordinal);
            var steps = new List<ProfileStep>();
            foreach (var raw in incoming.Steps)
            {
                // Blank step ids become kind plus position, e.g. the third step of kind Clean
                // becomes "clean-3". The duplicate check below still rejects one that clashes with
                // an explicit id.
                var stepId = string.IsNullOrWhiteSpace(raw.Id) ? $"{raw.Kind.ToString().ToLowerInvariant()}-{steps.Count + 1}" : raw.Id.Trim();
                if (stepId.Length > 64) throw RpcException.InvalidParams($"Step id \"{stepId}\" is too long (64 characters max).");
                if (!seenStepIds.Add(stepId)) throw RpcException.InvalidParams($"Step id \"{stepId}\" is used twice; step ids must be unique within a profile.");
                var step = raw with
                {
                    Id = stepId,
                    Label = string.IsNullOrWhiteSpace(raw.Label) ? DefaultLabel(raw.Kind) : raw.Label.Trim(),
                };
                StepParams.Validate(step);
                steps.Add(step);
            }

            // Last run and impact are taken from the stored file when the request leaves them
            // null, so an edit does not wipe run history.
            var existingProfile = LoadCustom(id);
            var toStore = incoming with
            {
                Id = id,
                Name = incoming.Name.Trim(),
                Description = incoming.Description?.Trim() ?? "",
                Icon = string.IsNullOrWhiteSpace(incoming.Icon) ? "sparkles" : incoming.Icon.Trim(),
                BuiltIn = false,
                Steps = steps,
                LastRunUtc = incoming.LastRunUtc ?? existingProfile?.LastRunUtc,
                EstimatedImpact = incoming.EstimatedImpact ?? existingProfile?.EstimatedImpact,
            };
            JsonFile.Write(PathFor(id), toStore);
            return toStore;
        }
    }

    /// <summary>Removes a user profile. Built-in profiles can't be deleted — disable their steps instead.</summary>
    public Profile Delete(string id)
    {
        // This check comes before the lock and the file lookup, so a built-in id never reaches the
        // file path.
        if (BuiltInProfiles.IsBuiltIn(id)) throw RpcException.InvalidParams("Built-in profiles cannot be deleted. You can disable their steps or remove their schedule instead.");
        lock (_gate)
        {
            var profile = LoadCustom(id) ?? throw RpcException.NotFound($"Profile \"{id}\"");
            File.Delete(PathFor(id));
            return profile;
        }
    }

    /// <summary>Sets the automatic-run schedule (null clears it) without touching anything else.</summary>
    public Profile SetSchedule(string id, ProfileSchedule? schedule)
    {
        ValidateSchedule(schedule);
        lock (_gate)
        {
            if (BuiltInProfiles.IsBuiltIn(id))
            {
                var overrides = LoadOverrides();
                overrides.TryGetValue(id, out var existing);
                var updated = (existing ?? new BuiltInOverride()) with { Schedule = schedule };
                overrides[id] = updated;
                SaveOverrides(overrides);
                return Apply(BuiltInProfiles.All().First(p => p.Id == id), updated);
            }
            var profile = LoadCustom(id) ?? throw RpcException.NotFound($"Profile \"{id}\"");
            var saved = profile with { Schedule = schedule };
            JsonFile.Write(PathFor(id), saved);
            return saved;
        }
    }

    /// <summary>Records the outcome of a run (last run + what it did). No-op when the profile no longer exists.</summary>
    public void RecordRun(string id, DateTime utc, long bytes, double minutes)
    {
        lock (_gate)
        {
            try
            {
                // Minutes are rounded to one decimal, e.g. 2.46 becomes 2.5.
                var impact = new EstimatedImpact(bytes, Math.Round(minutes, 1));
                if (BuiltInProfiles.IsBuiltIn(id))
                {
                    var overrides = LoadOverrides();
                    overrides.TryGetValue(id, out var existing);
                    overrides[id] = (existing ?? new BuiltInOverride()) with { LastRunUtc = utc, EstimatedImpact = impact };
                    SaveOverrides(overrides);
                    return;
                }
                var profile = LoadCustom(id);
                // Runs of profiles deleted meanwhile are dropped and no file is recreated.
                if (profile is null) return;
                JsonFile.Write(PathFor(id), profile with { LastRunUtc = utc, EstimatedImpact = impact });
            }
            catch (Exception ex) { Log.Warn($"Run history for profile {id} could not be saved: {ex.Message}"); }
        }
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>The built-in's steps with its enabled-step overrides applied (overrides for unknown ids are ignored).</summary>
    private static Profile Apply(Profile builtIn, BuiltInOverride o)
    {
        var steps = builtIn.Steps;
        // With no overrides, the built-in's own step array is returned unchanged.
        if (o.EnabledSteps is { Count: > 0 })
            steps = builtIn.Steps.Select(s => o.EnabledSteps.TryGetValue(s.Id, out var e) ? s with { Enabled = e } : s).ToArray();
        return builtIn with { Steps = steps, Schedule = o.Schedule, LastRunUtc = o.LastRunUtc, EstimatedImpact = o.EstimatedImpact };
    }

    public static void ValidateSchedule(ProfileSchedule? s)
    {
        if (s is null) return;
        if (s.Frequency is ScheduleFrequency.Daily or ScheduleFrequency.Weekly or ScheduleFrequency.Monthly)
        {
            if (!TryParseTime(s.Time, out _)) throw RpcException.InvalidParams("Schedule time must be \"HH:mm\" (24-hour).");
            // The "is null or < 0 or > 6" pattern applies to DayOfWeek alone, so a missing day
            // fails the check as well as an out-of-range one.
            if (s.Frequency == ScheduleFrequency.Weekly && s.DayOfWeek is null or < 0 or > 6) throw RpcException.InvalidParams("Weekly schedules need a day of week (0 = Sunday … 6 = Saturday).");
            if (s.Frequency == ScheduleFrequency.Monthly && s.DayOfMonth is null or < 1 or > 31) throw RpcException.InvalidParams("Monthly schedules need a day of month between 1 and 31.");
        }
    }

    /// <summary>Parses "HH:mm" (or "h:mm") into <paramref name="value"/>, the time of day. Returns <c>false</c> for anything that isn't a valid 00:00–23:59 time.</summary>
    public static bool TryParseTime(string? time, out TimeSpan value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(time)) return false;
        // The "hh" format reads hour digits only up to 23, and the one-day cap also turns away
        // anything that would land at 24:00 or later. For example, "7:05" parses to 07:05.
        return TimeSpan.TryParseExact(time.Trim(), ["hh\\:mm", "h\\:mm"], CultureInfo.InvariantCulture, out value) && value < TimeSpan.FromDays(1);
    }

    private static string DefaultLabel(ProfileStepKind kind) => kind switch
    {
        ProfileStepKind.Clean => "Clean junk",
        ProfileStepKind.Duplicates => "Remove duplicates",
        ProfileStepKind.Startup => "Apply startup suggestions",
        ProfileStepKind.Debloat => "Debloat",
        ProfileStepKind.Optimize => "Optimize drives",
        ProfileStepKind.Gaming => "Gaming boost",
        ProfileStepKind.RestorePoint => "Create a restore point",
        ProfileStepKind.LargeFiles => "Flag large files",
        ProfileStepKind.AutoBeast => "Run AutoBeast",
        _ => kind.ToString(),
    };

    private static string Slug(string? name)
    {
        var s = (name ?? "").Trim().ToLowerInvariant();
        s = Regex.Replace(s, "[^a-z0-9]+", "-").Trim('-');
        // Names with fewer than two usable characters fall back to a timestamped id, e.g.
        // "profile-20240101120000". Two saves in the same second would get the same id and
        // overwrite each other.
        if (s.Length < 2) s = "profile-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        // Cutting at 64 and then trimming a trailing dash keeps the id within the pattern's
        // 64-character limit.
        return s.Length <= 64 ? s : s[..64].TrimEnd('-');
    }

    private string PathFor(string id) => Path.Combine(_dir, id + ".json");

    private Profile? LoadCustom(string id)
    {
        // Checking against the id pattern before building a path keeps ids containing separators
        // or dots from reaching the file system.
        if (!IdPattern.IsMatch(id ?? "")) return null;
        var p = JsonFile.Read<Profile>(PathFor(id));
        // A file without the profile shape (no name or no steps) must not materialise as a broken profile.
        return p is not null && IsProfile(p) ? p with { Id = id, BuiltIn = false } : null;
    }

    /// <summary>True when the raw file content has the profile shape (a name and a step list).</summary>
    private static bool IsProfile(Profile p) => !string.IsNullOrWhiteSpace(p.Name) && p.Steps is not null;

    private IEnumerable<Profile> LoadCustoms()
    {
        IEnumerable<string> files;
        try { files = Directory.EnumerateFiles(_dir, "*.json"); }
        catch { yield break; }

        foreach (var file in files)
        {
            var id = Path.GetFileNameWithoutExtension(file);
            // This skips the overrides file and anything else starting with an underscore, any
            // file named after a built-in, and names that are not valid ids. A stray file
            // therefore cannot hide or shadow a built-in.
            if (id.StartsWith('_') || BuiltInProfiles.IsBuiltIn(id) || !IdPattern.IsMatch(id)) continue;
            var p = JsonFile.Read<Profile>(file);
            if (p is null) continue;
            // Only real profiles (name + steps) are shown; never write to someone's file here.
            if (!IsProfile(p)) { Log.Debug($"Profiles: {Path.GetFileName(file)} is not a profile (no name); ignored."); continue; }
            yield return p with { Id = id, BuiltIn = false };
        }
    }

    private Dictionary<string, BuiltInOverride> LoadOverrides()
    {
        var loaded = JsonFile.Read<Dictionary<string, BuiltInOverride>>(_overridesFile);
        // Overrides are matched case-insensitively, and a missing or unreadable file yields an
        // empty set.
        return loaded is null
            ? new Dictionary<string, BuiltInOverride>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, BuiltInOverride>(loaded, StringComparer.OrdinalIgnoreCase);
    }

    private void SaveOverrides(Dictionary<string, BuiltInOverride> overrides) => JsonFile.Write(_overridesFile, overrides);
}
