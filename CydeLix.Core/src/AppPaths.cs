/*
 * Works out where the app keeps its data: a root folder, plus fixed subfolders and files that are
 * rebuilt from Root on each read. If no root is given, the root goes under the local application
 * data folder or a supplied base directory. Before that, the code tries to rename the
 * LegacyFolderName folder to FolderName and keeps the result in LegacyMigration. The constructor
 * then tries to create the root and each subfolder, so callers can usually expect them to exist.
 */
namespace CydeLix.Core;

public sealed class AppPaths
{
    public const string FolderName = "CydeLix";
    public const string LegacyFolderName = "CleanStrike";

    public AppPaths(string? root = null) : this(root, null) { }

    private AppPaths(string? root, string? baseDirectory)
    {
        if (root is null)
        {
            baseDirectory ??= Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The migration runs before the root path is built, so a renamed folder becomes the
            // root; with an explicit root no migration is tried and LegacyMigration stays null.
            LegacyMigration = MigrateLegacyFolder(baseDirectory);
            root = Path.Combine(baseDirectory, FolderName);
        }
        Root = root;
        foreach (var d in new[] { Root, Scans, Quarantine, Reports, Journal, Logs, Cache, Profiles })
        {
            // Creation errors are swallowed, so a folder that could not be made only shows up as a
            // failure when something uses it.
            try { Directory.CreateDirectory(d); } catch { }
        }
    }

    public static AppPaths InLocalAppData(string? baseDirectory = null) => new(null, baseDirectory);

    public LegacyFolderMigration? LegacyMigration { get; }

    public static LegacyFolderMigration? MigrateLegacyFolder(string baseDirectory)
    {
        string legacy = Path.Combine(baseDirectory, LegacyFolderName);
        string current = Path.Combine(baseDirectory, FolderName);
        try
        {
            // Returns null when FolderName already exists, so existing data is never overwritten,
            // or when there is nothing to move.
            if (Directory.Exists(current) || !Directory.Exists(legacy)) return null;
            Directory.Move(legacy, current);
            return new LegacyFolderMigration(legacy, current, Moved: true, Error: null);
        }
        catch (Exception ex)
        {
            // Failure is reported instead of thrown; the constructor then carries on and creates
            // an empty FolderName folder.
            return new LegacyFolderMigration(legacy, current, Moved: false, ex.Message);
        }
    }

    public string Root { get; }
    public string SettingsFile => Path.Combine(Root, "settings.json");
    public string AuditFile => Path.Combine(Root, "audit.jsonl");
    public string LogFile => Path.Combine(Logs, "cydelix.log");

    public string Scans => Path.Combine(Root, "scans");
    public string Quarantine => Path.Combine(Root, "quarantine");
    public string Reports => Path.Combine(Root, "reports");
    public string Journal => Path.Combine(Root, "journal");
    public string Logs => Path.Combine(Root, "logs");
    public string Cache => Path.Combine(Root, "cache");
    public string Profiles => Path.Combine(Root, "profiles");

    /// <summary>
    /// The root itself or anything below it; a sibling such as "CydeLixOld" does not match.
    /// Comparison ignores case.
    /// </summary>
    public bool IsOwnPath(string path)
    {
        var root = Path.TrimEndingDirectorySeparator(Root);
        return path.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
               (path.Length == root.Length || path[root.Length] is '\\' or '/');
    }
}

public sealed record LegacyFolderMigration(string From, string To, bool Moved, string? Error)
{
    public string Message => Moved
        ? $"Moved the data directory from {From} to {To}"
        : $"Could not move the data directory from {From} to {To} ({Error}); starting with an empty data directory. Close the old version and move the folder by hand to keep its contents.";
}
