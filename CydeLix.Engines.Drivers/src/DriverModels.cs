namespace CydeLix.Engines.Drivers;

/// <summary>
/// Everything <see cref="DriverInventoryEngine"/> knows about the machine's
/// driver store and devices — plain data, no live handles.
///
/// <para>
/// <b>A driver store package is not a device driver.</b>
/// <see cref="DriverStoreInfo"/> describes packages in the driver store,
/// while <see cref="DeviceInfo"/> describes present devices.
/// </para>
/// </summary>
public sealed record DriverStoreInfo
{
    /// <summary>
    /// True when driver-store enumeration had the elevation it needs.
    /// </summary>
    public bool IsElevated { get; init; }

    /// <summary>
    /// The driver packages in the store. Empty when enumeration could not
    /// proceed or found none.
    /// </summary>
    public IReadOnlyList<DriverPackage> Packages { get; init; } = [];

    /// <summary>Sum of <see cref="DriverPackage.SizeBytes"/>. 0 when unknown.</summary>
    public long TotalBytes { get; init; }

    /// <summary>
    /// Sum of the superseded packages' sizes.
    /// </summary>
    public long SupersededBytes { get; init; }

    /// <summary>The store's physical folder, e.g. <c>C:\Windows\System32\DriverStore\FileRepository</c>.</summary>
    public string StorePath { get; init; } = "";
}

/// <summary>
/// One driver package in the store — a row of <c>pnputil /enum-drivers</c>.
/// </summary>
public sealed record DriverPackage
{
    /// <summary>The <c>oemN.inf</c> name Windows indexes the package under.</summary>
    public string PublishedName { get; init; } = "";

    /// <summary>
    /// The .INF's name inside its own folder — what the vendor shipped,
    /// e.g. <c>nv_dispi.inf</c>.
    /// </summary>
    public string OriginalName { get; init; } = "";

    /// <summary>Driver provider string from the INF, e.g. "NVIDIA".</summary>
    public string Provider { get; init; } = "";

    /// <summary>Device class the package targets, e.g. "Display", "Net".</summary>
    public string ClassName { get; init; } = "";

    /// <summary>Package version as it appears in the store; "" when unknown.</summary>
    public string Version { get; init; } = "";

    /// <summary>Package date (UTC); null when unknown.</summary>
    public DateTime? DateUtc { get; init; }

    /// <summary>The package's physical folder in the driver store, e.g. <c>...\FileRepository\nv_dispi.inf_amd64_abc123</c>.</summary>
    public string StorePath { get; init; } = "";

    /// <summary>On-disk size of the package folder; 0 when unknown.</summary>
    public long SizeBytes { get; init; }

    /// <summary>
    /// True when a device on this machine is currently bound to the package.
    /// </summary>
    public bool InUse { get; init; }

    /// <summary>
    /// Device instance ids bound to this package.
    /// </summary>
    public string[] Devices { get; init; } = [];

    /// <summary>
    /// True when the package is superseded — an older version of a newer
    /// package of the same kind.
    /// </summary>
    public bool Superseded { get; init; }

    /// <summary>
    /// The package's signer.
    /// </summary>
    public string Signer { get; init; } = "";
}

/// <summary>
/// One present Plug-and-Play device and its current problem state.
/// </summary>
public sealed record DeviceInfo
{
    /// <summary>
    /// The PnP instance id, e.g.
    /// <c>PCI\VEN_10DE&amp;DEV_2B8C&amp;SUBSYS_...\4&amp;1F2A0C23&amp;0&amp;0008</c>.
    /// Defaults to "".
    /// </summary>
    public string InstanceId { get; init; } = "";

    /// <summary>Friendly display name shown in Device Manager, e.g. "NVIDIA GeForce RTX 4060". Defaults to "".</summary>
    public string Name { get; init; } = "";

    /// <summary>Device class, e.g. "Display", "Net", "USB". Defaults to "".</summary>
    public string ClassName { get; init; } = "";

    /// <summary>Device class GUID, e.g. <c>{4d36e968-e325-11ce-bfc1-08002be10318}</c>.</summary>
    public string ClassGuid { get; init; } = "";

    /// <summary>Manufacturer string, e.g. "NVIDIA" / "Intel Corporation".</summary>
    public string Manufacturer { get; init; } = "";

    /// <summary>Driver provider — who authored the bound driver package.</summary>
    public string DriverProvider { get; init; } = "";

    /// <summary>Driver version; null when the device reports none.</summary>
    public string DriverVersion { get; init; }

    /// <summary>Driver date (UTC); null when the device reports none.</summary>
    public DateTime? DriverDateUtc { get; init; }

    /// <summary>The bound driver's <c>oemNN.inf</c> name in the driver store, e.g. "oem176.inf"; null when none.</summary>
    public string InfName { get; init; }

    /// <summary>The service driving the device, e.g. <c>nvlddmkm</c>; null when none.</summary>
    public string Service { get; init; }

    /// <summary>
    /// The device's hardware id; null when none is known.
    /// </summary>
    public string HardwareId { get; init; }

    /// <summary>
    /// Bus location string, e.g. "PCI bus 1, device 0, function 0".
    /// </summary>
    public string LocationInfo { get; init; }

    /// <summary>True for a device currently present.</summary>
    public bool IsPresent { get; init; }

    /// <summary>
    /// The device's status. See <see cref="DeviceStatus"/>.
    /// </summary>
    public DeviceStatus Status { get; init; } = DeviceStatus.Unknown;

    /// <summary>
    /// The raw <c>ConfigManagerErrorCode</c> (<c>CM_PROB_*</c>), or null when
    /// the device reported none.
    /// </summary>
    public int? ProblemCode { get; init; }

    /// <summary>
    /// The problem this device is reporting.
    /// </summary>
    public DeviceProblem Problem { get; init; } = DeviceProblem.None;

    /// <summary>
    /// True when the bound driver package ships with Windows itself.
    /// </summary>
    public bool IsInbox { get; init; }

    /// <summary>
    /// True when removing this device's bound driver is likely to cost the
    /// user their display, network or boot disk — a heuristic, never a ruling.
    /// </summary>
    public bool IsCritical { get; init; }

    /// <summary>
    /// True for a display device; null when unknown.
    /// </summary>
    public bool? IsGpu { get; init; }

    /// <summary>
    /// The vendor's marketing version of the driver, when known; otherwise null.
    /// </summary>
    public string MarketingVersion { get; init; }

    /// <summary>
    /// When the driver was installed on this machine (UTC), or null when unknown.
    /// </summary>
    public DateTime? InstalledUtc { get; init; }

    /// <summary>
    /// When the driver was first installed on this machine (UTC), or null when unknown.
    /// </summary>
    public DateTime? FirstInstalledUtc { get; init; }

    /// <summary>
    /// The device's most recent Plug and Play arrival (UTC), or null when
    /// the log holds nothing for it.
    /// </summary>
    public DateTime? LastArrivalUtc { get; init; }

    /// <summary>
    /// The device's most recent removal (UTC), or null when none is known.
    /// </summary>
    public DateTime? LastRemovalUtc { get; init; }
}
