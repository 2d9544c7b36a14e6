using System.IO.Compression;
using System.Security.Cryptography;

namespace CydeLix.App.Update;

/// <summary>
/// Unpacks an update zip without letting any entry write outside the folder it is unpacked
/// into, and within fixed limits on the number of entries and their unpacked size.
/// </summary>
internal static class SafeZip
{
    /// <summary>The top folder of every update zip; it holds the program and its files.</summary>
    public const string PayloadFolder = "CydeLix";

    public const int MaxEntries = 20_000;

    /// <summary>Unpacked size cap: the zip itself is at most 250 MiB.</summary>
    public const long MaxUnpackedBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>Unpacks the whole zip into <paramref name="destination"/> and returns its payload folder.</summary>
    public static string Extract(string zipPath, string destination)
    {
        var root = Path.GetFullPath(destination);
        Directory.CreateDirectory(root);
        using var zip = ZipFile.OpenRead(zipPath);
        if (zip.Entries.Count > MaxEntries)
            throw new UpdateException($"The update zip has {zip.Entries.Count} entries; at most {MaxEntries} are accepted.");
        if (zip.Entries.Sum(e => e.Length) > MaxUnpackedBytes)
            throw new UpdateException("The update zip unpacks to more than the accepted size.");

        foreach (var entry in zip.Entries)
        {
            var path = TargetPath(root, entry.FullName);
            // Names ending in a separator are folders.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(path);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            CopyOut(entry, path);
        }
        return Path.Combine(root, PayloadFolder);
    }

    /// <summary>Unpacks the one entry named <paramref name="entryName"/> to <paramref name="destinationFile"/>.</summary>
    public static void ExtractEntry(string zipPath, string entryName, string destinationFile)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var entry = zip.Entries.FirstOrDefault(e =>
                        string.Equals(e.FullName.Replace('\\', '/'), entryName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new UpdateException($"The update does not contain {entryName}.");
        if (entry.Length > MaxUnpackedBytes)
            throw new UpdateException($"{entryName} in the update is larger than the accepted size.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationFile))!);
        CopyOut(entry, destinationFile);
    }

    /// <summary>Lower-case hex SHA-256 of a file.</summary>
    public static string HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>Where an entry lands; an entry whose path leaves <paramref name="root"/> refuses the whole zip.</summary>
    private static string TargetPath(string root, string entryName)
    {
        var full = Path.GetFullPath(Path.Combine(root, entryName));
        var rootWithSeparator = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            throw new UpdateException($"The update zip has an entry outside its folder: {entryName}");
        return full;
    }

    /// <summary>
    /// Copies no more than the size the entry declares, so an entry that unpacks to more than its
    /// header says cannot get past the size checks.
    /// </summary>
    private static void CopyOut(ZipArchiveEntry entry, string path)
    {
        using var input = entry.Open();
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920);
        var buffer = new byte[81920];
        long total = 0;
        int n;
        while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += n;
            if (total > entry.Length)
                throw new InvalidDataException($"{entry.FullName} unpacks to more than its declared size.");
            output.Write(buffer, 0, n);
        }
    }
}
