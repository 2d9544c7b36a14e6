/*
 * Probes process details on demand: the command line through a WMI query, loaded module names, TCP
 * connection counts from the IP helper table, and the Authenticode state of an executable. Command
 * lines and signature results are memoized in instance dictionaries, while Modules and
 * NetworkConnections are static and recompute on every call. CodeSignature first asks
 * WinVerifyTrust about an embedded signature. It falls back to a system catalog lookup only for
 * the result codes that mean no usable embedded signature. Every probe logs an exception at debug
 * level and reports a missing value instead.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using CydeLix.Core.Logging;
using CydeLix.Engines.Monitor.Native;

namespace CydeLix.Engines.Monitor.Processes;

/// <summary>
/// Lazy, per-process detail probes. Every call is best-effort: a missing
/// field comes back as null rather than an error, since different Windows
/// editions and access levels expose different slices of this information.
/// </summary>
internal sealed class ProcessDetails
{
    /// <summary>
    /// Keyed by PID plus creation time so a recycled PID gets its own entry. Null results are
    /// stored too, so a failed query is not repeated for the same process instance.
    /// </summary>
    private readonly ConcurrentDictionary<(int Pid, long CreateTime), string?> _commandLines = new();
    /// <summary>
    /// Keyed by path alone, ignoring case, so every process running the same file shares one
    /// result, including a cached Unknown from a failed check.
    /// </summary>
    private readonly ConcurrentDictionary<string, SignatureState> _signatures = new(StringComparer.OrdinalIgnoreCase);

    public string? CommandLine(RawProcess p)
    {
        // PIDs 0 to 4 and negative values return null without a query and without a cache entry.
        if (p.Pid <= 4) return null;
        // GetOrAdd may run the factory more than once under concurrent calls for the same key, but
        // only one result is kept.
        return _commandLines.GetOrAdd((p.Pid, p.CreateTime), _ =>
        {
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher(
                    $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {p.Pid}");
                // Only the first returned row is read. A blank or whitespace command line becomes
                // null, and any other is trimmed.
                foreach (System.Management.ManagementObject mo in searcher.Get())
                {
                    using (mo)
                    {
                        var cmd = mo["CommandLine"] as string;
                        return string.IsNullOrWhiteSpace(cmd) ? null : cmd.Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"Command line for pid {p.Pid} unavailable: {ex.Message}");
            }
            return null;
        });
    }

    public static IReadOnlyList<string>? Modules(int pid)
    {
        if (pid <= 4) return null;
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            var modules = new List<(string Name, long Size)>();
            foreach (System.Diagnostics.ProcessModule m in process.Modules)
            {
                using (m) modules.Add((m.ModuleName ?? "", m.ModuleMemorySize));
            }
            if (modules.Count == 0) return null;
            // The first module is taken as the executable and stays first, and the rest are
            // ordered by module memory size, largest first. Example: with 30 modules the result is
            // the executable plus the 19 largest others, with empty names dropped before the limit
            // of 20 is applied.
            var exeName = modules[0].Name;
            return modules.Skip(1)
                .OrderByDescending(m => m.Size)
                .Select(m => m.Name)
                .Prepend(exeName)
                .Where(n => n.Length > 0)
                .Take(20)
                .ToList();
        }
        catch (Exception ex)
        {
            Log.Debug($"Modules for pid {pid} unavailable: {ex.Message}");
            return null;
        }
    }

    // Counts established or otherwise meaningful connections owned by pid
    // across both TCP address families. Listen-only sockets are excluded so
    // an RDP server sitting on port 3389 doesn't masquerade as chatty.
    public static unsafe int? NetworkConnections(int pid)
    {
        try
        {
            // Called once per address family. TCP_TABLE_OWNER_PID_ALL
            // returns every socket regardless of state — listeners are
            // filtered out below.
            const uint TCP_TABLE_OWNER_PID_ALL = 5;
            const uint AF_INET = 2, AF_INET6 = 23;
            const uint ERROR_INSUFFICIENT_BUFFER = 122, NO_ERROR = 0;
            const uint MIB_TCP_STATE_LISTEN = 2;

            int total = 0;
            bool anyOk = false;

            foreach (var family in new (uint Af, int RowSize, int PidOff, int StateOff)[]
                     { (AF_INET, 24, 20, 0), (AF_INET6, 56, 52, 48) })
            {
                // The first call passes no buffer to learn the required size. A family whose call
                // reports anything other than insufficient buffer is skipped.
                int size = 0;
                if (NativeMethods.GetExtendedTcpTable(IntPtr.Zero, ref size, false,
                        (int)family.Af, (int)TCP_TABLE_OWNER_PID_ALL, 0) != ERROR_INSUFFICIENT_BUFFER)
                    continue;
                if (size <= 0) continue;

                var buf = Marshal.AllocHGlobal(size);
                try
                {
                    // If the table grew between the size query and this call, this call fails and
                    // the family is skipped for this probe. A continue here still reaches the
                    // finally, so the buffer is freed.
                    if (NativeMethods.GetExtendedTcpTable(buf, ref size, false,
                            (int)family.Af, (int)TCP_TABLE_OWNER_PID_ALL, 0) != NO_ERROR) continue;
                    anyOk = true;
                    // The table begins with a 4-byte row count followed by fixed-size rows. IPv4
                    // rows are 24 bytes with state at offset 0 and owner PID at 20. IPv6 rows are
                    // 56 bytes with state at 48 and PID at 52.
                    uint count = *(uint*)buf;
                    byte* first = (byte*)buf + 4;
                    for (uint i = 0; i < count; i++)
                    {
                        byte* row = first + i * family.RowSize;
                        if (*(uint*)(row + family.PidOff) != (uint)pid) continue;
                        if (*(uint*)(row + family.StateOff) == MIB_TCP_STATE_LISTEN) continue;
                        total++;
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
            }

            // Null means neither family's table could be read. Zero means the tables were read but
            // no non-listening socket belongs to pid.
            return anyOk ? total : null;
        }
        catch (Exception ex)
        {
            Log.Debug($"TCP table unavailable: {ex.Message}");
            return null;
        }
    }

    public SignatureState Signature(string path)
    {
        if (string.IsNullOrEmpty(path)) return SignatureState.Unknown;
        return _signatures.GetOrAdd(path, p =>
        {
            // An exception is logged and its Unknown result is cached for this path like any other
            // result.
            try { return CodeSignature.Verify(p); }
            catch (Exception ex)
            {
                Log.Debug($"Signature check failed for {p}: {ex.Message}");
                return SignatureState.Unknown;
            }
        });
    }
}

internal static class CodeSignature
{
    private const uint S_OK = 0x00000000;
    private const uint TRUST_E_NOSIGNATURE = 0x800B0100;
    private const uint TRUST_E_SUBJECT_FORM_UNKNOWN = 0x800B0003;
    private const uint TRUST_E_PROVIDER_UNKNOWN = 0x800B0001;
    private const uint WTD_REVOCATION_CHECK_NONE = 0x00000010;
    private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;

    public static SignatureState Verify(string path)
    {
        // A missing file is the only case that yields Unknown here; every other outcome is Signed
        // or Unsigned.
        if (!File.Exists(path)) return SignatureState.Unknown;

        var result = VerifyEmbedded(path);
        if (result == S_OK) return SignatureState.Signed;
        // Some Microsoft binaries do not carry embedded Authenticode signatures;
        // Windows signs them through system catalogs instead.
        if (result != TRUST_E_NOSIGNATURE && result != TRUST_E_SUBJECT_FORM_UNKNOWN &&
            result != TRUST_E_PROVIDER_UNKNOWN)
            return SignatureState.Unsigned;

        // A catalog status of 0 means Signed. A non-zero status and a file with no covering
        // catalog (null) both give Unsigned.
        var catalog = VerifyCatalog(path);
        return catalog is 0 ? SignatureState.Signed : SignatureState.Unsigned;
    }

    private static uint VerifyEmbedded(string path)
    {
        // The path and WINTRUST_FILE_INFO are copied into COM task memory because WINTRUST_DATA
        // refers to them by pointer. Both are freed in the finally.
        var filePathPtr = Marshal.StringToCoTaskMemUni(path);
        var fileInfo = new NativeMethods.WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<NativeMethods.WINTRUST_FILE_INFO>(),
            pcwszFilePath = filePathPtr,
        };
        var unionPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<NativeMethods.WINTRUST_FILE_INFO>());
        Marshal.StructureToPtr(fileInfo, unionPtr, false);

        // Revocation checks are off and URL retrieval is limited to the cache, so verification
        // does not fetch anything over the network.
        var data = new NativeMethods.WINTRUST_DATA
        {
            cbStruct = (uint)Marshal.SizeOf<NativeMethods.WINTRUST_DATA>(),
            dwUIChoice = NativeMethods.WTD_UI_NONE,
            fdwRevocationChecks = NativeMethods.WTD_REVOKE_NONE,
            dwUnionChoice = NativeMethods.WTD_CHOICE_FILE,
            pUnion = unionPtr,
            dwStateAction = NativeMethods.WTD_STATEACTION_VERIFY,
            dwProvFlags = WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL,
        };

        var actionId = NativeMethods.WINTRUST_ACTION_GENERIC_VERIFY_V2;
        try
        {
            int status = NativeMethods.WinVerifyTrust(IntPtr.Zero, ref actionId, ref data);
            // The close call releases the state data allocated by the verify call. Its result is
            // ignored and the verify status is returned.
            data.dwStateAction = NativeMethods.WTD_STATEACTION_CLOSE;
            NativeMethods.WinVerifyTrust(IntPtr.Zero, ref actionId, ref data);
            // The int status is reinterpreted as uint so HRESULTs compare equal to the uint
            // constants. For example, 0x800B0100 arrives as a negative int.
            return (uint)status;
        }
        finally
        {
            Marshal.FreeCoTaskMem(unionPtr);
            Marshal.FreeCoTaskMem(filePathPtr);
        }
    }

    // Returns 0 for a valid signature, non-zero for an invalid one, and null
    // when no catalog covers the file. Catalog verification is how most
    // Microsoft-signed system files are verified: their Authenticode
    // signature lives inside a .cat file, not inside the binary itself.
    private static uint? VerifyCatalog(string path)
    {
        var catAdmin = IntPtr.Zero;
        var catalogContext = IntPtr.Zero;
        try
        {
            // Read, write and delete sharing lets files held open elsewhere still be hashed. The
            // raw handle stays valid until fs is disposed at method exit, after both trust calls.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var fileHandle = fs.SafeFileHandle.DangerousGetHandle();

            byte[]? fileHash = null;
            // A SHA256 admin context is tried first, then the API default algorithm selected by a
            // null name. The first context whose hash finds a covering catalog keeps its admin and
            // catalog contexts for the later steps.
            foreach (var algorithm in new string?[] { "SHA256", null })
            {
                if (!NativeMethods.CryptCATAdminAcquireContext2(out catAdmin, IntPtr.Zero,
                        algorithm, IntPtr.Zero, 0) || catAdmin == IntPtr.Zero)
                {
                    catAdmin = IntPtr.Zero;
                    continue;
                }

                uint hashLen = 0;
                // This call passes a null buffer and only reports the hash length. A zero length
                // moves on to the next algorithm.
                NativeMethods.CryptCATAdminCalcHashFromFileHandle2(catAdmin, fileHandle, ref hashLen, null, 0);
                if (hashLen == 0)
                {
                    NativeMethods.CryptCATAdminReleaseContext(catAdmin, 0);
                    // catAdmin is reset after every release so the outer finally never releases
                    // the same context twice.
                    catAdmin = IntPtr.Zero;
                    continue;
                }
                var hash = new byte[(int)hashLen];
                if (!NativeMethods.CryptCATAdminCalcHashFromFileHandle2(catAdmin, fileHandle, ref hashLen, hash, 0))
                {
                    NativeMethods.CryptCATAdminReleaseContext(catAdmin, 0);
                    catAdmin = IntPtr.Zero;
                    continue;
                }

                IntPtr prevCtx = IntPtr.Zero;
                catalogContext = NativeMethods.CryptCATAdminEnumCatalogFromHash(catAdmin, hash, hashLen, 0, ref prevCtx);
                if (catalogContext != IntPtr.Zero)
                {
                    fileHash = hash;
                    break;
                }
                NativeMethods.CryptCATAdminReleaseContext(catAdmin, 0);
                catAdmin = IntPtr.Zero;
            }

            // This early return, and the one below, still pass through the outer finally, which
            // releases whatever contexts are held.
            if (catAdmin == IntPtr.Zero || catalogContext == IntPtr.Zero || fileHash is null)
            {
                return null;
            }

            var info = new NativeMethods.CATALOG_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<NativeMethods.CATALOG_INFO>(),
                wszCatalogFile = "",
            };
            if (!NativeMethods.CryptCATCatalogInfoFromContext(catalogContext, ref info, 0))
            {
                return null;
            }

            // The hash is supplied twice: as an uppercase hex member tag and as raw bytes copied
            // to calcHashPtr.
            var hashHex = Convert.ToHexString(fileHash);
            var catPathPtr = Marshal.StringToCoTaskMemUni(info.wszCatalogFile);
            var memberTagPtr = Marshal.StringToCoTaskMemUni(hashHex);
            var memberFilePtr = Marshal.StringToCoTaskMemUni(path);
            var calcHashPtr = Marshal.AllocCoTaskMem(fileHash.Length);
            Marshal.Copy(fileHash, 0, calcHashPtr, fileHash.Length);

            var catInfo = new NativeMethods.WINTRUST_CATALOG_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<NativeMethods.WINTRUST_CATALOG_INFO>(),
                pcwszCatalogFilePath = catPathPtr,
                pcwszMemberTag = memberTagPtr,
                pcwszMemberFilePath = memberFilePtr,
                hMemberFile = fileHandle,
                pbCalculatedFileHash = calcHashPtr,
                cbCalculatedFileHash = (uint)fileHash.Length,
                hCatAdmin = catAdmin,
            };

            var catInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<NativeMethods.WINTRUST_CATALOG_INFO>());
            Marshal.StructureToPtr(catInfo, catInfoPtr, false);

            var data = new NativeMethods.WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<NativeMethods.WINTRUST_DATA>(),
                dwUIChoice = NativeMethods.WTD_UI_NONE,
                fdwRevocationChecks = NativeMethods.WTD_REVOKE_NONE,
                dwUnionChoice = NativeMethods.WTD_CHOICE_CATALOG,
                pUnion = catInfoPtr,
                dwStateAction = NativeMethods.WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL,
            };

            // Catalog members are verified with the driver verification action, not the generic
            // action used for embedded signatures.
            var actionId = NativeMethods.DRIVER_ACTION_VERIFY;
            try
            {
                int status = NativeMethods.WinVerifyTrust(IntPtr.Zero, ref actionId, ref data);
                data.dwStateAction = NativeMethods.WTD_STATEACTION_CLOSE;
                NativeMethods.WinVerifyTrust(IntPtr.Zero, ref actionId, ref data);
                return (uint)status;
            }
            finally
            {
                Marshal.FreeCoTaskMem(catInfoPtr);
                Marshal.FreeCoTaskMem(calcHashPtr);
                Marshal.FreeCoTaskMem(memberFilePtr);
                Marshal.FreeCoTaskMem(memberTagPtr);
                Marshal.FreeCoTaskMem(catPathPtr);
            }
        }
        finally
        {
            // The catalog context is released through its admin context before the admin context
            // itself is released.
            if (catalogContext != IntPtr.Zero && catAdmin != IntPtr.Zero)
            {
                NativeMethods.CryptCATAdminReleaseCatalogContext(catAdmin, catalogContext, 0);
            }
            if (catAdmin != IntPtr.Zero) NativeMethods.CryptCATAdminReleaseContext(catAdmin, 0);
        }
    }
}
