using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CydeLix.Engines.Tuning.Copilot;
using CydeLix.Engines.Tuning.Copilot.Understanding;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

public abstract class SkillBase
{
    public abstract bool Handles(string intentId);
    public abstract Task<Draft> AnswerAsync(SkillRequest req, CancellationToken ct);

    // ---- shared helpers ------------------------------------------------

    /// <summary>Which drive an ask refers to: named letter > role > "this/that one" (last discussed) >
    /// system. When <paramref name="system"/> is false and nothing was named or remembered,
    /// returns null so the caller says "which one?" instead of silently choosing C:.</summary>
    protected static FactDrive? PickDrive(SkillRequest req, bool system = true)
    {
        var f = req.Facts;
        if (f.Drives is null || f.Drives.Length == 0) return null;
        // Drives are tried in the order they were mentioned, and the first one that resolves wins.
        foreach (var d in req.E.Drives)
        {
            if (d.Letter is not null)
            {
                var byLetter = f.DriveByLetter(d.Letter);
                if (byLetter is not null) return byLetter;
                // A letter that matches no drive is ignored unless it was filled in from context
                // rather than typed by the user.
                if (d.Raw != "context") continue; // unknown letter - not a drive at all
                // Only when every drive mention came from context does an unmatched letter end the
                // search; otherwise a later explicit mention still gets its turn.
                if (!req.E.Drives.All(x => x.Raw == "context")) continue;
                return system ? f.SystemDrive : null;
            }
            if (d.Role is not null)
            {
                var byRole = d.Role switch
                {
                    "system" => f.Drives.FirstOrDefault(x => x.IsSystem),
                    "ssd" => f.Drives.FirstOrDefault(x => x.Kind.Equals("ssd", StringComparison.OrdinalIgnoreCase)),
                    "hdd" => f.Drives.FirstOrDefault(x => x.Kind.Equals("hdd", StringComparison.OrdinalIgnoreCase)),
                    "removable" => f.Drives.FirstOrDefault(x => x.Kind.Equals("removable", StringComparison.OrdinalIgnoreCase)),
                    _ => null,
                };
                if (byRole is not null) return byRole;
            }
        }
        // Follow-ups like "clean that one" / "what's taking space there" mean the drive being analysed.
        var last = req.Context?.LastDrive;
        if (last is not null && req.E.HasPronoun)
        {
            // The remembered drive is used only for pronoun follow-ups and only if it still exists
            // in the current facts.
            var byLast = f.DriveByLetter(last);
            if (byLast is not null) return byLast;
        }
        return system ? f.SystemDrive : null;
    }

    /// <summary>
    /// Machine-scope items can't be changed from a standard account - flag those so the user
    /// sees the full list but only the ones they can act on are green.
    /// </summary>
    protected static bool? NeedsAdmin(FactStartupItem i, SkillRequest req)
    {
        // Null means no flag; true is returned only for machine-scope items when the process is
        // not elevated.
        if (!i.Scope.Equals("machine", StringComparison.OrdinalIgnoreCase)) return null;
        return !req.IsElevated ? true : null;
    }

    protected static string DriveLabel(FactDrive d) =>
        string.IsNullOrWhiteSpace(d.Label) ? $"{d.Letter}:" : $"{d.Letter}: ({d.Label})";

    /// <summary>
    /// The drive's id is preferred as the root; the letter plus a colon is used only when the id is
    /// blank.
    /// </summary>
    protected static string Root(FactDrive d) =>
        string.IsNullOrWhiteSpace(d.Id) ? d.Letter + ":" : d.Id;

    /// <summary>Shader caches are a special trade: Copilot never auto-fixes (the game rebuilds
    /// them), so a big one is offered as its OWN optional action instead of rolled into the
    /// 'safe junk' total - otherwise one number prompts a confirmation step for a button the
    /// user never asked for.</summary>
    public const long ShaderOptionalBytes = 1024L * 1024 * 1024; // 1 GB

    private static bool IsShader(FactCleanCategory c) =>
        c.Id.StartsWith("gaming.shadercache", StringComparison.OrdinalIgnoreCase);

    /// <summary>Checkbox de-selection: our category ids are flat strings like "browser.cache.chrome" /
    /// "user.temp", while the skill's declared families are "browsers"/"temp" etc. - match either the
    /// bare family or the family as a '.'-prefix of the id.</summary>
    protected static bool IsExcluded(string categoryId, IReadOnlyList<string>? excluded) =>
        excluded is not null && excluded.Count > 0 && excluded.Any(x =>
            categoryId.StartsWith(x, StringComparison.OrdinalIgnoreCase) ||
            x.StartsWith(categoryId, StringComparison.OrdinalIgnoreCase) ||
            (x == "browsers" && categoryId.StartsWith("browser.", StringComparison.OrdinalIgnoreCase)));

