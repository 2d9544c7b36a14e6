/*
 * Catalog enums: how often a vector occurs, and the probe kinds a detector can name.
 */
namespace CydeLix.Engines.AutoBeast.Catalog;

public enum Frequency { VeryCommon, Common, Occasional, Rare }

/// <summary>
/// DriveAttributor sends hiberfil, pagefile, swapfile, reserved and shadow storage results to their
/// own segments, and keeps every kind it lists out of the bloat total.
/// </summary>
public enum ProbeKind
{
    Hiberfil,
    Pagefile,
    Swapfile,
    ShadowStorage,
    ReservedStorage,
    ComponentStore,
    DriverStore,
    SquirrelVersions,
    AppxCaches,
    Vhdx,
    OrphanAppData,
    StorageSense,
    EventLogs,
    SearchIndex,
    OneDriveOnDemand,
    WindowsInstaller,
    PackageCache,
    ClickOnce,
    RecycleBin,
    WindowsOld,
    WindowsUpdateStore,
    FontCache,
    StoreCache,
    DeliveryOptimization,
    CapabilityAccessManager,
    CbsCabLoop,
    DriveFacts,
    SystemVolumeInformation,
    SteamLeftovers,
    DockerReclaimable,
    DevToolCaches,
    DefenderLogs,
    Recall,
    Backups,
    MobileSyncBackups,
    GameCaptures,
    DownloadsAging,
    MailStores,
    DatabaseSidecars,
    OemSupportDownloads,
    SymbolCaches,
    CompactOs,
}
