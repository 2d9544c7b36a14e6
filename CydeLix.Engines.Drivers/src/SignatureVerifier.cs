/*
 * Gives a driver file a trust verdict and signer name, caching the result per lowercased path and
 * last-write tick count. VerifyUncached checks the embedded Authenticode signature first. Only
 * when DriverRules reports that status as "no signature" does it look up a catalog: it hashes the
 * file under a catalog admin context (SHA256, then the API default), finds a catalog holding that
 * hash and checks membership in it. Every WinVerifyTrust call goes through Run, which reads the
 * signer from the verification state and then closes that state. Exceptions from either path end
 * as Unknown with no signer.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Drivers;

/// <summary>
/// Verifies the Authenticode signature on a driver file and, for catalog-signed drivers,
/// the catalog's membership record. This is the work WinVerifyTrust exists for.
/// </summary>
internal static class SignatureVerifier
{
    /// <summary>
    /// NewData puts these flags into every request: no UI, no revocation checking, and URL
    /// retrieval limited to the cache, so verification never needs the network.
    /// </summary>
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_CHOICE_CATALOG = 2;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_REVOCATION_CHECK_NONE = 0x10;
    private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x1000;

    /// <summary>
    /// GenericVerifyV2 checks embedded signatures; DriverActionVerify both acquires the catalog
    /// admin context and verifies catalog membership.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private static readonly Guid DriverActionVerify = new("F750E6C3-38EE-11d1-85E5-00C04FC295EE");

    /// <summary>
    /// The verdict for a path, pinned to its contents. Without the write time, swapping in a
    /// driver and leaving the old signer cached would attribute the old name to new bytes.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Path, long Stamp), (DriverSignature Trust, string? Signer)>
        Cache = new();

    /// <summary>
    /// A missing file, or a write time that cannot be read, gives Unknown with no signer and is
    /// never cached.
    /// </summary>
    public static (DriverSignature Trust, string? Signer) Verify(string path)
    {
        long stamp;
        try
        {
            if (!File.Exists(path)) return (DriverSignature.Unknown, null);
            stamp = File.GetLastWriteTimeUtc(path).Ticks;
        }
        catch
        {
            return (DriverSignature.Unknown, null);
        }

        // Lowercasing lets paths that differ only in case share one entry, while VerifyUncached
        // still gets the path as given. Under concurrent calls GetOrAdd may run the factory more
        // than once, but only one result is stored.
        return Cache.GetOrAdd((path.ToLowerInvariant(), stamp), _ => VerifyUncached(path));
    }

    private static (DriverSignature Trust, string? Signer) VerifyUncached(string path)
    {
        try
        {
            var (status, signer) = VerifyEmbedded(path);
            if (status == 0) return DriverRules.ClassifyTrust(status, signer);
            // An embedded signature that fails for any other reason is classified as it stands,
            // and no catalog can override it.
            if (!DriverRules.IsNoSignature(status)) return DriverRules.ClassifyTrust(status, signer);

            // A null result means neither hash algorithm led to a matching catalog, so the file is
            // reported as Unsigned.
            var fromCatalog = VerifyCatalog(path);
            return fromCatalog is { } c ? DriverRules.ClassifyTrust(c.Status, c.Signer)
                                        : (DriverSignature.Unsigned, null);
        }
        catch (Exception ex)
        {
            // This also catches a failure to open the file in VerifyCatalog.
            Log.Debug($"Signature check failed for {path}: {ex.Message}");
            return (DriverSignature.Unknown, null);
        }
    }

    /// <summary>
    /// cbStruct is the marshalled size of the managed struct, which tells WinVerifyTrust which
    /// layout it was given.
    /// </summary>
    private static Native.WINTRUST_DATA NewData(uint choice, IntPtr info) => new()
    {
        cbStruct = (uint)Marshal.SizeOf<Native.WINTRUST_DATA>(),
        dwUIChoice = WTD_UI_NONE,
        fdwRevocationChecks = WTD_REVOKE_NONE,
        dwUnionChoice = choice,
        pInfo = info,
        dwStateAction = WTD_STATEACTION_VERIFY,
        dwProvFlags = WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL
    };

    /// <summary>
    /// Each VERIFY is paired with a CLOSE on the same data. The signer has to be read between the
    /// two calls, because CLOSE frees the state held in hWVTStateData.
    /// </summary>
    private static (int Status, string? Signer) Run(ref Native.WINTRUST_DATA data, Guid action)
    {
        var status = Native.WinVerifyTrust(Native.InvalidHandle, ref action, ref data);

        string? signer = null;
        if (data.hWVTStateData != IntPtr.Zero)
        {
            try { signer = ReadSigner(data.hWVTStateData); }
            catch { /* signer name is cosmetic; the status is what matters */ }
        }

        // CLOSE is sent even when verification failed, so the state is released on every path that
        // reaches this line.
        data.dwStateAction = WTD_STATEACTION_CLOSE;
        Native.WinVerifyTrust(Native.InvalidHandle, ref action, ref data);
        return (status, signer);
    }

    private static (int Status, string? Signer) VerifyEmbedded(string path)
    {
        // Both buffers are freed in finally; fileInfo is checked first because it stays zero if
        // anything fails before it is allocated.
        var pathPtr = Marshal.StringToHGlobalUni(path);
        IntPtr fileInfo = IntPtr.Zero;
        try
        {
            var file = new Native.WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<Native.WINTRUST_FILE_INFO>(),
                pcwszFilePath = pathPtr
            };
            fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<Native.WINTRUST_FILE_INFO>());
            Marshal.StructureToPtr(file, fileInfo, false);

            var data = NewData(WTD_CHOICE_FILE, fileInfo);
            return Run(ref data, GenericVerifyV2);
        }
        finally
        {
            Marshal.FreeHGlobal(pathPtr);
            if (fileInfo != IntPtr.Zero) Marshal.FreeHGlobal(fileInfo);
        }
    }

    private static (int Status, string? Signer)? VerifyCatalog(string path)
    {
        // These share flags let the file be opened even while other handles hold it for writing or
        // deletion.
        using var handle = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        // The raw handle is only valid while the stream is alive, and the using keeps it open
        // until every native hashing call has returned.
        var file = handle.SafeFileHandle.DangerousGetHandle();

        // The admin context must know the algorithm, so try SHA256 first (what current
        // catalogs use), then the legacy SHA1 default.
        IntPtr guidPtr = Marshal.AllocHGlobal(16);
        Marshal.StructureToPtr(DriverActionVerify, guidPtr, false);
        try
        {
            // A null algorithm selects the API default.
            foreach (var alg in new string?[] { "SHA256", null })
            {
                if (!Native.CryptCATAdminAcquireContext2(out var admin, guidPtr, alg, IntPtr.Zero, 0))
                    continue;
                try
                {
                    handle.Position = 0;
                    uint size = 0;
                    // The first call passes no buffer and only asks for the size. A size of zero
                    // moves on to the next algorithm, and the finally still releases the admin
                    // context.
                    Native.CryptCATAdminCalcHashFromFileHandle2(admin, file, ref size, null, 0);
                    if (size == 0) continue;

                    var hash = new byte[size];
                    if (!Native.CryptCATAdminCalcHashFromFileHandle2(admin, file, ref size, hash, 0))
                        continue;

                    IntPtr prev = IntPtr.Zero;
                    // Only the first catalog that contains the hash is used; a zero prev starts
                    // the enumeration.
                    var catalog = Native.CryptCATAdminEnumCatalogFromHash(admin, hash, size, 0, ref prev);
                    if (catalog == IntPtr.Zero) continue;
                    try
                    {
                        var info = new Native.CATALOG_INFO
                        {
                            cbStruct = (uint)Marshal.SizeOf<Native.CATALOG_INFO>(),
                            wszCatalogFile = ""
                        };
                        if (!Native.CryptCATCatalogInfoFromContext(catalog, ref info, 0))
                            continue;
                        // Returning here still runs both finally blocks after VerifyMember, which
                        // needs the admin context open until it finishes.
                        return VerifyMember(path, info.wszCatalogFile, hash, size, admin);
                    }
                    finally { Native.CryptCATAdminReleaseCatalogContext(admin, catalog, 0); }
                }
                finally { Native.CryptCATAdminReleaseContext(admin, 0); }
            }
            return null;
        }
        finally { Marshal.FreeHGlobal(guidPtr); }
    }

    private static (int Status, string? Signer) VerifyMember(
        string path, string catalogFile, byte[] hash, uint hashSize, IntPtr admin)
    {
        // The member tag is the hash as uppercase hex, which is the form Convert.ToHexString
        // produces.
        var hex = Convert.ToHexString(hash);
        IntPtr catalogPtr = Marshal.StringToHGlobalUni(catalogFile);
        IntPtr tagPtr = Marshal.StringToHGlobalUni(hex);
        IntPtr pathPtr = Marshal.StringToHGlobalUni(path);
        IntPtr hashPtr = Marshal.AllocHGlobal(hash.Length);
        IntPtr catInfo = Marshal.AllocHGlobal(Marshal.SizeOf<Native.WINTRUST_CATALOG_INFO>());
        try
        {
            Marshal.Copy(hash, 0, hashPtr, hash.Length);
            var info = new Native.WINTRUST_CATALOG_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<Native.WINTRUST_CATALOG_INFO>(),
                pcwszCatalogFilePath = catalogPtr,
                pcwszMemberTag = tagPtr,
                pcwszMemberFilePath = pathPtr,
                pbCalculatedFileHash = hashPtr,
                cbCalculatedFileHash = hashSize,
                hCatAdmin = admin
            };
            Marshal.StructureToPtr(info, catInfo, false);

            // Membership is checked with the same driver action that acquired the admin context.
            var data = NewData(WTD_CHOICE_CATALOG, catInfo);
            return Run(ref data, DriverActionVerify);
        }
        finally
        {
            Marshal.FreeHGlobal(catalogPtr);
            Marshal.FreeHGlobal(tagPtr);
            Marshal.FreeHGlobal(pathPtr);
            Marshal.FreeHGlobal(hashPtr);
            Marshal.FreeHGlobal(catInfo);
        }
    }

    /// <summary>
    /// The leaf subject of the chain, read with explicit offsets into the provider structures.
    /// </summary>
    private static string? ReadSigner(IntPtr stateData)
    {
        // Every missing pointer returns null, so an absent chain leaves the signer empty without
        // changing the trust status.
        var prov = Native.WTHelperProvDataFromStateData(stateData);
        if (prov == IntPtr.Zero) return null;
        var signer = Native.WTHelperGetProvSignerFromChain(prov, 0, false, 0);
        if (signer == IntPtr.Zero) return null;
        // These are hard-coded offsets rather than marshalled structs; if a read here throws, Run
        // swallows it and the signer stays null.
        var certChain = Marshal.ReadIntPtr(signer, 16);       // pasCertChain
        if (certChain == IntPtr.Zero) return null;
        var cert = Marshal.ReadIntPtr(certChain, IntPtr.Size);
        if (cert == IntPtr.Zero) return null;
        // The call with no buffer returns the length including the terminating null, so a value of
        // 1 or less means the name is empty.
        var needed = Native.CertGetNameStringW(cert, Native.CERT_NAME_SIMPLE_DISPLAY_TYPE, 0,
            IntPtr.Zero, null, 0);
        if (needed <= 1) return null;
        var sb = new StringBuilder((int)needed);
        Native.CertGetNameStringW(cert, Native.CERT_NAME_SIMPLE_DISPLAY_TYPE, 0,
            IntPtr.Zero, sb, needed);
        return sb.ToString();
    }
}
