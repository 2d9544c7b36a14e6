using System;
using System.IO;
using CydeLix.Core.Files;

namespace CydeLix.Engines.Duplicates.Scanning;

/// <summary>One regular file under consideration, accumulating evidence as the scan narrows it.</summary>
internal sealed class FileCandidate(
    string path,
    long size,
    DateTime modifiedUtc,
    DateTime createdUtc,
    DateTime accessedUtc,
    FileAttributes attributes,
    string extension)
{
    /// <summary>
    /// Filled on first read of Category and then reused. A race at worst computes the same value
    /// twice.
    /// </summary>
    private FileCategory? _category;

    public string Path { get; } = path;
    public long Size { get; } = size;
    public DateTime ModifiedUtc { get; } = modifiedUtc;
    public DateTime CreatedUtc { get; } = createdUtc;
    public DateTime AccessedUtc { get; } = accessedUtc;
    public FileAttributes Attributes { get; } = attributes;
    public string Extension { get; } = extension;
    /// <summary>
    /// Worked out on demand from the extension and the path, since only the image check and the
    /// output need it.
    /// </summary>
    public FileCategory Category => _category ??= FileCategorizer.Categorize(Extension, Path);
    public string Name => System.IO.Path.GetFileName(Path);

    /// <summary>The cheap partial fingerprint.</summary>
    public ulong PartialHash;
    /// <summary>Set once the partial hash has been computed.</summary>
    public bool PartialDone;
    /// <summary>Full-content hash; the authoritative duplicate signature.</summary>
    public UInt128 FullHash;
    /// <summary>Set once a complete read produced <see cref="FullHash"/>.</summary>
    public bool FullDone;
    /// <summary>Could not be read; it stops contributing to its group.</summary>
    public bool Failed;
    /// <summary>Device + inode — the ground truth for "same file" (see <see cref="FileIdentity"/>).</summary>
    public FileIdentity? Identity;

    /// <summary>Perceptual hash (images only, opt-in).</summary>
    public ulong PerceptualHash;
    /// <summary>Set once the perceptual hash has been computed.</summary>
    public bool PerceptualDone;

    /// <summary>The public shape of this file.</summary>
    public DuplicateFile ToDuplicateFile(bool suggestedKeep, int? similarity = null) => new()
    {
        Path = Path,
        Name = Name,
        SizeBytes = Size,
        ModifiedUtc = DateTime.SpecifyKind(ModifiedUtc, DateTimeKind.Utc),
        CreatedUtc = CreatedUtc == default ? null : DateTime.SpecifyKind(CreatedUtc, DateTimeKind.Utc),
        AccessedUtc = AccessedUtc == default ? null : DateTime.SpecifyKind(AccessedUtc, DateTimeKind.Utc),
        Extension = Extension,
        Category = Category,
        Attributes = FileCategorizer.AttributeNames(Attributes),
        SuggestedKeep = suggestedKeep,
        Similarity = similarity,
    };
}
