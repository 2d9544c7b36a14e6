using CydeLix.Engines.Cleaner.Analysis;
using CydeLix.Engines.Cleaner.Rules;

namespace CydeLix.Engines.Cleaner;

/// <summary>Risk tier attached to every material cleanup item.</summary>
public enum RiskTier
{
    /// <summary>
    /// Declared from least to most risky; any code comparing or ordering tiers relies on this
    /// order.
    /// </summary>
    Safe,
    Low,
    Medium,
    High,
}

/// <summary>Top-level UI group.</summary>
public enum CleanGroup
{
    System,
    Browsers,
    Apps,
    Gaming,
    Logs,
    WindowsUpdate,
    Installers,
    Leftovers,
    RecycleBin,
    User,
}

/// <summary>What a matched item points at.</summary>
public enum CleanItemKind
{
    /// <summary>
    /// Registry and Command items make the preview recommend a restore point; RecycleBin and
    /// non-quarantinable Dir items produce permanent-removal warnings.
    /// </summary>
    File,
    Dir,
    Registry,
    RecycleBin,
    Command,
}

/// <summary>
/// Method names and event names for the cleaner domain.
/// </summary>
public static class CleanerRpc
{
    /// <summary>
    /// These strings are the wire names of RPC methods and events, so renaming one changes the
    /// protocol.
    /// </summary>
    public const string Categories = "cleaner.categories";
    public const string Analyze = "cleaner.analyze";
    public const string Cancel = "cleaner.cancel";
    public const string Results = "cleaner.results";
    public const string Items = "cleaner.items";
    public const string Preview = "cleaner.preview";
    public const string Execute = "cleaner.execute";

    public const string ProgressEvent = "cleaner.progress";
    public const string CompleteEvent = "cleaner.complete";
    public const string ErrorEvent = "cleaner.error";
}
