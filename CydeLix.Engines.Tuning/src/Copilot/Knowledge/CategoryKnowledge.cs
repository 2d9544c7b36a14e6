/*
 * Holds a fixed catalog of scan categories, each with plain-language text about what it is and how
 * risky it is to clean, and maps a category key or a finding id to its catalog entry. CategoryInfo
 * is an immutable positional record. Four optional init-only properties add path, age, exclusion
 * and tier notes to the entries that set them. CategoryKnowledge keeps the entries in one static
 * array built by a static initializer and exposes it through All. Find searches that array in
 * three passes: exact key, then id prefix, then partial prefix. Array order decides which entry
 * wins whenever more than one entry matches in a pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CydeLix.Engines.Tuning.Copilot.Knowledge;

/// <summary>A scan category in plain language: what it is, and what removing it really costs.</summary>
/// <param name="Key">The category key.</param>
/// <param name="IdPrefix">Prefix shared by every finding id of the category, used to match ids to entries.</param>
/// <param name="Name">Display name.</param>
/// <param name="Risk">safe, low, medium or high.</param>
/// <param name="What">What the category is, in one sentence a non-expert understands.</param>
/// <param name="WhyRisk">Why the risk level is what it is.</param>
/// <param name="WhatHappens">The honest consequence of cleaning it.</param>
/// <param name="SafeAnswer">The one-line answer to "can I delete this safely?".</param>
public sealed record CategoryInfo(
    string Key,
    string IdPrefix,
    string Name,
    string Risk,
    string What,
    string WhyRisk,
    string WhatHappens,
    string SafeAnswer)
{
    /// <summary>
    /// Folder locations shown for the category, written with environment-variable tokens such as
    /// %TEMP% or %LOCALAPPDATA%; nothing in this class expands them. It defaults to an empty array
    /// rather than null, so callers can enumerate it without a null check. In the catalog below,
    /// only the windows.temp and apps.dev.caches entries set it.
    /// </summary>
    public string[] Paths { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Note on which files are old enough to be included, or null when unset. Only windows.temp
    /// (one day) and apps.dev.caches (seven days, lock files skipped) set it, so callers must
    /// handle null for every other entry.
    /// </summary>
    public string? AgeNote { get; init; }
    /// <summary>
    /// Text listing what the category leaves alone, or null when unset. In the catalog, only
    /// apps.dev.caches sets it.
    /// </summary>
    public string? NeverTouches { get; init; }
    /// <summary>
    /// Tier label as free text. Only apps.dev.caches sets it, to Aggressive, and every other entry
    /// leaves it null. Nothing in this class reads it.
    /// </summary>
    public string? TierNote { get; init; }
}

/// <summary>
/// The scan categories in plain language, so the assistant explains what a category is and what removing it really costs.
/// </summary>
public static class CategoryKnowledge
{
    /// <summary>Every category.</summary>
    public static IReadOnlyList<CategoryInfo> All => Items;

    /// <summary>Finds a category by key ("browsers") or by any finding id it produced ("browser.firefox.cache"). Null when unknown.</summary>
    public static CategoryInfo? Find(string idOrKey)
    {
        // First pass is an exact, case-insensitive match on Key, so "Browsers" and "browsers" both
        // return the browser caches entry. idOrKey must not be null, because the second pass calls
        // StartsWith on it.
        var exact = Items.FirstOrDefault(i => i.Key.Equals(idOrKey, StringComparison.OrdinalIgnoreCase));
        // An exact key wins before any prefix test, which matters because keys and prefixes
        // overlap. "browser.history" resolves here to its own entry; in the next pass it would
        // first meet the browsers entry, since it starts with that entry's prefix "browser.".
        if (exact != null) return exact;
        // Second pass treats the input as a finding id that begins with an entry's IdPrefix,
        // compared case-insensitively. FirstOrDefault returns the earliest entry in array order.
        // For "windows.update.cache.sd", the scan passes windows.temp and the other earlier
        // entries and stops at the Windows Update downloads entry, whose prefix is
        // "windows.update". A finding id such as "browser.history.edge" also starts with
        // "browser.", so it returns the browser caches entry, which is listed first.
        var byPrefix = Items.FirstOrDefault(i => idOrKey.StartsWith(i.IdPrefix, StringComparison.OrdinalIgnoreCase));
        // Last pass runs the test the other way round, for a partial key shorter than any prefix.
        // "windows" begins with no IdPrefix, but "windows.temp" is the first prefix that starts
        // with "windows", so that entry is returned. An empty string is a prefix of every
        // IdPrefix, so it yields the first entry, browsers. Input that fails all three tests is
        // not in the catalog and yields null.
        return byPrefix ?? Items.FirstOrDefault(i => i.IdPrefix.StartsWith(idOrKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The catalog itself: 24 entries with distinct keys. Because every Find pass returns the first
    /// match, position is part of behavior. An entry whose IdPrefix is a prefix of another entry's
    /// prefix claims that entry's ids if it comes first, as "browser." does with ids under
    /// browser.history. Insert new entries with that in mind. Keep Risk to the four values the
    /// record documents (safe, low, medium, high), which every entry here uses. Some entries, such
    /// as windows.prefetch and pagefile, carry advice to leave the item alone rather than notes on
    /// cleaning it.
    /// </summary>
    private static readonly CategoryInfo[] Items =
    {
        new("browsers", "browser.", "Browser caches", "safe",
            What: "Copies of web pages, images and scripts your browser keeps so sites load faster on the next visit.",
            WhyRisk: "Nothing personal lives here: history, passwords and cookies are separate and untouched.",
            WhatHappens: "After cleaning, the first visit to each site is a touch slower while the cache refills.",
            SafeAnswer: "Browser caches are rebuilt automatically and hold no logins or history."),

        new("windows.temp", "windows.temp", "Temporary files", "safe",
            What: "Scratch files programs create while working (installers unpacking, documents being edited, downloads in progress) and forget to delete.",
            WhyRisk: "The cleaner skips files modified in the last day, so nothing an app is still using is touched.",
            WhatHappens: "Apps recreate what they need; a rare installer may ask you to restart it.",
            SafeAnswer: "Temp files older than a day are leftovers by definition.")
        {
            Paths = new[] { "%TEMP%", @"C:\Windows\Temp" },
            AgeNote = "only files older than a day",
        },

        new("recyclebin", "recyclebin", "Recycle Bin", "safe",
            What: "Files you deleted in Explorer, kept until the bin is emptied. They still take full space on the drive.",
            WhyRisk: "Emptying it is the point of the bin: anything there was already deleted by you.",
            WhatHappens: "Once emptied, files are gone for good (the vault does not hold Recycle Bin contents), so check it first.",
            SafeAnswer: "Emptying the Recycle Bin removes files you already chose to delete; glance through it first."),

        new("windows.thumbcache", "windows.thumbcache", "Thumbnail cache", "safe",
            What: "The small preview images Explorer shows for photos and videos, stored so folders open quickly.",
            WhyRisk: "Explorer regenerates thumbnails on demand.",
            WhatHappens: "Folders full of photos open a little slower the first time after cleaning.",
            SafeAnswer: "The thumbnail cache is rebuilt as you browse."),

        new("windows.iconcache", "windows.iconcache", "Icon cache", "safe",
            What: "Cached copies of app and file-type icons.",
            WhyRisk: "Windows rebuilds it at the next sign-in.",
            WhatHappens: "Icons may flicker or show generic for a moment until the cache is rebuilt.",
            SafeAnswer: "The icon cache is safe to clear; Windows rebuilds it, and clearing it fixes wrong or blank icons."),

        new("windows.update.cache", "windows.update", "Windows Update downloads", "low",
            What: "Update packages Windows downloaded into SoftwareDistribution, plus Delivery Optimization's peer-sharing cache.",
            WhyRisk: "Installed updates no longer need their downloads; a pending update is simply downloaded again.",
            WhatHappens: "Cleaning it needs administrator rights and can clear a stuck update. Windows Update may re-download something in progress.",
            SafeAnswer: "Update downloads are safe to remove once updates have installed; it even fixes some stuck updates."),

        new("windows.deliveryoptimization", "windows.deliveryoptimization", "Delivery Optimization cache", "low",
            What: "Update files Windows keeps to share with other PCs on your network or the internet.",
            WhyRisk: "It is a pure cache; Windows Update refills it as needed.",
            WhatHappens: "Needs administrator rights. Nothing changes for you except a few GB back.",
            SafeAnswer: "The Delivery Optimization cache is safe to remove."),

        new("windows.old", "windows.old", "Previous Windows installation (Windows.old)", "high",
            What: "The previous version of Windows kept after a feature update or reinstall so you can roll back within ten days.",
            WhyRisk: "Removing it means you cannot go back to the previous version, and any files that only existed in the old profile are gone with it.",
            WhatHappens: "Wait until the new version has been stable for a week or two, copy anything you still need from Windows.old\\Users, then remove it through the cleaner (not by hand). Needs administrator rights.",
            SafeAnswer: "Windows.old is safe to remove once you are sure you will not roll back; check Windows.old\\Users first."),

        new("logs", "logs", "Log files", "low",
            What: "Text logs written by Windows and applications for troubleshooting.",
            WhyRisk: "Logs only matter while you are chasing a problem; old ones are noise.",
            WhatHappens: "Nothing changes; apps start new logs.",
            SafeAnswer: "Old log files are safe to remove; keep them only if you are troubleshooting something right now."),

        new("windows.crashdumps", "windows.crashdumps", "Crash dumps", "safe",
            What: "Memory snapshots written when an app crashed, used by developers to diagnose the crash.",
            WhyRisk: "They are only useful to whoever is debugging that app.",
            WhatHappens: "Nothing changes.",
            SafeAnswer: "Crash dumps are safe to remove unless you are sending one to a developer."),

        new("windows.minidump", "windows.minidump", "System memory dumps", "safe",
            What: "Small kernel dumps written when Windows blue-screened; they name the driver that crashed.",
            WhyRisk: "The cleaner keeps the newest one so a blue screen can still be diagnosed.",
            WhatHappens: "Needs administrator rights.",
            SafeAnswer: "Old minidumps are safe to remove; the most recent one is kept for diagnosis."),

        new("windows.wer", "windows.wer", "Error reports", "safe",
            What: "Windows Error Reporting queues: reports about app crashes waiting to be sent to Microsoft, plus copies already sent.",
            WhyRisk: "They serve Microsoft's statistics, not your PC.",
            WhatHappens: "Nothing changes.",
            SafeAnswer: "Error reports are safe to remove."),

        new("gaming.shadercache", "gaming.shadercache", "Shader caches", "low",
            What: "Files games save so they start faster the second time: the GPU's compiled shader programs (NVIDIA, AMD, Intel, DirectX, Steam).",
            WhyRisk: "Games rebuild them automatically, but the first launch after clearing stutters while they compile.",
            WhatHappens: "Clear them after a GPU driver update, when a game stutters on effects it used to handle, or when you are short on space; otherwise leave them.",
            SafeAnswer: "Shader caches are safe to clear; expect a slower, stuttery first launch per game while they rebuild."),

        new("installers.leftover", "installers.", "Leftover installers", "medium",
            What: "Setup files (.exe, .msi, .zip) sitting in Downloads and temp folders long after the program was installed.",
            WhyRisk: "Some installers are the only copy of a program you may want to reinstall later; the cleaner lists them so you can uncheck any.",
            WhatHappens: "Quarantined for 30 days like everything else.",
            SafeAnswer: "Old installers are usually safe to remove; keep the ones you cannot download again."),

        new("leftovers", "leftovers.", "Uninstall leftovers", "medium",
            What: "Folders and registry entries left behind by programs that were uninstalled.",
            WhyRisk: "Matching is heuristic: an orphaned folder might belong to a portable app you still use, so review the list.",
            WhatHappens: "Quarantined; registry entries are backed up before removal.",
            SafeAnswer: "Uninstall leftovers are usually safe to remove after a glance at the list."),

        new("windows.prefetch", "windows.prefetch", "Prefetch", "high",
            What: "Small files Windows uses to load programs faster by remembering which files they touch at startup.",
            WhyRisk: "Deleting it makes every program start slower until Windows relearns; it saves almost no space. The cleaner leaves it alone by default.",
            WhatHappens: "Nothing good; leave it.",
            SafeAnswer: "Prefetch is not worth deleting: it makes programs start slower and saves a few MB."),

        new("windows.componentstore", "windows.componentstore", "Component store cleanup (WinSxS)", "low",
            What: "Superseded versions of Windows system files kept in WinSxS for update rollback.",
            WhyRisk: "Runs DISM's own cleanup, which only drops versions that are no longer needed; never delete WinSxS files by hand.",
            WhatHappens: "Needs administrator rights and a few minutes; you can no longer uninstall updates that were cleaned up.",
            SafeAnswer: "Component store cleanup is safe through the cleaner (it runs DISM); never delete WinSxS by hand."),

        new("apps.discord.cache", "apps.discord", "Discord cache", "safe",
            What: "Images, GIFs and media Discord downloaded for chats you viewed.",
            WhyRisk: "Discord re-downloads anything it needs.",
            WhatHappens: "Nothing changes.",
            SafeAnswer: "The Discord cache is safe to clear."),

        new("apps.spotify.cache", "apps.spotify", "Spotify cache", "low",
            What: "Songs Spotify cached for smooth playback (not your offline downloads).",
            WhyRisk: "Offline downloads are kept separately and are not touched.",
            WhatHappens: "Songs buffer again on first play.",
            SafeAnswer: "The Spotify cache is safe to clear; offline downloads stay."),

        new("apps.teams.cache", "apps.teams", "Teams cache", "safe",
            What: "Cached media and web data from Microsoft Teams.",
            WhyRisk: "Clearing it fixes a surprising number of Teams glitches.",
            WhatHappens: "Teams may ask you to sign in again.",
            SafeAnswer: "The Teams cache is safe to clear and often fixes Teams problems."),

        new("apps.dev.caches", "apps.dev", "Developer package caches", "medium",
            What: "Download caches of npm, Yarn, pip, NuGet (http-cache, plugins-cache, v3-cache), Gradle, Cargo and Go: the copies package managers keep so a restore does not download twice.",
            WhyRisk: "Rebuilding a large project re-downloads packages, which can take a while offline; that is the only cost.",
            WhatHappens: "Nothing breaks; the next restore or build re-downloads what it needs. Lock files are skipped.",
            SafeAnswer: "Developer caches are safe to clear if you have a fast connection; builds re-download packages.")
        {
            Paths = new[]
            {
                @"%LOCALAPPDATA%\npm-cache", @"%APPDATA%\npm-cache", @"%LOCALAPPDATA%\Yarn\Cache",
                @"%LOCALAPPDATA%\pip\cache", @"%LOCALAPPDATA%\NuGet\http-cache", @"%LOCALAPPDATA%\NuGet\plugins-cache",
                @"%LOCALAPPDATA%\NuGet\v3-cache", @"%USERPROFILE%\.gradle\caches", @"%USERPROFILE%\.cargo\registry\cache", @"%LOCALAPPDATA%\go-build",
            },
            AgeNote = "only files older than 7 days; *.lock files are skipped",
            NeverTouches = @"node_modules folders inside your projects, the NuGet global packages folder (~/.nuget/packages), ~/.cargo outside its registry cache, virtual environments and source code",
            TierNote = "Aggressive",
        },

        new("browser.history", "browser.history", "Browser history and cookies", "medium",
            What: "Your browsing history and site cookies.",
            WhyRisk: "CydeLix does not clean history or cookies: clearing cookies signs you out of every site. Do that in the browser itself if you want to.",
            WhatHappens: "Not something the cleaner touches.",
            SafeAnswer: "CydeLix leaves browser history and cookies alone; clear them in the browser if you want to."),

        new("pagefile", "pagefile", "pagefile.sys", "high",
            What: "Windows' swap file, used when memory runs short and for crash dumps.",
            WhyRisk: "Deleting or shrinking it causes out-of-memory errors; leave it on automatic.",
            WhatHappens: "Nothing good; leave it.",
            SafeAnswer: "pagefile.sys should stay; Windows manages it and needs it."),

        new("hiberfil", "hiberfil", "hiberfil.sys", "medium",
            What: "The memory image used by Hibernate and Fast Startup.",
            WhyRisk: "It cannot be deleted directly; turning hibernation off (powercfg /hibernate off, administrator) removes it and disables Fast Startup and Hibernate.",
            WhatHappens: "Boot is a little slower without Fast Startup; laptops lose Hibernate.",
            SafeAnswer: "hiberfil.sys goes away only by turning hibernation off; fine on a desktop that never hibernates."),
    };
}
