namespace CydeLix.Engines.Tuning.Gaming;

/// <summary>Total size and file count under a folder.</summary>
public sealed record DirectorySize(long Bytes, int Files);

/// <summary>
/// Adds up a folder tree. Reparse points (junctions, symlinks) are not followed, so a link
/// into another library is not counted twice, and unreadable folders are skipped.
/// </summary>
public static class DirectorySizer
{
    public static DirectorySize Measure(string path, CancellationToken ct)
    {
        long bytes = 0;
        int files = 0;
        if (!Directory.Exists(path)) return new DirectorySize(0, 0);
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        foreach (var file in new DirectoryInfo(path).EnumerateFiles("*", options))
        {
            ct.ThrowIfCancellationRequested();
            try { bytes += file.Length; files++; }
            catch (IOException) { }
        }
        return new DirectorySize(bytes, files);
    }
}
