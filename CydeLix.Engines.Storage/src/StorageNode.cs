using System.Text.Json.Serialization;
using CydeLix.Core.Files;

namespace CydeLix.Engines.Storage;

/// <summary>
/// One node in the storage treemap. Either a file or a directory.
/// Directories have <see cref="Children"/> populated; files leave it null.
/// </summary>
public sealed record StorageNode
{
    /// <summary>Absolute path, stored as-is.</summary>
    public required string Path { get; init; }

    /// <summary>Leaf name only.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// Not required, so a node built without setting it gets the default File (0), even when it has
    /// Children. Set it explicitly for directories, junctions, symlinks and mount points. It
    /// serializes as the member name, such as "Junction", so the UI can tell these apart from a
    /// plain Directory.
    /// </summary>
    public NodeKind Kind { get; init; }

    /// <summary>Bytes. For a directory: rolled-up subtree total. For a file: file Size.</summary>
    public long SizeBytes { get; init; }

    /// <summary>Descendant files walked through (does not count the directory itself).</summary>
    public long FileCount { get; init; }

    /// <summary>Descendant directories walked through.</summary>
    public long DirCount { get; init; }

    /// <summary>Modified timestamp in UTC. Null for pseudo nodes ("other" bucket).</summary>
    public DateTime? ModifiedUtc { get; init; }

    /// <summary>
    /// For a file: the <see cref="FileCategory"/> classification. For a directory: null.
    /// </summary>
    public FileCategory? Category { get; init; }

    /// <summary>
    /// Immediate children, sorted descending by <see cref="SizeBytes"/>. Null for file nodes.
    /// Directories that weren't walked past the requested depth have an empty list.
    /// </summary>
    public IReadOnlyList<StorageNode>? Children { get; init; }

    /// <summary>
    /// For directories truncated by a small <c>MaxChildren</c>, the aggregated bytes of
    /// the omitted children, so the user knows the displayed slice is incomplete.
    /// </summary>
    public long? OtherBytes { get; init; }

    /// <summary>Count of children behind <see cref="OtherBytes"/>.</summary>
    public long? OtherCount { get; init; }

    /// <summary>True when the directory walked hit the configured depth cap but had oversized children.</summary>
    public bool? DepthTruncated { get; init; }
}