    /// <summary>Safe-tier junk from a scan, minus opt-in caches (shaders) and minus anything the user
    /// unchecked in the panel - the amount and the action always agree.</summary>
    protected static (long bytes, List<FactCleanCategory> cats) SafeJunk(FactCleanResults? clean,
        IReadOnlyList<string>? excluded = null, bool includeShaders = false)
    {
        // Only safe or low tiers with bytes above zero and no skip reason count; a null scan
        // yields zero bytes and an empty list.
        var safe = (clean?.Categories ?? Array.Empty<FactCleanCategory>()).Where(c =>
            SafeTiers.Contains(c.RiskTier, StringComparer.OrdinalIgnoreCase) && c.Bytes > 0 && c.SkippedReason is null).ToList();
        // The shader total is taken before exclusions, so the hold-back decision depends on the
        // scan, not on what the user unchecked.
        var shaderBytes = safe.Where(IsShader).Sum(c => c.Bytes);
        // Shaders stay in the safe total only when all safe shader caches together are at most 1
        // GB; for example, 0.8 GB is kept and 1.5 GB is left to ShaderJunk.
        var cats = safe.Where(c => !IsExcluded(c.Id, excluded))
            .Where(c => includeShaders || !IsShader(c) || shaderBytes <= ShaderOptionalBytes)
            .ToList();
        return (cats.Sum(c => c.Bytes), cats);
    }

    /// <summary>The big shader caches held back from <see cref="SafeJunk"/> - offered as a separate,
    /// clearly optional action. Empty when the user unchecked them.</summary>
    protected static List<FactCleanCategory> ShaderJunk(FactCleanResults? clean, IReadOnlyList<string>? excluded = null)
    {
        // Unlike SafeJunk, no risk-tier filter is applied here, and unchecked shaders are dropped
        // before the 1 GB test.
        var shaders = (clean?.Categories ?? Array.Empty<FactCleanCategory>()).Where(c =>
            IsShader(c) && c.Bytes > 0 && c.SkippedReason is null && !IsExcluded(c.Id, excluded)).ToList();
        // The strictly greater test mirrors SafeJunk's at-most test, so a shader cache never lands
        // in both actions; at exactly 1 GB it stays in the safe total.
        return shaders.Sum(c => c.Bytes) > ShaderOptionalBytes ? shaders : new List<FactCleanCategory>();
    }

    /// <summary>Bytes in the riskier scan tiers we won't auto-clean (medium/high).</summary>
    protected static long RiskyJunk(FactCleanResults? clean) => (clean?.Categories ?? Array.Empty<FactCleanCategory>())
        .Where(x => x.Bytes > 0 && !SafeTiers.Contains(x.RiskTier, StringComparer.OrdinalIgnoreCase)).Sum(x => x.Bytes);

    /// <summary>Adds a "clean safe junk" action from the last drive scan if it found anything,
    /// a separate action for big shader caches, and an analyze hand-off when there is no recent scan.</summary>
    protected static void AddCleanActions(SkillRequest req, Draft d, bool planFirst = true,
        IReadOnlyList<string>? excluded = null)
    {
        var f = req.Facts;
        var (junk, safe) = SafeJunk(f.Clean, excluded);
        if (f.Clean is not null && junk > 0)
        {
            // Recycle Bin bytes are called out because they are labelled permanent while the rest
            // is kept in the vault.
            var recycle = safe.Where(c => c.Id.StartsWith("recyclebin", StringComparison.OrdinalIgnoreCase)).Sum(c => c.Bytes);
            var label = recycle > 0
                ? $"Clean {Fmt.B(junk)} of safe junk (kept in the vault; {Fmt.B(recycle)} Recycle Bin is permanent)"
                : $"Clean {Fmt.B(junk)} of safe junk (kept in the vault, reversible)";
            d.Action(label, "cleaner.execute",
                new { analysisId = f.Clean.AnalysisId, selection = new { categoryIds = safe.Select(c => c.Id).ToArray() }, options = new { quarantine = true, createRestorePoint = true } },
                needsAdmin: safe.Any(c => c.RequiresElevation) && !req.IsElevated ? true : null);
        }
        var shaders = ShaderJunk(f.Clean, excluded);
        if (f.Clean is not null && shaders.Count > 0)
        {
            d.Action($"Also clear {Fmt.B(shaders.Sum(c => c.Bytes))} of shader caches (games rebuild them; first launch is slower)",
                "cleaner.execute",
                new { analysisId = f.Clean.AnalysisId, selection = new { categoryIds = shaders.Select(c => c.Id).ToArray() }, options = new { quarantine = true, createRestorePoint = true } },
                needsAdmin: shaders.Any(c => c.RequiresElevation) && !req.IsElevated ? true : null);
        }
        // An analyze action is offered when there is no scan or the last one finished more than 12
        // hours before the facts' time.
        if (planFirst && (f.Clean is null || f.NowUtc - f.Clean.CompletedUtc > TimeSpan.FromHours(12)))
            d.Action("Analyze junk with the cleaner", "cleaner.analyze", new { }, RiskTier.Safe);
    }

