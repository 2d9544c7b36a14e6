/*
 * Request and result records for adding ignore entries as one batch and for removing a batch by
 * its BatchId.
 */
using System.Collections.Generic;
using CydeLix.Core.Ignore;

namespace CydeLix.Engines.Safety;

/// <summary>
/// Batch-add request for the ignore list.
/// </summary>
public sealed record IgnoreAddManyRequest(
    IReadOnlyList<IgnoreAddRequest> Entries,
    string Source);

/// <summary>
/// Added holds IgnoreEntry values rather than the IgnoreAddRequest inputs.
/// </summary>
public sealed record IgnoreAddManyResult(
    IReadOnlyList<IgnoreEntry> Added,
    string BatchId);

public sealed record IgnoreRemoveBatchRequest(string BatchId);
public sealed record IgnoreRemoveBatchResult(int Removed, int Restored);
