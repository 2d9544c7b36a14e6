using System.Text.Json.Serialization;

namespace CydeLix.Engines.Storage;

/// <summary>UI-facing node classification (more granular than <c>CydeLix.Core.Files.NodeType</c> so JavaScript can render a directory differently from a junction).</summary>
[JsonConverter(typeof(JsonStringEnumConverter<NodeKind>))]
public enum NodeKind
{
    /// <summary>
    /// Serialized by name, so renaming a member changes the JSON string the UI receives; the
    /// numbers matter only in .NET.
    /// </summary>
    File        = 0,
    Dir         = 1,
    Junction    = 2,
    Symlink     = 3,
    MountPoint  = 4,
    Other       = 5,
}
