/*
 * Defines the nine built-in Power Profiles as id constants, and builds a fresh set of profile
 * objects on each request. `Ids` repeats the profile ids so that `IsBuiltIn` can check a name
 * without building any profiles. `All` builds one `Profile` per id, in the same order as `Ids`,
 * and marks each one `BuiltIn`. Each step is made by `Step`, which passes its typed parameter
 * object through `StepParams.ToElement` before storing it. The four AutoBeast profiles each hold a
 * single step that names an AutoBeast run profile by string.
 */
using System.Collections.Generic;
using System.Linq;

namespace CydeLix.Engines.Insights.Profiles;

/// <summary>Built-in Power Profiles: ordinary data, so users can duplicate them.</summary>
public static class BuiltInProfiles
{
    /// <summary>
    /// Profile ids, each used once as `Id` in `All` and once in `Ids`. Since `IsBuiltIn` matches
    /// against these strings, renaming one changes which names count as built-in.
    /// </summary>
    public const string DailyClean = "daily-clean";
    public const string DeepClean = "deep-clean";
    public const string GamingBoost = "gaming-boost";
    public const string CreatorMode = "creator-mode";
    public const string MinimalFootprint = "minimal-footprint";
    public const string AutoBeastDailyLight = "autobeast-daily-light";
    public const string AutoBeastWeeklyDeep = "autobeast-weekly-deep";
    public const string AutoBeastSpaceEmergency = "autobeast-space-emergency";
    public const string AutoBeastGamingClean = "autobeast-gaming-clean";

    /// <summary>AutoBeast run profiles that the built-in AutoBeast profiles run.</summary>
    public const string AutoBeastDailyLightRunProfile = "daily-light";

    /// <summary>
    /// Run-profile names carried in `AutoBeastStepParams.ProfileId`, separate from the profile ids
    /// above. They are not in `Ids`, so `IsBuiltIn("daily-light")` is false while
    /// `IsBuiltIn("autobeast-daily-light")` is true.
    /// </summary>
    public const string AutoBeastWeeklyDeepRunProfile = "weekly-deep";
    public const string AutoBeastSpaceEmergencyRunProfile = "space-emergency";
    public const string AutoBeastGamingCleanRunProfile = "gaming-clean";

    /// <summary>The gaming boost flavour the built-in gaming profile starts.</summary>
    public const string BalancedGameProfileId = "balanced";

    /// <summary>
    /// Kept by hand in step with `All`: a profile added there but not here is built with `BuiltIn =
    /// true` yet fails `IsBuiltIn`. The order here matches the order in which `All` returns the
    /// profiles.
    /// </summary>
    public static readonly IReadOnlyList<string> Ids =
    [
        DailyClean,
        DeepClean,
        GamingBoost,
        CreatorMode,
        MinimalFootprint,
        AutoBeastDailyLight,
        AutoBeastWeeklyDeep,
        AutoBeastSpaceEmergency,
        AutoBeastGamingClean
    ];

    /// <summary>
    /// Scans the nine ids with `Enumerable.Contains` and an ordinal, case-insensitive comparer, so
    /// "Deep-Clean" and "DEEP-CLEAN" both match `DeepClean`. No culture rules apply, and
    /// surrounding whitespace is not trimmed, so " deep-clean" does not match.
    /// </summary>
    public static bool IsBuiltIn(string id) => Ids.Contains(id, System.StringComparer.OrdinalIgnoreCase);

