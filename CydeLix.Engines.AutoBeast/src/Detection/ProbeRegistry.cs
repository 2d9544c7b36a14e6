/*
 * Keeps a fixed lookup from each ProbeKind to the probe that handles it, so callers get a probe
 * through For instead of constructing one. Each probe is created once, when the class is first
 * used, and that same instance goes to every caller. Kinds lists the registered kinds, and For
 * returns null for a kind that has no entry, so callers must handle that case.
 */
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Detection.Probes;
namespace CydeLix.Engines.AutoBeast.Detection;
public static class ProbeRegistry
{
    /// <summary>
    /// This uses index initializers, so listing the same kind twice would keep the later probe
    /// rather than throw. A kind that is left out of this table makes For return null.
    /// </summary>
    private static readonly IReadOnlyDictionary<ProbeKind, IProbe> Probes = new Dictionary<ProbeKind, IProbe>
    {
        [ProbeKind.Hiberfil] = new HiberfilProbe(),
        [ProbeKind.Pagefile] = new PagefileProbe(),
        [ProbeKind.Swapfile] = new SwapfileProbe(),
        [ProbeKind.ShadowStorage] = new ShadowStorageProbe(),
        [ProbeKind.ReservedStorage] = new ReservedStorageProbe(),
        [ProbeKind.ComponentStore] = new ComponentStoreProbe(),
        [ProbeKind.DriverStore] = new DriverStoreProbe(),
        [ProbeKind.SquirrelVersions] = new SquirrelVersionsProbe(),
        [ProbeKind.AppxCaches] = new AppxCachesProbe(),
        [ProbeKind.Vhdx] = new VhdxProbe(),
        [ProbeKind.OrphanAppData] = new OrphanAppDataProbe(),
        [ProbeKind.StorageSense] = new StorageSenseProbe(),
        [ProbeKind.EventLogs] = new EventLogsProbe(),
        [ProbeKind.SearchIndex] = new SearchIndexProbe(),
        [ProbeKind.OneDriveOnDemand] = new OneDriveOnDemandProbe(),
        [ProbeKind.WindowsInstaller] = new WindowsInstallerProbe(),
        [ProbeKind.PackageCache] = new PackageCacheProbe(),
        [ProbeKind.ClickOnce] = new ClickOnceProbe(),
        [ProbeKind.RecycleBin] = new RecycleBinProbe(),
        [ProbeKind.WindowsOld] = new WindowsOldProbe(),
        [ProbeKind.WindowsUpdateStore] = new WindowsUpdateStoreProbe(),
        [ProbeKind.FontCache] = new FontCacheProbe(),
        [ProbeKind.StoreCache] = new StoreCacheProbe(),
        [ProbeKind.DeliveryOptimization] = new DeliveryOptimizationProbe(),
        [ProbeKind.CapabilityAccessManager] = new CapabilityAccessManagerProbe(),
        [ProbeKind.CbsCabLoop] = new CbsCabLoopProbe(),
        [ProbeKind.DriveFacts] = new DriveFactsProbe(),
        [ProbeKind.SystemVolumeInformation] = new SystemVolumeInformationProbe(),
        [ProbeKind.SteamLeftovers] = new SteamLeftoversProbe(),
        [ProbeKind.DockerReclaimable] = new DockerReclaimableProbe(),
        [ProbeKind.DevToolCaches] = new DevToolCachesProbe(),
        [ProbeKind.DefenderLogs] = new DefenderLogsProbe(),
        [ProbeKind.Recall] = new RecallProbe(),
        [ProbeKind.Backups] = new BackupsProbe(),
        [ProbeKind.MobileSyncBackups] = new MobileSyncBackupsProbe(),
        [ProbeKind.GameCaptures] = new GameCapturesProbe(),
        [ProbeKind.DownloadsAging] = new DownloadsAgingProbe(),
        [ProbeKind.MailStores] = new MailStoresProbe(),
        [ProbeKind.DatabaseSidecars] = new DatabaseSidecarsProbe(),
        [ProbeKind.OemSupportDownloads] = new OemSupportDownloadsProbe(),
        [ProbeKind.SymbolCaches] = new SymbolCachesProbe(),
        [ProbeKind.CompactOs] = new CompactOsProbe(),
    };
    /// <summary>
    /// TryGetValue stops an unknown kind from throwing KeyNotFoundException, and the caller gets
    /// null instead.
    /// </summary>
    public static IProbe? For(ProbeKind kind) => Probes.TryGetValue(kind, out var probe) ? probe : null;
    /// <summary>
    /// The keys are copied into a new array on every access, so callers get a snapshot that cannot
    /// change the registry.
    /// </summary>
    public static IReadOnlyCollection<ProbeKind> Kinds => Probes.Keys.ToArray();
}
