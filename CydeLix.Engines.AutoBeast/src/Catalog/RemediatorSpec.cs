/*
 * Declares records describing how a catalog entry is remediated: registry writes, a cleaner rule,
 * a probe, an external command or cleanup handlers, plus guide text that converts to a BloatGuide
 * DTO.
 */
using Microsoft.Win32;

namespace CydeLix.Engines.AutoBeast.Catalog;

/// <summary>
/// Kind stores the enum member's name as a string, defaulting to "DWord".
/// </summary>
public sealed record RegistryWrite(string Key, string ValueName, object Value, string Kind = nameof(RegistryValueKind.DWord));

public sealed record GuideSpec(
    string Summary,
    string[] Steps,
    string[]? Commands = null,
    string? SettingsUri = null,
    string? DocsUrl = null,
    string? Warning = null)
{
    /// <summary>
    /// The DTO receives the same Steps and Commands array references, not copies.
    /// </summary>
    public BloatGuide ToDto() => new()
    {
        Summary = Summary,
        Steps = Steps,
        Commands = Commands,
        SettingsUri = SettingsUri,
        DocsUrl = DocsUrl,
        Warning = Warning,
    };
}

public sealed record CleanerRuleRemediator(string RuleId) : RemediatorSpec;

public sealed record RegistryRemediator(IReadOnlyList<RegistryWrite> Writes) : RemediatorSpec
{
    /// <summary>
    /// The params array itself becomes Writes, uncopied.
    /// </summary>
    public RegistryRemediator(params RegistryWrite[] writes) : this((IReadOnlyList<RegistryWrite>)writes) { }
}

public sealed record ProbeRemediator(ProbeKind Kind) : RemediatorSpec;

public sealed record CommandRemediator(
    string FileName,
    string Arguments,
    int[] SuccessExitCodes,
    int TimeoutSeconds = 600,
    string? UndoFileName = null,
    string? UndoArguments = null) : RemediatorSpec;

/// <summary>
/// The default timeout is 2400 seconds, or 40 minutes.
/// </summary>
public sealed record CleanmgrRemediator(string[] HandlerKeys, int TimeoutSeconds = 2400) : RemediatorSpec;
