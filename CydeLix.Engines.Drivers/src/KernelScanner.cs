/*
 * Builds an inventory of kernel and file-system drivers by reading their service keys from the
 * registry, then checking each driver's file in parallel for existence, version details,
 * signature, a vulnerable-driver catalog match and an HVCI estimate. EnumerateDriverStates first
 * takes a snapshot of the live service states. Scan joins that snapshot to the registry entries by
 * service name. GetFacts caches its per-file results in the shared static Facts dictionary, keyed
 * by path and write time, so a later scan only reworks files that changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using CydeLix.Core.Logging;

#pragma warning disable CA1416

namespace CydeLix.Engines.Drivers;

/// <summary>
/// Inventories kernel drivers registered on the system: walks
/// SYSTEM\CurrentControlSet\Services for entries whose Type is
/// SERVICE_KERNEL_DRIVER or SERVICE_FILE_SYSTEM_DRIVER, joins against the live
/// service state, resolves the image path (normalising the nt-object forms the
/// loader stores, e.g. \SystemRoot\system32\drivers\x.sys), and runs the Authenticode
/// + fingerprint checks. The registry walk is cheap; signature validation is
/// the expense, so file work is cached and parallelised.
/// </summary>
internal static class KernelScanner
{
    private sealed record FileFacts(
        string? Company,
        string? Version,
        string? Description,
        DriverSignature Signature,
        string? Signer,
        KnownVulnerable? Vulnerable,
        bool? Hvci);

    /// <summary>
    /// Keyed by the lower-cased path plus the last-write ticks, so rewriting a file in place
    /// creates a new key and the stale entry is simply never hit again.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Path, long Stamp), FileFacts> Facts = new();

    /// <summary>
    /// Returns an empty list when the Services key cannot be opened. The result is sorted by name,
    /// ignoring case. A cancelled token surfaces as an OperationCanceledException from the parallel
    /// pass.
    /// </summary>
    public static List<KernelDriverInfo> Scan(bool withSignatures, CancellationToken ct = default)
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        Dictionary<string, (string? Name, string? Display, uint CodeState)> live = EnumerateDriverStates();

        // Pass 1 (registry) is cheap.
        var raw = new List<(string Name, int Type, int Start, string? ImagePath, string? Display)>();
        using (var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
        {
            if (services is null)
                return [];

            foreach (string name in services.GetSubKeyNames())
            {
                try
                {
                    using var key = services.OpenSubKey(name);
                    if (key?.GetValue("Type") is not int type ||
                        type is not (DriverConstants.ServiceKernelDriver or DriverConstants.ServiceFileSystemDriver))
                        continue;
                    // A missing or non-integer Start value falls back to 3, the registry code for
                    // demand start.
                    int start = key.GetValue("Start") is int s ? s : 3;
                    string? image = DriverRules.NormalizeImagePath(
                        key.GetValue("ImagePath") as string, name, windows);
                    string? display = key.GetValue("DisplayName") as string;
                    raw.Add((name, type, start, image, display));
                }
                catch (Exception x)
                {
                    // A service key that throws while being read is logged and skipped, so one bad
                    // entry does not abort the inventory.
                    Log.Debug($"Service {name} could not be read: {x.Message}");
                }
            }
        }

        // Pass 2 (files): fingerprint + Authenticode reads fan out across cores.
        var results = new KernelDriverInfo[raw.Count];
        // Each iteration writes only its own slot of results, so the array needs no locking.
        // Parallelism is clamped to between 2 and 8 regardless of core count.
        Parallel.For(0, raw.Count, new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 2, 8),
            CancellationToken = ct,
        }, i =>
        {
            var (name, type, start, imagePath, display) = raw[i];
            bool exists = false;
            try { exists = imagePath is not null && System.IO.File.Exists(imagePath); }
            catch { /* malformed path from a hostile/corrupt registry value */ }

            FileFacts? facts = null;
            // Facts are gathered only for files that exist when signatures are requested. This is
            // what makes the facts! dereference for Signature below non-null.
            if (exists && withSignatures)
                facts = GetFacts(imagePath!);

            // On a miss, liveInfo is the default tuple with Name null, which the State mapping
            // reads as an inactive driver.
            live.TryGetValue(name, out var liveInfo);

            // The live display name wins. Otherwise the registry DisplayName is used unless it is
            // empty or starts with '@', a form that holds a resource reference rather than
            // readable text.
            var driverStart = DriverRules.StartFromRegistry(start);
            results[i] = new KernelDriverInfo
            {
                Name = name,
                DisplayName = liveInfo.Display ?? (display is { Length: > 0 } d && !d.StartsWith('@') ? d : null),
                ImagePath = imagePath,
                FileExists = exists,
                Type = type == DriverConstants.ServiceKernelDriver
                    ? KernelDriverType.Kernel : KernelDriverType.FileSystem,
                Start = driverStart,
                State = liveInfo.Name is null ? DriverState.Inactive
                    : liveInfo.CodeState == DriverConstants.ServiceRunning ? DriverState.Running
                    : liveInfo.CodeState == DriverConstants.ServiceStopped ? DriverState.Inactive
                    : DriverState.Other,
                Company = facts?.Company,
                FileVersion = facts?.Version,
                Description = facts?.Description,
                Signature = withSignatures
                    ? (exists ? facts!.Signature : DriverSignature.NotChecked)
                    : DriverSignature.NotChecked,
                Signer = facts?.Signer,
                KnownVulnerable = facts?.Vulnerable,
                HvciCompatible = facts?.Hvci,
                Orphaned = driverStart is DriverStart.Boot or DriverStart.System or DriverStart.Auto && !exists,
            };
        });
        return results.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// If the write time cannot be read, the stamp is 0, so every such file still caches under its
    /// own path. ConcurrentDictionary.GetOrAdd may run the factory more than once under contention,
    /// but only one result is kept.
    /// </summary>
    private static FileFacts GetFacts(string path)
    {
        long stamp;
        try { stamp = System.IO.File.GetLastWriteTimeUtc(path).Ticks; }
        catch { stamp = 0; }
        return Facts.GetOrAdd((path.ToLowerInvariant(), stamp), _ =>
        {
            string? company = null, version = null, description = null, intName = null, productName = null;
            Version? numeric = null;
            try
            {
                var fvi = FileVersionInfo.GetVersionInfo(path);
                company = Clean(fvi.CompanyName);
                version = Clean(fvi.FileVersion);
                description = Clean(fvi.FileDescription);
                intName = Clean(fvi.InternalName);
                productName = Clean(fvi.ProductName);
                // Builds the numeric version from the four file-version parts, and leaves it null
                // when version info is unreadable, so the catalog lookup can still match on names
                // and hashes.
                numeric = VulnerableDriverCatalog.ToVersion(
                    fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);
            }
            catch { /* no version info */ }

            var (signature, signer) = SignatureVerifier.Verify(path);
            // Any outcome other than Unsigned counts here, so the Authenticode hashes and the HVCI
            // check run only for files carrying some signature. Unsigned files get null hashes and
            // a null HVCI result.
            bool trusted = signature != DriverSignature.Unsigned;
            string? root = null, leaf = null;
            if (trusted)
                (root, leaf) = AuthenticodeHash.Compute(path);

            var vuln = VulnerableDriverCatalog.Instance.Lookup(new FileFingerprint(
                System.IO.Path.GetFileName(path), numeric, intName, productName, description,
                root, leaf, signature, signer));

            bool? hvci = trusted ? HvciHeuristic.Evaluate(path) : null;

            return new FileFacts(company, version, description, signature, signer, vuln, hvci);
        });
    }

    /// <summary>
    /// Turns blank version-resource strings into null so that callers see absence rather than
    /// whitespace.
    /// </summary>
    private static string? Clean(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Returns an empty map when the service manager cannot be opened or enumeration throws; Scan
    /// then reports every driver as inactive. Keys ignore case to match registry subkey names.
    /// </summary>
    private static Dictionary<string, (string? Name, string? Display, uint CodeState)> EnumerateDriverStates()
    {
        var result = new Dictionary<string, (string? Name, string? Display, uint CodeState)>(
            StringComparer.OrdinalIgnoreCase);

        nint scm = Native.OpenSCManagerW(null, null, Native.SC_MANAGER_ENUMERATE_SERVICE);
        if (scm == nint.Zero)
            return result;
        try
        {
            uint resume = 0, bytesNeeded = 0;
            // This first call passes no buffer only to learn the required size; its return value
            // is ignored.
            Native.EnumServicesStatusExW(scm, Native.SC_ENUM_PROCESS_INFO,
                Native.SERVICE_DRIVER, Native.SERVICE_STATE_ALL, nint.Zero, 0,
                out bytesNeeded, out _, ref resume, null);
            // Adds 4096 bytes of slack in case drivers are registered between the sizing call and
            // the real one.
            uint bufSize = bytesNeeded + 4096;
            nint buffer = Marshal.AllocHGlobal((int)bufSize);
            try
            {
                // Resets resume so enumeration restarts from the first service. The loop repeats
                // only while the call reports ERROR_MORE_DATA, and resume carries the position
                // between rounds.
                resume = 0;
                bool ok;
                do
                {
                    ok = Native.EnumServicesStatusExW(scm, Native.SC_ENUM_PROCESS_INFO,
                        Native.SERVICE_DRIVER, Native.SERVICE_STATE_ALL, buffer, bufSize,
                        out _, out uint returned, ref resume, null);
                    if (!ok && Marshal.GetLastWin32Error() != DriverConstants.ErrMoreData)
                        break;
                    int size = Marshal.SizeOf<Native.ENUM_SERVICE_STATUS_PROCESS>();
                    for (long i = 0; i < returned; i++)
                    {
                        var svc = Marshal.PtrToStructure<Native.ENUM_SERVICE_STATUS_PROCESS>(
                            buffer + (int)(i * size))!;
                        string? name = Marshal.PtrToStringUni(svc.lpServiceName);
                        if (name is null) continue;
                        // Storing the name as the tuple's first field lets Scan tell a real entry
                        // from the default tuple returned on a lookup miss.
                        result[name] = (name, Marshal.PtrToStringUni(svc.lpDisplayName),
                            svc.dwCurrentState);
                    }
                } while (!ok);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        catch (Exception x)
        {
            Log.Debug($"Driver service states unavailable: {x.Message}");
        }
        finally { Native.CloseServiceHandle(scm); }

        return result;
    }
}
