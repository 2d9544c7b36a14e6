using CydeLix.Engines.Cleaner.Platform;

namespace CydeLix.Engines.Cleaner.Rules;

/// <summary>
/// How a discovered item turns into cleaning work — a recursive wipe, an orphan-subfolder sweep, a
/// drive-scoped bin empty, a whitelisted command, or a registry key removal.
/// </summary>
public enum ItemGranularity
{
    /// <summary>Recursive files-only sweep of the root.</summary>
    Files,

    /// <summary>The root directory itself is the candidate (e.g. a Steam shader cache).</summary>
    WholeDir,

    /// <summary>Each unreferenced child folder of the root is a candidate.</summary>
    OrphanDirs,

    /// <summary>The drive's Recycle Bin contents.</summary>
    RecycleBin,

    /// <summary>A whitelisted system command.</summary>
    Command,

    /// <summary>Concrete registry keys.</summary>
    Registry,

    /// <summary>Size not reliably knowable; reported as informational only.</summary>
    Informational,
}
