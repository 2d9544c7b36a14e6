namespace CydeLix.Engines.Memory;

/// <summary>
/// The answer to memory.poolTagOwners: the driver files that carry a pool tag, how many files
/// were searched and for how long, and a note on how to read the list.
/// </summary>
public sealed record PoolTagOwners(string Tag, IReadOnlyList<PoolTagCandidate> Candidates, int FilesExamined, long ElapsedMs, string Notes);

/// <summary>One driver file that contains the tag, with its version-resource company and description.</summary>
public sealed record PoolTagCandidate(string File, string Path, string? Company, string? Description);
