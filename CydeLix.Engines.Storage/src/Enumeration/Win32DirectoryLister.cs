using System.Runtime.InteropServices;
using CydeLix.Engines.Storage.Model;
using CydeLix.Engines.Storage.Native;

namespace CydeLix.Engines.Storage.Enumeration;

/// <summary>
/// Single-directory FindFirstFile wrapper.
/// <para>
/// Not recursive —the caller owns the work queue and only asks for one directory's direct children.
/// Separating this from the engine makes it independently benchmarkable and keeps the P/Invoke surface in one file.
/// </para>
/// </summary>
internal sealed class Win32DirectoryLister : IDirectoryLister
{
    /// <returns>
    /// 0 for a successful enumeration, otherwise a Win32 error code.
    /// A missing directory yields 0 with zero entries.
    /// -1 if cancelled before completion.
    /// </returns>
    public int List(string path, ListingBatch batch, CancellationToken ct)
    {
        string search = PathUtil.ToExtended(path);
        // A path that already ends in a separator, such as a drive root, gets only "*" so the
        // search never contains a doubled backslash.
        search = search[^1] == '\\' ? search + "*" : search + "\\*";

        var data = new NativeMethods.WIN32_FIND_DATAW();
        var handle = NativeMethods.FindFirstFileExW(
            search, NativeMethods.FindExInfoBasic, ref data, 0, nint.Zero,
            NativeMethods.FIND_FIRST_EX_LARGE_FETCH);

        // Both the invalid-handle sentinel and a zero handle are treated as failure, and the last
        // error is read straight away before any other call can overwrite it.
        if (handle == NativeMethods.INVALID_HANDLE_VALUE || handle == nint.Zero)
        {
            int err = Marshal.GetLastPInvokeError();
            // A missing directory or an empty match reports success with no entries rather than an
            // error.
            return err is NativeMethods.ERROR_FILE_NOT_FOUND or NativeMethods.ERROR_NO_MORE_FILES ? 0 : err;
        }

        try
        {
            // Cancellation is checked once per 1024 entries so the hot loop stays branch-light. 
            // The first iteration falls out of FindFirstFile; 
            // every subsequent entry comes from this loop.
            int n = 0;
            do
            {
                var name = NativeMethods.NameOf(ref data);
                // The continue in a do-while still evaluates the condition, so skipped names
                // advance to the next entry instead of looping forever.
                if (name.Length == 0) continue;
                // Skips the "." and ".." pseudo-entries; names like ".git" pass because their
                // length exceeds two.
                if (name[0] == '.' && (name.Length == 1 || (name.Length == 2 && name[1] == '.')))
                    continue;

                var e = new RawEntry
                {
                    NameStart = batch.AddName(name),
                    NameLength = (ushort)name.Length,
                    Attributes = data.dwFileAttributes,
                    ReparseTag = data.IsReparsePoint ? data.dwReserved0 : 0,
                    Size = data.IsDirectory ? 0 : data.Size,
                    MtimeTicks = data.LastWriteTicks,
                    AtimeTicks = data.LastAccessTicks,
                };
                if (data.IsDirectory) batch.Dirs.Add(e); else batch.Files.Add(e);

                // Masking with 1023 is zero every 1024 entries, e.g. at n = 1024 and 2048, so
                // cancellation is polled rarely.
                if ((++n & 1023) == 0 && ct.IsCancellationRequested) return -1;
            } while (NativeMethods.FindNextFileW(handle, ref data));

            int last = Marshal.GetLastPInvokeError();
            // The loop ends when FindNextFileW fails; no-more-files is the normal finish and
            // anything else is returned as an error.
            return last == NativeMethods.ERROR_NO_MORE_FILES || last == 0 ? 0 : last;
        }
        finally { NativeMethods.FindClose(handle); }
    }
}
