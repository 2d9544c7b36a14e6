namespace CydeLix.Engines.Memory;

public enum CheckSeverity
{
    Info,
    Warn,
    Bad,
}

public enum DriveKind
{
    Ssd,
    Hdd,
    Unknown,
}

public enum EventLevel
{
    Info,
    Warning,
    Error,
    Critical,
}

/// <summary>
/// The MemoryAgentFeature values name Windows memory features.
/// </summary>
public enum MemoryAgentFeature
{
    MemoryCompression,
    PageCombining,
    ApplicationLaunchPrefetching,
    ApplicationPreLaunch,
}

/// <summary>
/// One command run against the working sets or the modified and standby memory lists, or one
/// of two related page controls. They all recover what Windows fills in later, so each is a
/// troubleshooting action rather than routine cleanup. The first four map to the system's
/// memory list command codes through <see cref="MemoryLists.CommandCode"/>.
/// </summary>
public enum MemoryListCommand
{
    /// <summary>
    /// These first four values map in order to the command codes 2 to 5 in MemoryLists.CommandCode.
    /// Any value not listed there also falls through to code 5.
    /// </summary>
    EmptyWorkingSets,
    FlushModified,
    PurgeStandby,
    PurgeLowPriorityStandby,

    /// <summary>
    /// Merges physically identical memory pages. Unlike the four above this is not a memory
    /// list command but a system call in its own right, so it is kept apart from
    /// <see cref="MemoryLists.CommandCode"/>. Lossless, since Windows keeps one copy and
    /// splits a page again if a program writes to it.
    /// </summary>
    CombinePages,

    /// <summary>
    /// Flushes the system file cache by resetting its minimum and maximum size, so the next
    /// file reads come from disk until the cache refills.
    /// </summary>
    FlushFileCache,
}

public enum PageFileMode
{
    SystemManaged,
    Custom,
    None,
}

public enum PoolSort
{
    NonPaged,
    Paged,
    Growth,
}

public enum SysMainStatus
{
    Running,
    Stopped,
    Disabled,
    Unknown,
}

public enum CrashDumpType
{
    None,
    Complete,
    Kernel,
    Small,
    Automatic,
    Active,
}
