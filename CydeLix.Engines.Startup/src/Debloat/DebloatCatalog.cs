namespace CydeLix.Engines.Startup.Debloat;

/// <summary>Tiers are cumulative: a balanced run includes the conservative items (006 ranks them in this order).</summary>
public enum DebloatTier { Conservative, Balanced, Aggressive }

public enum DebloatKind { Appx, Service, Task, Registry, Feature }

/// <summary>One catalogue item as the Debloat page, the Copilot and the profiles read it.</summary>
public sealed record DebloatItem(
    string Id,
    string Name,
    string Description,
    string CategoryId,
    DebloatTier Tier,
    DebloatKind Kind,
    bool Installed,
    bool Applied,
    bool Reversible,
    bool RequiresElevation,
    long? SizeBytes);

public sealed record DebloatCategory(string Id, string Name, string Description, IReadOnlyList<DebloatItem> Items);

public sealed record DebloatCatalog(IReadOnlyList<DebloatCategory> Categories, bool IsElevated, DateTime GeneratedUtc);

/// <summary>
/// A catalogue definition. Target is what the kind acts on: a package name (a trailing * matches
/// by prefix), a service name, a task path, a registry key (HKCU\… or HKLM\…) or a feature name.
/// Registry items set <see cref="ValueName"/> to the DWORD <see cref="Value"/>; service items
/// set the service to <see cref="StartType"/>.
/// </summary>
internal sealed record DebloatEntry(string Id, string Name, string Description, string CategoryId, DebloatTier Tier, DebloatKind Kind,
    string Target, string? ValueName = null, int Value = 0, ServiceStartType StartType = ServiceStartType.Disabled);

internal static class DebloatEntries
{
    public static readonly (string Id, string Name, string Description)[] Categories =
    [
        ("apps", "Preinstalled apps", "Store apps that came with Windows and that many people never open."),
        ("privacy", "Privacy and telemetry", "Services, tasks and settings that send usage and diagnostic data."),
        ("services", "Background services", "Services that only a few setups need."),
        ("features", "Optional features", "Legacy Windows components that can be switched off."),
    ];

    private static DebloatEntry App(string id, string name, string description, DebloatTier tier, string package) =>
        new("appx." + id, name, description, "apps", tier, DebloatKind.Appx, package);

