// Stand-in for the storage engine's Win32DirectoryLister, whose kernel32 FindFirstFileExW calls
// cannot load on this machine: it lists one directory through System.IO into the same batch.
using CydeLix.Engines.Storage.Enumeration;
using CydeLix.Engines.Storage.Model;

namespace CydeLix.Stubs.Storage;

internal sealed class ManagedDirectoryLister : IDirectoryLister
{
    private const uint SymlinkReparseTag = 0xA000000C; // a name surrogate, like the Win32 lister reports

    /// <summary>0 on success, -1 when cancelled, else a Win32-style error code.</summary>
    public int List(string path, ListingBatch batch, CancellationToken ct)
    {
        try
        {
            var options = new EnumerationOptions { AttributesToSkip = 0, IgnoreInaccessible = false };
            foreach (var info in new DirectoryInfo(path).EnumerateFileSystemInfos("*", options))
            {
                if (ct.IsCancellationRequested) return -1;
                var isDir = (info.Attributes & FileAttributes.Directory) != 0;
                var entry = new RawEntry
                {
                    NameStart = batch.AddName(info.Name),
                    NameLength = (ushort)info.Name.Length,
                    Attributes = (uint)info.Attributes,
                    ReparseTag = info.LinkTarget is null ? 0 : SymlinkReparseTag,
                    Size = info is FileInfo file ? file.Length : 0,
                    MtimeTicks = info.LastWriteTimeUtc.Ticks,
                    AtimeTicks = info.LastAccessTimeUtc.Ticks,
                };
                (isDir ? batch.Dirs : batch.Files).Add(entry);
            }
            return 0;
        }
        catch (DirectoryNotFoundException) { return 3; }   // ERROR_PATH_NOT_FOUND
        catch (UnauthorizedAccessException) { return 5; }  // ERROR_ACCESS_DENIED
        catch (IOException) { return 1; }                  // any other failure
    }
}
