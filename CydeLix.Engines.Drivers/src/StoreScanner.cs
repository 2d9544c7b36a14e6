using System.Collections.Concurrent;
using System.Text;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Drivers;

// Reads the driver packages Windows knows about and measures what they really take.
//
// Each published package is matched to its driver store folder, whose files give the package's size.
internal static class StoreScanner
{
    /// <summary>
    /// Keyed by folder path without regard to case, so one folder reached by differently cased
    /// paths is measured once; entries live for the process, so a later scan reuses the first size
    /// found.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> FolderSizes = new(StringComparer.OrdinalIgnoreCase);

    public static string InfDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");

    public static string StorePath => Path.Combine(Tools.System32, "DriverStore", "FileRepository");

    // oem*.inf at the top level of the INF directory: the packages Windows knows.
    public static IEnumerable<string> ListPublishedInfs(string infDir)
    {
        try
        {
            // The list is materialized inside the try so that enumeration errors, which surface
            // lazily, are caught here rather than in the caller.
            return Directory.EnumerateFiles(infDir, "oem*.inf")
                .Where(f => DriverRules.IsPublishedName(Path.GetFileName(f)))
                .ToList();
        }
        catch (Exception ex)
        {
            Log.Debug($"INF directory could not be listed: {ex.Message}");
            // An unreadable INF directory yields an empty list, so the scan reports no packages
            // instead of failing.
            return [];
        }
    }

    // The driver store location of a published INF, or null when Windows doesn't report one.
    public static string? StoreLocation(string infPath)
    {
        var buffer = new StringBuilder(1024);
        // A false return, including a location longer than the 1024-character buffer, gives null
        // rather than a partial path.
        return Native.SetupGetInfDriverStoreLocationW(infPath, IntPtr.Zero, null, buffer,
            (uint)buffer.Capacity, out _)
            ? buffer.ToString()
            : null;
    }

