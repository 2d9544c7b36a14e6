/*
 * Snapshots one file on disk as an immutable record of its path, name, size, UTC timestamps and
 * attribute names. The extension is normalized once, and that value is both stored and handed to
 * the categorizer along with the full path.
 */
namespace CydeLix.Core.Files;

/// <summary>One file discovered on disk, enriched with its category and attributes.</summary>
public sealed record FileEntry
{
    public required string Path { get; init; }
    public required string Name { get; init; }
    public long SizeBytes { get; init; }
    public DateTime ModifiedUtc { get; init; }
    public DateTime? CreatedUtc { get; init; }
    public DateTime? AccessedUtc { get; init; }
    public string Extension { get; init; } = "";
    public FileCategory Category { get; init; } = FileCategory.Other;
    public IReadOnlyList<string> Attributes { get; init; } = [];

    /// <summary>Builds an entry from a FileInfo, classifying it on the way.</summary>
    public static FileEntry FromInfo(FileInfo fi)
    {
        // Normalizing first means the stored Extension and the category lookup always use the same
        // form.
        var ext = FileCategorizer.NormalizeExtension(fi.Extension);
        // FileInfo.Length throws if the file no longer exists, so a file removed after it was
        // discovered makes this call fail.
        return new FileEntry
        {
            Path = fi.FullName,
            Name = fi.Name,
            SizeBytes = fi.Length,
            ModifiedUtc = fi.LastWriteTimeUtc,
            CreatedUtc = fi.CreationTimeUtc,
            AccessedUtc = fi.LastAccessTimeUtc,
            Extension = ext,
            Category = FileCategorizer.Categorize(ext, fi.FullName),
            Attributes = FileCategorizer.AttributeNames(fi.Attributes),
        };
    }
}
