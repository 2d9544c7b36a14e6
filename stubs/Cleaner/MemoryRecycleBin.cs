// Stand-in for the Windows shell Recycle Bin (SHQueryRecycleBin / SHEmptyRecycleBin) behind the
// cleaner's IRecycleBin seam: per-drive byte and item counts that emptying sets back to zero.
using CydeLix.Engines.Cleaner.Platform;

namespace CydeLix.Stubs.Cleaner;

public sealed class MemoryRecycleBin : IRecycleBin
{
    private readonly Dictionary<string, (long Bytes, long Count)> _drives = new(StringComparer.OrdinalIgnoreCase);

    public void Put(string driveRoot, long bytes, long count)
    {
        lock (_drives) _drives[driveRoot] = (bytes, count);
    }

    public IReadOnlyList<RecycleBinInfo> Query()
    {
        lock (_drives) return _drives.Select(d => new RecycleBinInfo(d.Key, d.Value.Bytes, d.Value.Count)).ToArray();
    }

    public void Empty(string driveRoot)
    {
        lock (_drives)
        {
            if (!_drives.ContainsKey(driveRoot)) throw new IOException($"No Recycle Bin on {driveRoot}.");
            _drives[driveRoot] = (0, 0);
        }
    }
}
