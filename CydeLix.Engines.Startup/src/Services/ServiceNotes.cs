/*
 * Holds a fixed table of known Windows services, each with a category, a risk tier and, for some,
 * a lighter start type with the reason shown for it. ServiceEngine looks a service up by name to
 * fill in its category and risk. It uses the same lookup to refuse changes to essential services
 * and to refuse disabling High or unlisted ones. A recommendation is made only when the note has
 * both a start type and a reason, and that start type ranks below the current one. Example:
 * WSearch recommends AutomaticDelayed (rank 2), so a service now Automatic (rank 3) gets it, while
 * one now Manual (rank 1) gets none.
 */
namespace CydeLix.Engines.Startup.Services;

/// <summary>What is known about one Windows service: its group, how risky it is to turn off, and a lighter start type where one is safe.</summary>
internal sealed record ServiceNote(string Name, ServiceCategory Category, RiskTier Risk, ServiceStartType? Recommended = null, string? Reason = null)
{
    /// <summary>Part of Windows itself: never changed from here.</summary>
    public bool Essential => Risk == RiskTier.High && Category is ServiceCategory.Core or ServiceCategory.Security;
}

/// <summary>
/// The services table behind <c>startup.services</c> and <c>startup.setServiceStartType</c>.
/// A service that is not listed is rated high (left alone) and gets no recommendation.
/// </summary>
internal static class ServiceNotes
{
    /// <summary>
    /// Names must be unique ignoring case, because ByName is built from this array with
    /// ToDictionary and a duplicate would throw when the class is first used. An entry is Essential
    /// only when it is High risk and in Core or Security. The three High Update entries can
    /// therefore be set to manual but not disabled. Entries with no Recommended type and reason,
    /// such as bthserv or DPS, never produce a recommendation.
    /// </summary>
    private static readonly ServiceNote[] All =
    [
        // Core Windows: the system does not run without these.
        new("RpcSs", ServiceCategory.Core, RiskTier.High),
        new("RpcEptMapper", ServiceCategory.Core, RiskTier.High),
        new("DcomLaunch", ServiceCategory.Core, RiskTier.High),
        new("LSM", ServiceCategory.Core, RiskTier.High),
        new("SamSs", ServiceCategory.Core, RiskTier.High),
        new("PlugPlay", ServiceCategory.Core, RiskTier.High),
        new("Power", ServiceCategory.Core, RiskTier.High),
        new("ProfSvc", ServiceCategory.Core, RiskTier.High),
        new("UserManager", ServiceCategory.Core, RiskTier.High),
        new("Winmgmt", ServiceCategory.Core, RiskTier.High),
        new("EventLog", ServiceCategory.Core, RiskTier.High),
        new("Schedule", ServiceCategory.Core, RiskTier.High),
        new("CryptSvc", ServiceCategory.Core, RiskTier.High),
        new("BrokerInfrastructure", ServiceCategory.Core, RiskTier.High),
        new("CoreMessagingRegistrar", ServiceCategory.Core, RiskTier.High),
        new("SystemEventsBroker", ServiceCategory.Core, RiskTier.High),
        new("AudioSrv", ServiceCategory.Core, RiskTier.High),
        new("AudioEndpointBuilder", ServiceCategory.Core, RiskTier.High),
        new("Dhcp", ServiceCategory.Core, RiskTier.High),
        new("Dnscache", ServiceCategory.Core, RiskTier.High),
        new("nsi", ServiceCategory.Core, RiskTier.High),
        // Security.
        new("WinDefend", ServiceCategory.Security, RiskTier.High),
        new("SecurityHealthService", ServiceCategory.Security, RiskTier.High),
        new("wscsvc", ServiceCategory.Security, RiskTier.High),
        new("mpssvc", ServiceCategory.Security, RiskTier.High),
        new("BFE", ServiceCategory.Security, RiskTier.High),
        // Updates: risky to stop, but not part of the running system.
        new("wuauserv", ServiceCategory.Update, RiskTier.High),
        new("UsoSvc", ServiceCategory.Update, RiskTier.High),
        new("BITS", ServiceCategory.Update, RiskTier.High),
        new("edgeupdate", ServiceCategory.Update, RiskTier.Safe, ServiceStartType.Manual, "It only checks for Edge updates; Edge updates itself while it runs."),
        new("gupdate", ServiceCategory.Update, RiskTier.Safe, ServiceStartType.Manual, "It only checks for Google updates; Chrome updates itself while it runs."),
        // Telemetry.
        new("DiagTrack", ServiceCategory.Telemetry, RiskTier.Low, ServiceStartType.Disabled, "It sends diagnostic and usage data (telemetry) to Microsoft; nothing on the PC depends on it."),
        new("dmwappushservice", ServiceCategory.Telemetry, RiskTier.Low, ServiceStartType.Manual, "It routes device-management push messages, which a home PC does not receive."),
        new("WerSvc", ServiceCategory.Telemetry, RiskTier.Low, ServiceStartType.Manual, "It sends crash reports; Windows starts it when a program crashes."),
        // Devices and printing.
        new("Spooler", ServiceCategory.Devices, RiskTier.Medium, ServiceStartType.Manual, "It is only needed for printing and starts when something prints."),
        new("Fax", ServiceCategory.Devices, RiskTier.Safe, ServiceStartType.Disabled, "It is only used with a fax modem."),
        new("bthserv", ServiceCategory.Devices, RiskTier.Medium),
        new("WbioSrvc", ServiceCategory.Devices, RiskTier.Medium),
        // Network.
        new("RemoteRegistry", ServiceCategory.Network, RiskTier.Safe, ServiceStartType.Disabled, "It lets other computers edit this PC's registry."),
        new("lfsvc", ServiceCategory.Network, RiskTier.Medium),
        new("MapsBroker", ServiceCategory.Network, RiskTier.Safe, ServiceStartType.Manual, "It only updates offline maps."),
        // Media and gaming.
        new("WMPNetworkSvc", ServiceCategory.Media, RiskTier.Safe, ServiceStartType.Manual, "It shares the Windows Media Player library on the network."),
        new("XblAuthManager", ServiceCategory.Gaming, RiskTier.Low, ServiceStartType.Manual, "Only Xbox games and the Xbox app use it, and they start it."),
        new("XblGameSave", ServiceCategory.Gaming, RiskTier.Low, ServiceStartType.Manual, "It syncs Xbox game saves and starts when a game needs it."),
        new("XboxNetApiSvc", ServiceCategory.Gaming, RiskTier.Low, ServiceStartType.Manual, "Only Xbox Live multiplayer uses it."),
        new("XboxGipSvc", ServiceCategory.Gaming, RiskTier.Low, ServiceStartType.Manual, "It updates Xbox accessories and starts when one is plugged in."),
        // Other.
        new("SysMain", ServiceCategory.Other, RiskTier.Medium, ServiceStartType.Manual, "It preloads programs; on an SSD that gains little and costs disk time at sign-in."),
        new("WSearch", ServiceCategory.Other, RiskTier.Medium, ServiceStartType.AutomaticDelayed, "It indexes files for search; a delayed start keeps it out of the sign-in rush."),
        new("RetailDemo", ServiceCategory.Other, RiskTier.Safe, ServiceStartType.Disabled, "It runs the shop-display demo mode."),
        new("TrkWks", ServiceCategory.Other, RiskTier.Safe, ServiceStartType.Manual, "It tracks moved files on NTFS network shares."),
        new("PcaSvc", ServiceCategory.Other, RiskTier.Low, ServiceStartType.Manual, "It watches programs for compatibility problems."),
        new("WpcMonSvc", ServiceCategory.Other, RiskTier.Safe, ServiceStartType.Manual, "It is only used by Family Safety parental controls."),
        new("DPS", ServiceCategory.Other, RiskTier.Medium),
    ];

    /// <summary>
    /// Lookups ignore case, so a requested name such as "SPOOLER" finds the Spooler note.
    /// </summary>
    private static readonly Dictionary<string, ServiceNote> ByName = All.ToDictionary(n => n.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null for an unlisted name. Callers treat null as High risk, category Other and no
    /// recommendation, and it is never Essential.
    /// </summary>
    public static ServiceNote? Find(string name) => ByName.GetValueOrDefault(name);

    /// <summary>How eagerly a start type starts the service; a recommendation only ever lowers it.</summary>
    internal static int Rank(ServiceStartType type) => type switch
    {
        ServiceStartType.Disabled => 0,
        ServiceStartType.Manual => 1,
        ServiceStartType.AutomaticDelayed => 2,
        _ => 3,
    };

    /// <summary>The note's start type, when it is lighter than the current one.</summary>
    public static ServiceRecommendation? Recommend(ServiceNote? note, ServiceStartType current) =>
        note is { Recommended: { } type, Reason: { } reason } && Rank(current) > Rank(type) ? new ServiceRecommendation(type, reason) : null;
}