    /// <summary>The built-in definitions. Every call returns fresh objects, so callers may mutate them.</summary>
    public static IReadOnlyList<Profile> All()
    {
        // Builds a new list and new profiles and steps on every call, running
        // `StepParams.ToElement` once per step (17 steps in all), so a mutated copy never reaches
        // later callers. Step ids only need to be unique within one profile: "restore-point" and
        // "autobeast" recur across profiles.
        return
        [
            new Profile
            {
                // The three cleaning profiles set `MaxRisk`/`MinConfidence` to "safe"/70 here,
                // "low"/60 in Deep clean and "medium"/50 in Minimal footprint. Every Clean step
                // sets `CreateRestorePoint` to false. Deep clean and Minimal footprint instead put
                // a separate `RestorePoint` step first, so one restore point covers all their
                // later steps. The Gaming boost shader step is the only Clean step with
                // `Quarantine` set to false and no `MaxRisk`. Creator mode is the only one that
                // narrows by `ExcludeGroups` and `OlderThanDays` (30). The size thresholds are
                // binary multiples: Deep clean's duplicate scan ignores files under 1_048_576
                // bytes (1 MiB) and flags large files from 1_073_741_824 bytes (1 GiB) older than
                // 180 days. Creator mode flags from 536_870_912 bytes (512 MiB) older than 90
                // days, and both large-file steps return at most 50 entries. The duplicate roots
                // are brace tokens, not literal paths.
                Id = DailyClean,
                Name = "Daily clean",
                BuiltIn = true,
                Icon = "sparkles",
                Description = "Safe junk only: temp files, caches that regenerate, error reports and the recycle bin. Quick enough to run every day.",
                Steps =
                [
                    Step("clean-safe", ProfileStepKind.Clean, "Clean safe junk and empty the recycle bin",
                        new CleanStepParams
                        {
                            MaxRisk = "safe",
                            Groups = ["recycleBin"],
                            MinConfidence = 70,
                            Quarantine = true,
                            CreateRestorePoint = false
                        })
                ]
            },
            new Profile
            {
                Id = DeepClean,
                Name = "Deep clean",
                BuiltIn = true,
                Icon = "layers",
                Description = "Every balanced cleaner category, duplicate files in Downloads and Pictures (keeps the newest copy), a large-file review and an SSD TRIM pass.",
                Steps =
                [
                    Step("restore-point", ProfileStepKind.RestorePoint, "Create a restore point",
                        new RestorePointStepParams { Description = "CydeLix deep clean" }),
                    Step("clean-balanced", ProfileStepKind.Clean, "Clean all balanced categories",
                        new CleanStepParams
                        {
                            MaxRisk = "low",
                            Groups = ["recycleBin"],
                            MinConfidence = 60,
                            Quarantine = true,
                            CreateRestorePoint = false
                        }),
                    Step("duplicates", ProfileStepKind.Duplicates, "Remove duplicates in Downloads and Pictures",
                        new DuplicatesStepParams
                        {
                            Roots = ["{downloads}", "{pictures}"],
                            Keep = "newest",
                            Quarantine = true,
                            MinBytes = 1_048_576
                        }),
                    Step("large-files", ProfileStepKind.LargeFiles, "Flag large files for review",
                        new LargeFilesStepParams { MinBytes = 1_073_741_824, OlderThanDays = 180, Limit = 50 }),
                    Step("trim", ProfileStepKind.Optimize, "TRIM solid-state drives",
                        new OptimizeStepParams { Mode = "trim" })
                ]
            },
            new Profile
            {
                Id = GamingBoost,
                Name = "Gaming boost",
                BuiltIn = true,
                Icon = "gamepad-2",
                Description = "Refreshes shader caches so they rebuild cleanly, then starts the Balanced gaming boost: cloud sync and updaters paused, high-performance power plan, the game above normal priority. Notifications and chat apps stay on.",
                Steps =
                [
                    Step("shader-refresh", ProfileStepKind.Clean, "Refresh shader caches",
                        new CleanStepParams
                        {
                            Groups = ["gaming"],
                            Quarantine = false,
                            CreateRestorePoint = false
                        }),
                    Step("boost", ProfileStepKind.Gaming, "Start gaming boost",
                        new GamingStepParams { ProfileId = BalancedGameProfileId })
                ]
            },
            new Profile
            {
                Id = CreatorMode,
                Name = "Creator mode",
                BuiltIn = true,
                Icon = "palette",
                Description = "Keeps caches that creative apps rely on, cleans only system junk older than a month, and flags big old project files you may want to archive.",
                Steps =
                [
                    Step("clean-system", ProfileStepKind.Clean, "Clean system junk, keep app caches",
                        new CleanStepParams
                        {
                            MaxRisk = "safe",
                            ExcludeGroups = ["apps", "browsers", "gaming"],
                            MinConfidence = 80,
                            OlderThanDays = 30,
                            Quarantine = true,
                            CreateRestorePoint = false
                        }),
                    Step("archive-review", ProfileStepKind.LargeFiles, "Flag old project files to archive",
                        new LargeFilesStepParams { MinBytes = 536_870_912, OlderThanDays = 90, Limit = 50 })
                ]
            },
            new Profile
            {
                Id = MinimalFootprint,
                Name = "Minimal footprint",
                BuiltIn = true,
                Icon = "minimize-2",
                Description = "The most thorough pass: aggressive cleaning, the conservative debloat set and every high-confidence startup suggestion. A restore point comes first.",
                Steps =
                [
                    Step("restore-point", ProfileStepKind.RestorePoint, "Create a restore point",
                        new RestorePointStepParams { Description = "CydeLix minimal footprint" }),
                    Step("clean-aggressive", ProfileStepKind.Clean, "Aggressive clean",
                        new CleanStepParams
                        {
                            MaxRisk = "medium",
                            Groups = ["recycleBin"],
                            MinConfidence = 50,
                            Quarantine = true,
                            CreateRestorePoint = false
                        }),
                    Step("debloat", ProfileStepKind.Debloat, "Apply the conservative debloat set",
                        new DebloatStepParams { Tier = "conservative", CreateRestorePoint = false }),
                    Step("startup", ProfileStepKind.Startup, "Apply startup suggestions",
                        new StartupStepParams { ApplySuggestions = true, MinConfidence = 70 })
                ]
            },

            // ─────────────── AutoBeast profiles ───────────────
            new Profile
            {
                Id = AutoBeastDailyLight,
                Name = "AutoBeast: Daily light",
                BuiltIn = true,
                Icon = "sun",
                Description = "A quick, conservative AutoBeast pass: regenerating caches, temporary files, error reports and the Recycle Bin. Everything goes to the vault first, so it is safe to run every day.",
                Steps =
                [
                    Step("autobeast", ProfileStepKind.AutoBeast, "Run AutoBeast Daily light",
                        new AutoBeastStepParams { ProfileId = AutoBeastDailyLightRunProfile })
                ]
            },
            new Profile
            {
                Id = AutoBeastWeeklyDeep,
                Name = "AutoBeast: Weekly deep",
                BuiltIn = true,
                Icon = "layers",
                Description = "The balanced AutoBeast pass: component store cleanup, update caches, Delivery Optimization and orphaned app data on top of the daily set. Takes a few minutes; files go to the vault and every step can be undone.",
                Steps =
                [
                    Step("autobeast", ProfileStepKind.AutoBeast, "Run AutoBeast Weekly deep",
                        new AutoBeastStepParams { ProfileId = AutoBeastWeeklyDeepRunProfile })
                ]
            },
            new Profile
            {
                Id = AutoBeastSpaceEmergency,
                Name = "AutoBeast: Space emergency",
                BuiltIn = true,
                Icon = "siren",
                Description = "Every automatic AutoBeast vector at full aggressiveness for when a drive is nearly full. Steps that need your confirmation (Windows.old, hibernation, reserved storage, shadow-storage trim, superseded drivers) are skipped when scheduled and listed for you to run from the AutoBeast page.",
                Steps =
                [
                    Step("autobeast", ProfileStepKind.AutoBeast, "Run AutoBeast Space emergency",
                        new AutoBeastStepParams { ProfileId = AutoBeastSpaceEmergencyRunProfile })
                ]
            },
            new Profile
            {
                Id = AutoBeastGamingClean,
                Name = "AutoBeast: Gaming clean",
                BuiltIn = true,
                Icon = "gamepad-2",
                Description = "Shader caches, launcher caches, browser caches and Windows crash dumps: a quick, balanced AutoBeast pass before a big download or install. Save games and captures are never touched.",
                Steps =
                [
                    Step("autobeast", ProfileStepKind.AutoBeast, "Run AutoBeast Gaming clean",
                        new AutoBeastStepParams { ProfileId = AutoBeastGamingCleanRunProfile })
                ]
            }
        ];
    }

    /// <summary>
    /// Turns a typed parameter object into the stored step form. `Params` holds what
    /// `StepParams.ToElement` returns rather than the object itself, so later readers work with
    /// that converted value. Every step starts with `Enabled` set to true. The `@` prefix is needed
    /// because `params` is a C# keyword. The parameter is nullable, though every call in `All`
    /// passes an object.
    /// </summary>
    private static ProfileStep Step(string id, ProfileStepKind kind, string label, object? @params) => new()
    {
        Id = id,
        Kind = kind,
        Label = label,
        Params = StepParams.ToElement(@params),
        Enabled = true
    };
}
