using CydeLix.Core.Ignore;

namespace CydeLix.Engines.Memory;

/// <summary>
/// Resolves a process id to the file the Windows loader mapped, so an ignored protected program can be recognised by
/// where it is and not only by what it calls itself.
///
/// A process that will not answer produces no path, not an error.
/// </summary>
internal static class ProcessImagePaths
{
    private static readonly object Gate = new();
    private static readonly Dictionary<(int Pid, long Created), string?> Cache = new();
    private const int MaxCached = 4096;

    /// <summary>
    /// The image path for this pid as of this creation time, or null. The creation time keeps the key apart when a
    /// pid is reused, so a path is read once per process.
    /// </summary>
    public static string? Get(int pid, long createFileTime)
    {
        var key = (pid, createFileTime);
        // The lock is not held during Query, so two threads may both query the same new key; the
        // last write wins.
        lock (Gate) { if (Cache.TryGetValue(key, out var hit)) return hit; }
        var path = Query(pid);
        // At the cap the whole cache is emptied rather than trimmed, so entries are simply read
        // again.
        lock (Gate) { if (Cache.Count >= MaxCached) Cache.Clear(); Cache[key] = path; }
        return path;
    }

    public static string? Query(int pid)
    {
        // Pids 0 to 4 are system entries with no image file, so no query is made.
        if (pid <= 4) return null;
        var handle = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero) return null;
        try
        {
            var buf = new char[1024];
            uint len = (uint)buf.Length;
            // On success len is the number of characters written, with no terminating null.
            return Native.QueryFullProcessImageNameW(handle, 0, buf, ref len) && len > 0
                ? new string(buf, 0, (int)len)
                : null;
        }
        finally { Native.CloseHandle(handle); }
    }

    /// <summary>
    /// Protection by name, and by path when a program entry exists. The path is asked for at most once, and only
    /// when the ignore list holds a program entry.
    /// </summary>
    public static bool IsIgnoreProtected(IIgnoreList ignore, string imageName, Func<string?> path)
    {
        if (ignore.IsProtectedProgram(imageName)) return true;
        // The path lookup is only worth its cost when at least one program entry could match a
        // path.
        if (!ignore.Entries.Any(e => e.Kind == IgnoreKind.Program)) return false;
        var p = path();
        return !string.IsNullOrEmpty(p) && ignore.IsProtectedProgram(p);
    }

    public static bool IsIgnoreProtected(IIgnoreList ignore, ProcRow row)
        => IsIgnoreProtected(ignore, row.ImageName, () => Get(row.Pid, row.CreateFileTime));
}