    /// <summary>Adds a duplicate-scan hand-off over the user's real folders - the honest
    /// "the duplicates are in your user folders" answer.</summary>
    /// <param name="scanFirst">The scan becomes the answer's primary action.</param>
    protected static void AddDuplicateScan(Draft d, bool nearImages = false, bool scanFirst = false)
    {
        var scan = d.Action("Scan your user folders for duplicates", "duplicates.scan",
            new { roots = UserFolders(), options = new { minBytes = 1048576, includeNearImages = nearImages } });
        if (scanFirst) d.Promote(scan);
    }

    /// <summary>The user's biggest disk consumers - where "selected" almost always lives.</summary>
    public static string[] UserFolders()
    {
        List<string> folders = new();
        foreach (var sf in new[] { Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.MyDocuments,
                     Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.MyMusic })
        {
            try { var p = Environment.GetFolderPath(sf); if (!string.IsNullOrEmpty(p)) folders.Add(p); }
            catch { /* unknown folder (e.g. non-Windows) - skip */ }
        }
        try
        {
            // Downloads has no SpecialFolder entry here, so it is built from the profile path and
            // added only if it exists.
            var down = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (System.IO.Directory.Exists(down)) folders.Add(down);
        }
        catch { /* ignore */ }
        // The list is never empty, so the duplicate scan always gets at least one folder.
        if (folders.Count == 0) folders.Add(@"C:\Users"); // never return nothing: a scan over /Users is still useful
        // Special folders can resolve to the same path, for example when redirected, so duplicates
        // are removed case-insensitively.
        return folders.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>'Downloads'/'Desktop'/'Pictures'/'Documents'/'Videos'/'Music' etc. -> the current user's
    /// real path.</summary>
    public static string? FolderPath(string folder)
    {
        try
        {
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Keys are matched case-sensitively; any other name, or a failing lookup, gives null.
            return folder switch
            {
                "Downloads" => System.IO.Path.Combine(profile, "Downloads"),
                "Desktop" => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "Pictures" => Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                "Documents" => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Videos" => Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                "Music" => Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                "AppData" => System.IO.Path.Combine(profile, "AppData"),
                "Program Files" => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "WindowsApps" => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps"),
                "OneDrive" => System.IO.Path.Combine(profile, "OneDrive"),
                _ => null,
            };
        }
        catch { return null; }
    }

    /// <summary>Match a process name ('firefox', 'firefox.exe', 'Google Chrome') to running processes.
    /// Prefers a name match; falls back to a substring match either way.</summary>
    protected static List<FactProcess> FindProcesses(CopilotFacts f, string name)
    {
        var norm = CydeLix.Engines.Tuning.Gaming.ProcessGuard.Normalize(name);
        var procs = f.Processes ?? Array.Empty<FactProcess>();
        // An exact match also compares the names with spaces removed, so "Google Chrome" matches
        // "GoogleChrome".
        var direct = procs.Where(p =>
            CydeLix.Engines.Tuning.Gaming.ProcessGuard.Normalize(p.Name).Equals(norm, StringComparison.OrdinalIgnoreCase) ||
            p.Name.Replace(" ", "").Equals(norm.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)).ToList();
        // Substring matching is only a fallback, so an exact hit never pulls in loosely related
        // processes.
        if (direct.Count > 0) return direct;
        // Because && binds tighter than ||, the four-character minimum applies only to the reverse
        // containment test, so a short name such as "a" cannot match nearly any query.
        return procs.Where(p => p.Name.Contains(norm, StringComparison.OrdinalIgnoreCase) ||
            norm.Contains(CydeLix.Engines.Tuning.Gaming.ProcessGuard.Normalize(p.Name), StringComparison.OrdinalIgnoreCase) && p.Name.Length >= 4).ToList();
    }

    internal static object ProcessActionParams(FactProcess p, string action) =>
        new { pid = p.Pid, action, expectedName = string.IsNullOrEmpty(p.Name) ? null : p.Name, expectedStartedUtc = p.StartedUtc };

    protected static string ExeName(string name) =>
        (name is "System" or "Registry" or "Idle" or "Secure System" or "Memory Compression" || name is "System Idle Process")
            ? name
            : (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe");

    /// <summary>
    /// A null timestamp is never stale; anything older than 24 hours before now is stale.
    /// </summary>
    protected static bool IsStale(DateTime? utc, DateTime now) => utc is { } t && now - t > TimeSpan.FromHours(24);

    protected static string RouteLink(string label, string route) => $"[{label}](route:{route})";

    protected static readonly string[] SafeTiers = { "safe", "low" };
}
