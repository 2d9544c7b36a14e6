/*
 * Shared enums for the engine: segment kinds, scan phases, bloat domains, modes, risk tiers,
 * remediation methods, finding statuses, run actors, restore-point modes and step outcomes, plus
 * the string names of engine calls and events.
 */
namespace CydeLix.Engines.AutoBeast;

/// <summary>
/// Each drive segment built by DriveAttributor is tagged with one of these kinds; the system files
/// and component store segments both use System.
/// </summary>
public enum AttributionKind { System, Reserved, Bloat, Files, Unaccounted }

public enum ScanPhase { Attribution, Detect, Cleaner, Finalize }

public enum BloatDomain
{
    Upgrade,
    Reservations,
    WindowsCaches,
    Browsers,
    Drivers,
    Diagnostics,
    Runaways,
    Developer,
    Gaming,
    Installers,
    Cloud,
    Appx,
}

public enum BloatMode { Auto, Guided, Informational }

public enum RiskTier { Safe, Low, Medium, High }

public enum BloatRemediation
{
    CleanerRule,
    Quarantine,
    Command,
    Cleanmgr,
    Service,
    Registry,
    Api,
    Guided,
    Informational,
}

public enum FindingStatus { Ready, NeedsElevation, Locked, Blocked, Guided, Informational, Clear }

public enum RunActor { User, Scheduler, Copilot }

public enum RestorePointMode { Fresh, Recent, None }

public enum StepOutcome { Success, Partial, Failed, Skipped }

/// <summary>
/// These are the names by which engine calls and events are identified; a peer must use the same
/// strings, so changing a value changes the name it must send or listen for.
/// </summary>
public static class AutoBeastRpc
{
    public const string Vectors = "autobeast.vectors";
    public const string Scan = "autobeast.scan";
    public const string Cancel = "autobeast.cancel";
    public const string Map = "autobeast.map";
    public const string Latest = "autobeast.latest";
    public const string Plan = "autobeast.plan";
    public const string Execute = "autobeast.execute";
    public const string Run = "autobeast.run";
    public const string Preview = "autobeast.preview";
    public const string Profiles = "autobeast.profiles";
    public const string Guide = "autobeast.guide";
    public const string SettingsGet = "autobeast.settings.get";
    public const string SettingsSet = "autobeast.settings.set";
    public const string History = "autobeast.history";
    public const string Summary = "autobeast.summary";
    public const string ProgressEvent = "autobeast.progress";
    public const string CompleteEvent = "autobeast.complete";
    public const string ErrorEvent = "autobeast.error";
}
