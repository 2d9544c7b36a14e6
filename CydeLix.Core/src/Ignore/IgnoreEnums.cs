namespace CydeLix.Core.Ignore;

/// <summary>
/// Values may be stored by number, so append new kinds at the end.
/// </summary>
public enum IgnoreKind { Path, Pattern, Extension, Category, Program, Item }

/// <summary>Whether an entry's subtree stays out of the SCANNER (ignore) or only out of the
/// CLEANER (protect).</summary>
public enum IgnoreMode { Ignore, Protect }

/// <summary>What happens to findings inside a protected folder. Clear keeps the list alone;
/// Protected marks them; Unchecked reports them unchecked-and-not-counted.</summary>
public enum IgnoreInside { Clear, Protected, Unchecked }

/// <summary>Named ignore lists: one saved unit per namespace. Cleaner = the filesystem list.</summary>
public enum IgnoreNamespace
{
    /// <summary>
    /// Each namespace is saved as its own list.
    /// </summary>
    Cleaner,
    Startup,
    Service,
    Task,
    Debloat,
    Autobeast,
    DriverPackage,
    Device,
    Process,
    Recommendation,
    Sensor,
}
