namespace CydeLix.Engines.Duplicates;

/// <summary>The pipeline stage a scan is in, in the order the scanner runs them.</summary>
public enum DuplicatePhase { Enumerate, SizeGroup, PartialHash, FullHash, Perceptual, Done }

/// <summary>Exact = byte-identical copies; Near = images that look alike.</summary>
public enum DuplicateKind { Exact, Near }

/// <summary>Which groups a results page holds.</summary>
public enum DuplicateKindFilter { All, Exact, Near }

/// <summary>Result order; Wasted is the zero value, so an unset sort puts the biggest saving first.</summary>
public enum DuplicateSort { Wasted, Size, Count, Path }

/// <summary>
/// Which copy of a group survives a resolve. Suggested is the zero value, so a request that names
/// no strategy keeps the copy each group already suggests; Custom removes exactly the listed files.
/// </summary>
public enum KeepStrategy { Suggested, Newest, Oldest, ShortestPath, LongestPath, Custom }
