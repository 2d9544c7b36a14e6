using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Drivers;

/// <summary>
/// Drivers that are publicly known to let any program reach the kernel, the kind Microsoft's
/// vulnerable driver blocklist refuses. The list ships in VulnerableDrivers.json beside this file.
/// An entry names the driver files and, where known, the version that fixed the fault and the TBS
/// hashes of the certificates that signed the vulnerable builds. A certificate hash match is a
/// <see cref="VulnerableMatch.Hash"/> match; a name and version fit alone is only a
/// <see cref="VulnerableMatch.Name"/> (possible) match, because the publisher was not confirmed.
/// </summary>
internal sealed class VulnerableDriverCatalog
{
    private const string ResourceName = "CydeLix.Engines.Drivers.VulnerableDrivers.json";

    /// <summary>One row of VulnerableDrivers.json. FixedIn is the first good version, when one exists.</summary>
    internal sealed record Entry(string[] Files, string Product, string Detail, string? FixedIn = null, string[]? CertHashes = null);

    private static readonly Lazy<VulnerableDriverCatalog> Shipped = new(Load);

    public static VulnerableDriverCatalog Instance => Shipped.Value;

    private readonly Dictionary<string, List<(Entry Entry, Version? FixedIn, HashSet<string> Hashes)>> _byName =
        new(StringComparer.OrdinalIgnoreCase);

    internal VulnerableDriverCatalog(IEnumerable<Entry> entries)
    {
        foreach (var e in entries)
        {
            var row = (e, DriverRules.ParseVersion(e.FixedIn),
                new HashSet<string>(e.CertHashes ?? [], StringComparer.OrdinalIgnoreCase));
            foreach (var file in e.Files)
            {
                var key = Key(file);
                if (!_byName.TryGetValue(key, out var list))
                    _byName[key] = list = [];
                list.Add(row);
            }
        }
    }

    internal static VulnerableDriverCatalog Parse(string json) => new(RpcJson.Deserialize<Entry[]>(json) ?? []);

    private static VulnerableDriverCatalog Load()
    {
        try
        {
            using var stream = typeof(VulnerableDriverCatalog).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new FileNotFoundException(ResourceName);
            using var reader = new StreamReader(stream);
            return Parse(reader.ReadToEnd());
        }
        catch (Exception ex)
        {
            // An unreadable list leaves the kernel page without the check rather than without the page.
            Log.Warn($"Vulnerable driver list unavailable: {ex.Message}");
            return new VulnerableDriverCatalog([]);
        }
    }

    /// <summary>The numeric file version of a version resource; null when the file has none (all parts 0).</summary>
    public static Version? ToVersion(int major, int minor, int build, int revision)
        => (major | minor | build | revision) <= 0 ? null : new Version(major, minor, build, revision);

    public KnownVulnerable? Lookup(FileFingerprint f)
    {
        // The version resource's InternalName still names a driver that was renamed on disk.
        foreach (var name in new[] { f.FileName, f.InternalName })
        {
            if (string.IsNullOrWhiteSpace(name) || !_byName.TryGetValue(Key(name), out var rows))
                continue;
            foreach (var (entry, fixedIn, hashes) in rows)
            {
                // An unknown version cannot prove the fixed build, so it stays a candidate.
                if (fixedIn is not null && f.Version is not null && f.Version >= fixedIn)
                    continue;
                bool hashed = f.RootHash is not null || f.LeafHash is not null;
                if (hashes.Count > 0 && hashed)
                {
                    if ((f.RootHash is not null && hashes.Contains(f.RootHash)) || (f.LeafHash is not null && hashes.Contains(f.LeafHash)))
                        return new KnownVulnerable(VulnerableMatch.Hash, entry.Product, entry.Detail);
                    // Signed by someone else than the listed builds: the same name, not that driver.
                    continue;
                }
                return new KnownVulnerable(VulnerableMatch.Name, entry.Product, entry.Detail);
            }
        }
        return null;
    }

    /// <summary>"RTCore64.sys" and an InternalName of "RTCore64" are one key.</summary>
    private static string Key(string name)
    {
        name = name.Trim();
        return name.EndsWith(".sys", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }
}
