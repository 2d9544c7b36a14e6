namespace CydeLix.Core.Ignore;

/// <summary>What matched and how much cleanable space it hides. UI only, never persisted.</summary>
public sealed record IgnoreMatches(long Files, long Bytes, string? ScanId = null);