    public static readonly DebloatEntry[] All =
    [
        App("news", "News", "Microsoft News feed app.", DebloatTier.Conservative, "Microsoft.BingNews"),
        App("tips", "Tips", "Windows tips and introduction app.", DebloatTier.Conservative, "Microsoft.Getstarted"),
        App("getHelp", "Get Help", "Microsoft support chat app.", DebloatTier.Conservative, "Microsoft.GetHelp"),
        App("solitaire", "Solitaire Collection", "Card games with ads.", DebloatTier.Conservative, "Microsoft.MicrosoftSolitaireCollection"),
        App("officeHub", "Microsoft 365 (Office) hub", "A launcher that advertises Microsoft 365; installed Office apps are not touched.", DebloatTier.Conservative, "Microsoft.MicrosoftOfficeHub"),
        App("feedbackHub", "Feedback Hub", "Sends feedback and diagnostics to Microsoft.", DebloatTier.Conservative, "Microsoft.WindowsFeedbackHub"),
        App("mixedReality", "Mixed Reality Portal", "Only used with a Windows Mixed Reality headset.", DebloatTier.Conservative, "Microsoft.MixedReality.Portal"),
        App("people", "People", "Contacts app.", DebloatTier.Conservative, "Microsoft.People"),
        App("clipchamp", "Clipchamp", "Video editor trial.", DebloatTier.Conservative, "Clipchamp.Clipchamp"),
        App("weather", "Weather", "Weather forecast app.", DebloatTier.Balanced, "Microsoft.BingWeather"),
        App("maps", "Maps", "Offline maps app.", DebloatTier.Balanced, "Microsoft.WindowsMaps"),
        App("moviesTv", "Movies & TV", "Video store and player.", DebloatTier.Balanced, "Microsoft.ZuneVideo"),
        App("phoneLink", "Phone Link", "Connects an Android phone or iPhone.", DebloatTier.Balanced, "Microsoft.YourPhone"),
        App("xbox", "Xbox app", "Game Pass store and Xbox social app.", DebloatTier.Balanced, "Microsoft.GamingApp"),
        App("gameBar", "Xbox Game Bar", "Overlay for recording and game chat; some games use it for captures.", DebloatTier.Aggressive, "Microsoft.XboxGamingOverlay"),
        App("mail", "Mail and Calendar", "The built-in mail and calendar apps.", DebloatTier.Aggressive, "microsoft.windowscommunicationsapps"),
        App("soundRecorder", "Sound Recorder", "Voice recorder app.", DebloatTier.Aggressive, "Microsoft.WindowsSoundRecorder"),

        new("privacy.diagTrack", "Connected User Experiences and Telemetry", "The DiagTrack service, which sends telemetry to Microsoft.", "privacy", DebloatTier.Conservative, DebloatKind.Service, "DiagTrack"),
        new("privacy.wapPush", "Device Management WAP Push", "The dmwappushservice service, which routes telemetry push messages.", "privacy", DebloatTier.Balanced, DebloatKind.Service, "dmwappushservice"),
        new("privacy.appraiser", "Compatibility Telemetry (Appraiser)", "A scheduled task that inventories your programs and reports them as telemetry.", "privacy", DebloatTier.Conservative, DebloatKind.Task,
            @"\Microsoft\Windows\Application Experience\Microsoft Compatibility Appraiser"),
        new("privacy.programData", "Compatibility Telemetry (ProgramDataUpdater)", "A scheduled task that collects program telemetry.", "privacy", DebloatTier.Conservative, DebloatKind.Task,
            @"\Microsoft\Windows\Application Experience\ProgramDataUpdater"),
        new("privacy.ceip", "Customer Experience Improvement Program", "A scheduled task that uploads usage telemetry.", "privacy", DebloatTier.Conservative, DebloatKind.Task,
            @"\Microsoft\Windows\Customer Experience Improvement Program\Consolidator"),
        new("privacy.advertisingId", "Advertising ID", "Lets apps show ads based on your activity.", "privacy", DebloatTier.Conservative, DebloatKind.Registry,
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0),
        new("privacy.tailored", "Tailored experiences", "Lets Microsoft use your diagnostic data for tips and ads.", "privacy", DebloatTier.Conservative, DebloatKind.Registry,
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", 0),
        new("privacy.requiredDiagnostics", "Required diagnostic data only", "Limits telemetry to the required level.", "privacy", DebloatTier.Balanced, DebloatKind.Registry,
            @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 1),

        new("service.retailDemo", "Retail Demo", "Shop-display demo mode.", "services", DebloatTier.Conservative, DebloatKind.Service, "RetailDemo"),
        new("service.remoteRegistry", "Remote Registry", "Lets other computers edit this PC's registry.", "services", DebloatTier.Conservative, DebloatKind.Service, "RemoteRegistry"),
        new("service.maps", "Downloaded Maps Manager", "Updates offline maps.", "services", DebloatTier.Conservative, DebloatKind.Service, "MapsBroker", StartType: ServiceStartType.Manual),
        new("service.fax", "Fax", "Only used with a fax modem.", "services", DebloatTier.Balanced, DebloatKind.Service, "Fax"),
        new("service.mediaSharing", "Windows Media Player Network Sharing", "Shares the media library on the network.", "services", DebloatTier.Balanced, DebloatKind.Service, "WMPNetworkSvc"),
        new("service.xboxSave", "Xbox Live Game Save", "Syncs Xbox game saves.", "services", DebloatTier.Aggressive, DebloatKind.Service, "XblGameSave"),
        new("service.sysMain", "SysMain", "Preloads programs; little gain on an SSD.", "services", DebloatTier.Aggressive, DebloatKind.Service, "SysMain"),

        new("feature.powerShell2", "Windows PowerShell 2.0", "The legacy PowerShell engine, which skips today's script logging.", "features", DebloatTier.Conservative, DebloatKind.Feature, "MicrosoftWindowsPowerShellV2Root"),
        new("feature.workFolders", "Work Folders client", "Syncs files with a company's Work Folders server.", "features", DebloatTier.Conservative, DebloatKind.Feature, "WorkFolders-Client"),
        new("feature.xps", "XPS Services", "Printing to the XPS format.", "features", DebloatTier.Balanced, DebloatKind.Feature, "Printing-XPSServices-Features"),
        new("feature.fax", "Windows Fax and Scan", "The fax and scan program and its printer.", "features", DebloatTier.Balanced, DebloatKind.Feature, "FaxServicesClientPackage"),
    ];

    private static readonly Dictionary<string, DebloatEntry> ById = All.ToDictionary(e => e.Id, StringComparer.OrdinalIgnoreCase);

    public static DebloatEntry? Find(string id) => ById.GetValueOrDefault(id);
}