    // OEM INFs are legacy ANSI. Cap at 8 MB; anything larger is skipped as an empty INF.
    public static string ReadInf(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Checked before reading so a huge file is never loaded into memory; the empty result then
        // parses as an INF with no fields.
        if (stream.Length > 8 * 1024 * 1024)
            return "";
        // A byte order mark, when present, overrides the ANSI default, so UTF-16 INFs still read
        // correctly.
        using var reader = new StreamReader(stream, Encoding.Default, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    // Package size: the total length of every file in the folder. Memoized per folder.
    private static long FolderSize(string folder)
    {
        // A failed or partial enumeration is cached too: the total counted before the error is
        // stored and returned from then on.
        return FolderSizes.GetOrAdd(folder, f =>
        {
            long total = 0;
            try
            {
                foreach (var file in new DirectoryInfo(f).EnumerateFiles("*", SearchOption.AllDirectories))
                    total += file.Length;
            }
            catch (Exception ex)
            {
                Log.Debug($"Size of {f} unavailable: {ex.Message}");
            }
            return total;
        });
    }

    // The signer of a store package: the Subject of its catalog file. The INF's CatalogFile directive is the
    // authority; when it's missing or absent from the folder, the first .cat in the folder is used.
    public static string? CatalogSigner(string folder, string? catalogFile)
    {
        try
        {
            // Only a bare file name is taken from the directive; one with a slash or backslash is ignored.
            string? cat = null;
            // Rejecting separators keeps the lookup inside the package folder; a declared
            // "..\x.cat" falls back to the folder's own catalogs.
            if (!string.IsNullOrWhiteSpace(catalogFile) && catalogFile.IndexOfAny(['\\', '/']) < 0)
            {
                var declared = Path.Combine(folder, catalogFile);
                if (File.Exists(declared))
                    cat = declared;
            }
            // With no usable directive, which .cat comes first depends on directory enumeration
            // order.
            cat ??= Directory.EnumerateFiles(folder, "*.cat").FirstOrDefault();
            if (cat == null)
                return null;
            var (sig, subject) = SignatureVerifier.Verify(cat);
            // Only a signature that verified yields a signer; unsigned and invalid catalogs both
            // report null, as does a missing catalog.
            return sig is DriverSignature.Unsigned or DriverSignature.Invalid ? null : subject;
        }
        catch (Exception ex)
        {
            Log.Debug($"Package signer for {folder} unavailable: {ex.Message}");
            return null;
        }
    }

    // `devices` lets a package record which devices use it.
    public static DriverStoreInfo Scan(IReadOnlyList<DeviceInfo> devices, bool elevated, string? infDir = null)
    {
        var infs = ListPublishedInfs(infDir ?? InfDirectory).ToList();

        // published INF of each package in use, and the devices using it
        var users = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // Devices whose INF isn't an oem*.inf name are left out, since only published packages can
        // appear in the scan.
        foreach (var device in devices.Where(d => d.InfName != null && DriverRules.IsPublishedName(d.InfName)))
        {
            if (!users.TryGetValue(device.InfName!, out var who))
                who = users[device.InfName!] = new List<string>();
            // Absent devices still count as users, so a package used only by a disconnected device
            // stays in use.
            who.Add(device.IsPresent ? device.Name : device.Name + " (not connected)");
        }

        // Each package is independent file IO plus a driver store lookup, so four are read in parallel.
        var raw = new (string PublishedName, string OriginalName, InfInfo Info, string? Store, long Size, string? Signer)[infs.Count];
        // Each iteration writes only its own slot of raw, so the array needs no locking and keeps
        // the order of infs.
        Parallel.For(0, infs.Count, new ParallelOptions { MaxDegreeOfParallelism = 4 }, i =>
        {
            var path = infs[i];
            var published = Path.GetFileName(path);
            InfInfo info;
            try { info = InfParser.Parse(ReadInf(path)); }
            catch (Exception ex)
            {
                Log.Debug($"{published} could not be read: {ex.Message}");
                // An unparsable INF still becomes a package with empty fields, so its size and
                // store folder are not lost.
                info = new InfInfo(null, null, null, null, null);
            }
            string? store = null;
            // Path.GetDirectoryName turns the reported INF path into its package folder; null
            // passes through as null.
            try { store = Path.GetDirectoryName(StoreLocation(path)); } catch { }
            // Falls back to the published name when the store folder doesn't give an original
            // name.
            var original = DriverRules.OriginalNameFromStoreFolder(store == null ? null : Path.GetFileName(store)) ?? published;
            raw[i] = (published, original, info, store, store == null ? 0 : FolderSize(store), store == null ? null : CatalogSigner(store, info.CatalogFile));
        });

        // Supersession compares packages, so it needs every parsed package first.
        var keys = raw.Select(r => new DriverRules.PackageKey(r.PublishedName, r.OriginalName,
            r.Info.Provider ?? "", r.Info.DriverDate, DriverRules.ParseVersion(r.Info.DriverVersion),
            users.ContainsKey(r.PublishedName))).ToList();
        // Runs only after Parallel.For returns, when every slot of raw is filled.
        var superseded = DriverRules.SupersededNames(keys);

        // Equal original names end up adjacent with the newest driver date first, under each
        // provider.
        var packages = raw.Select(r => new DriverPackage
        {
            PublishedName = r.PublishedName,
            OriginalName = r.OriginalName,
            Provider = r.Info.Provider ?? "Unknown",
            ClassName = r.Info.ClassName ?? "Unknown",
            Version = r.Info.DriverVersion,
            DateUtc = r.Info.DriverDate,
            StorePath = r.Store,
            SizeBytes = r.Size,
            InUse = users.ContainsKey(r.PublishedName),
            Devices = users.TryGetValue(r.PublishedName, out var who) ? who.Distinct().ToArray() : [],
            Superseded = superseded.Contains(r.PublishedName),
            Signer = r.Signer,
        })
        .OrderBy(p => p.Provider, StringComparer.OrdinalIgnoreCase)
        .ThenBy(p => p.OriginalName, StringComparer.OrdinalIgnoreCase)
        .ThenByDescending(p => p.DateUtc)
        .ToList();

        // SupersededBytes is always a part of TotalBytes, since both sum the same package sizes.
        return new DriverStoreInfo
        {
            IsElevated = elevated,
            Packages = packages,
            TotalBytes = packages.Sum(p => p.SizeBytes),
            SupersededBytes = packages.Where(p => p.Superseded).Sum(p => p.SizeBytes),
            StorePath = StorePath,
        };
    }
}
