/*
 * Declares the Appx domain's two catalogue entries as static VectorDefinition data, with no logic
 * of their own. The Store cache entry is detected and cleared through the StoreCache probe kind
 * and is a Command remediation naming wsreset.exe, so it is marked not reversible. The web caches
 * entry is a Quarantine remediation: its detector gets the AppxCaches probe kind plus the
 * "chromium" argument, while its remediator is built from the kind alone, and anything it moves
 * lands in the vault, where it can be restored.
 */
using CydeLix.Core.Settings;

namespace CydeLix.Engines.AutoBeast.Catalog;

/// <summary>
/// Appx domain: the caches of packaged (Store) apps that belong to the apps themselves rather than
/// to a browser host. The Store's own cache is reset with wsreset.exe; Chromium caches inside
/// packaged hosts are the "chromium" mode of the Appx caches probe.
/// </summary>
internal static class AppxVectors
{
    /// <summary>
    /// The list is built once, when the class is first used. It can refer to AppxCachesChromium
    /// even though that is declared further down, because a const is fixed at compile time and has
    /// no initialisation order.
    /// </summary>
    public static IReadOnlyList<VectorDefinition> All { get; } =
    [
        new VectorDefinition
        {
            // TypicalMinBytes and TypicalMaxBytes are mebibyte shifts: 10L << 20 is 10 MiB and
            // 500L << 20 is 500 MiB. In the second entry, 20L << 20 is 20 MiB and 2000L << 20 is
            // 2000 MiB.
            Id = "appx.store-cache",
            Name = "Microsoft Store cache",
            Description = "The Microsoft Store keeps downloaded catalogue data and images in its LocalCache folder. wsreset.exe, the tool Windows ships for it, clears the cache without touching installed apps or the account.",
            Domain = BloatDomain.Appx,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Command,
            Tool = "wsreset.exe",
            RequiresElevation = false,
            Reversible = false,
            Undo = "None needed: the Store downloads its catalogue data again the next time it opens.",
            Consent = "After this the Microsoft Store opens once and loads its pages again. Installed apps, purchases and your sign-in are not affected.",
            RestorePoint = RestorePointMode.Fresh,
            TypicalMinBytes = 10L << 20,
            TypicalMaxBytes = 500L << 20,
            Sources = ["https://learn.microsoft.com/en-us/windows/apps/design/app-settings/store-and-retrieve-app-data"],
            Icon = "store",
            ItemNoun = "cache file",
            Detector = new ProbeDetector(ProbeKind.StoreCache),
            Remediator = new ProbeRemediator(ProbeKind.StoreCache),
            LockingProcesses = ["winstore.app"],
        },
        new VectorDefinition
        {
            Id = "appx.webview2.cache",
            Name = "Packaged app web caches",
            Description = "Store apps built on WebView2 or Chromium keep Cache, Code Cache and GPU cache folders under their LocalCache. They are rebuilt on the next start of the app; settings and sign-ins live elsewhere.",
            Domain = BloatDomain.Appx,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Safe,
            MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.Quarantine,
            Tool = "Vault move of the Chromium cache folders inside packaged apps' LocalCache",
            RequiresElevation = false,
            Reversible = true,
            Undo = "Restored from the vault (Vault > Undo); the caches regenerate on their own otherwise.",
            Consent = "After this packaged apps load their web content again on the next start. App settings, saved data and sign-ins are not affected.",
            RestorePoint = RestorePointMode.Recent,
            TypicalMinBytes = 20L << 20,
            TypicalMaxBytes = 2000L << 20,
            Sources = ["https://learn.microsoft.com/en-us/microsoft-edge/webview2/concepts/user-data-folder"],
            Icon = "package",
            ItemNoun = "cache folder",
            Detector = new ProbeDetector(ProbeKind.AppxCaches, AppxCachesChromium),
            Remediator = new ProbeRemediator(ProbeKind.AppxCaches),
        },
    ];

    /// <summary>
    /// Only the detector receives this argument; the remediator for the same probe kind is
    /// constructed without one.
    /// </summary>
    private const string AppxCachesChromium = "chromium";
}
