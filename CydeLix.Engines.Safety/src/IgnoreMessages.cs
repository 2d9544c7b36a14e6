using System.Collections.Generic;
using CydeLix.Core.Ignore;

namespace CydeLix.Engines.Safety;

/// <summary>Request to update metadata or mode of an ignore entry.</summary>
public sealed record IgnoreUpdateRequest(string Id, IgnoreMode? Mode, string? Note, string? Label);

/// <summary>Request to remove entries by id.</summary>
public sealed record IgnoreRemoveRequest(IReadOnlyList<string> Ids);

/// <summary>Result of removing entries.</summary>
public sealed record IgnoreRemoveResult(int Removed);

/// <summary>Request to test if paths are ignored.</summary>
public sealed record IgnoreTestRequest(IReadOnlyList<string> Paths);
