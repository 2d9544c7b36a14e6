/*
 * Declares the Win32 entry points, constants and structures that the driver engine hands to
 * SetupAPI, the Configuration Manager, newdev, the filter manager, the service control manager,
 * WinVerifyTrust with the catalog admin calls, crypt32, the token privilege calls and
 * NtQuerySystemInformation. Apart from SP_DEVINFO_DATA.Create and the DEVPROPKEY constructor,
 * nothing here runs logic of its own. Each struct mirrors a native layout field by field, so
 * adding, removing or reordering a field shifts every later offset the native side reads. Structs
 * that begin with a size field need it set before the call, and handles from open or create
 * imports must go back through their matching destroy or close import.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CydeLix.Engines.Drivers;

internal static class Native
{
    /// <summary>
    /// INVALID_HANDLE_VALUE. SetupDiGetClassDevsW returns this on failure, not zero, so its result
    /// is compared with this value rather than with IntPtr.Zero.
    /// </summary>
    public static readonly IntPtr InvalidHandle = new IntPtr(-1);

    /// <summary>
    /// These are bit flags for SetupDiGetClassDevsW and are ORed together. PRESENT | ALLCLASSES
    /// (0x6) lists attached devices of every class, and classGuid can then be IntPtr.Zero.
    /// </summary>
    public const uint DIGCF_PRESENT = 0x00000002;
    public const uint DIGCF_ALLCLASSES = 0x00000004;
    /// <summary>
    /// SPDRP values pick the property that SetupDiGetDeviceRegistryPropertyW copies out. Its type
    /// output tells whether the bytes are one REG_SZ string or a REG_MULTI_SZ list, as with
    /// hardware IDs.
    /// </summary>
    public const uint SPDRP_DEVICEDESC = 0x00000000;
    public const uint SPDRP_HARDWAREID = 0x00000001;
    public const uint SPDRP_SERVICE = 0x00000004;
    public const uint SPDRP_CLASS = 0x00000007;
    public const uint SPDRP_CLASSGUID = 0x00000008;
    public const uint SPDRP_MFG = 0x0000000B;
    public const uint SPDRP_FRIENDLYNAME = 0x0000000C;
    public const uint SPDRP_LOCATION_INFORMATION = 0x0000000D;

    /// <summary>
    /// Enable, disable and restart all run through DIF_PROPERTYCHANGE. A DICS value goes into
    /// SP_PROPCHANGE_PARAMS.StateChange, SetupDiSetClassInstallParamsW stores those parameters on
    /// the device, and only then does SetupDiCallClassInstaller carry out the change.
    /// </summary>
    public const uint DIF_PROPERTYCHANGE = 0x00000012;
    public const uint DICS_ENABLE = 0x00000001;
    public const uint DICS_DISABLE = 0x00000002;
    public const uint DICS_PROPCHANGE = 0x00000003;
    public const uint DICS_FLAG_GLOBAL = 0x00000001;
    /// <summary>
    /// These are bits of SP_DEVINSTALL_PARAMS.Flags. They are read through
    /// SetupDiGetDeviceInstallParamsW after the installer call to learn whether the change waits
    /// for a restart.
    /// </summary>
    public const uint DI_NEEDRESTART = 0x00000080;
    public const uint DI_NEEDREBOOT = 0x00000100;

    /// <summary>
    /// These bits are tested in the status output of CM_Get_DevNode_Status. When DN_HAS_PROBLEM is
    /// set, the problem output holds the number that ProblemCodes describes.
    /// </summary>
    public const uint DN_HAS_PROBLEM = 0x00000400;
    public const uint DN_NEED_RESTART = 0x00000100;
    /// <summary>
    /// CR values are CONFIGRET results that the cfgmgr32 imports return directly, which is why
    /// those imports do not set SetLastError.
    /// </summary>
    public const uint CR_SUCCESS = 0x00000000;
    public const uint CR_NO_SUCH_DEVINST = 0x0000000D;

    public const uint ROLLBACK_FLAG_NO_UI = 0x00000001;
    /// <summary>sizeof(SP_CLASSINSTALL_HEADER): cbSize plus InstallFunction, the first two fields of SP_PROPCHANGE_PARAMS.</summary>
    public const uint SP_CLASSINSTALL_HEADERSIZE = 8;
    /// <summary>
    /// This is the access right requested from OpenSCManagerW, and it is what EnumServicesStatusExW
    /// needs.
    /// </summary>
    public const uint SC_MANAGER_ENUMERATE_SERVICE = 0x0004;
    /// <summary>SC_ENUM_PROCESS_INFO, the only info level EnumServicesStatusExW has: ENUM_SERVICE_STATUS_PROCESS rows.</summary>
    public const int SC_ENUM_PROCESS_INFO = 0;
    /// <summary>SERVICE_DRIVER = SERVICE_KERNEL_DRIVER | SERVICE_FILE_SYSTEM_DRIVER | SERVICE_RECOGNIZER_DRIVER.</summary>
    public const uint SERVICE_DRIVER = 0x0000000B;
    /// <summary>
    /// SERVICE_ACTIVE | SERVICE_INACTIVE, so running and stopped drivers are both listed.
    /// </summary>
    public const uint SERVICE_STATE_ALL = 0x00000003;
    public const uint CERT_NAME_SIMPLE_DISPLAY_TYPE = 4;
    public const uint CR_ACCESS_DENIED = 0x00000033;
    public const uint SPDRP_DRIVER = 0x00000009;
    /// <summary>
    /// These Win32 codes are compared with Marshal.GetLastWin32Error after imports marked
    /// SetLastError. ERROR_INSUFFICIENT_BUFFER is the expected answer to a first call made with a
    /// null or short buffer, and ERROR_NO_MORE_ITEMS ends a SetupDiEnumDeviceInfo index loop.
    /// </summary>
    public const int ERROR_INSUFFICIENT_BUFFER = 122;
    public const int ERROR_ACCESS_DENIED = 5;
    public const int ERROR_NO_MORE_ITEMS = 259;
    public const int ERROR_FILE_NOT_FOUND = 2;
    public const int ERROR_NOT_FOUND = 1168;

    /// <summary>
    /// Identifies one device inside a device information set. DevInst is the devnode number that
    /// the CM_ imports accept.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SP_DEVINFO_DATA
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        /// <summary>
        /// Reserved is pointer-sized, so the struct is 32 bytes in a 64-bit process (4 + 16 + 4 =
        /// 24, then 8) and 28 bytes in a 32-bit one.
        /// </summary>
        public nuint Reserved;

        /// <summary>
        /// SetupAPI refuses the struct when cbSize does not match its native size, and a default
        /// instance has cbSize 0.
        /// </summary>
        public static SP_DEVINFO_DATA Create() => new() { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };
    }

    /// <summary>
    /// A property-set GUID plus an id within that set, passed to SetupDiGetDevicePropertyW. It has
    /// no attribute, so it keeps the default sequential layout of 20 bytes.
    /// </summary>
    public struct DEVPROPKEY
    {
        public Guid fmtid;
        public uint pid;
        public DEVPROPKEY(Guid g, uint p) { fmtid = g; pid = p; }
    }

    /// <summary>
    /// enumerator may be null. The returned set belongs to the caller and is freed with
    /// SetupDiDestroyDeviceInfoList.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr SetupDiGetClassDevsW(IntPtr classGuid, string enumerator, IntPtr hwndParent, uint flags);

    /// <summary>
    /// Returns an empty set, which SetupDiOpenDeviceInfoW can then fill with one device named by
    /// its instance ID.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern IntPtr SetupDiCreateDeviceInfoList(IntPtr classGuid, IntPtr hwndParent);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetupDiOpenDeviceInfoW(IntPtr set, string instanceId, IntPtr hwndParent, uint flags, ref SP_DEVINFO_DATA data);

    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern bool SetupDiEnumDeviceInfo(IntPtr set, uint index, ref SP_DEVINFO_DATA data);

    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

    /// <summary>
    /// Uses the two-call pattern: call first with a small or null buffer, read required, allocate,
    /// then call again.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetupDiGetDeviceInstanceIdW(IntPtr set, ref SP_DEVINFO_DATA data, StringBuilder buffer, uint size, out uint required);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr set, ref SP_DEVINFO_DATA data, uint property, out uint type, byte[] buffer, uint size, out uint required);

    /// <summary>
    /// Unlike the SPDRP call, this one takes a DEVPROPKEY and reports a DEVPROPTYPE in type. flags
    /// must be zero.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetupDiGetDevicePropertyW(IntPtr set, ref SP_DEVINFO_DATA data, ref DEVPROPKEY key, out uint type, byte[] buffer, uint size, out uint required, uint flags);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetupDiSetClassInstallParamsW(IntPtr set, ref SP_DEVINFO_DATA data, ref SP_PROPCHANGE_PARAMS parameters, uint size);

    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern bool SetupDiCallClassInstaller(uint installFunction, IntPtr set, ref SP_DEVINFO_DATA data);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetupDiGetDeviceInstallParamsW(IntPtr set, ref SP_DEVINFO_DATA data, ref SP_DEVINSTALL_PARAMS parameters);

    /// <summary>
    /// Maps an INF file name to its folder in the driver store, using the same size and required
    /// pair as the SetupDi string calls.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetupGetInfDriverStoreLocationW(string fileName, IntPtr alternatePlatformInfo, string localeName, StringBuilder buffer, uint size, out uint required);

    /// <summary>
    /// devInst is SP_DEVINFO_DATA.DevInst or the value that CM_Locate_DevNodeW gives.
    /// </summary>
    [DllImport("cfgmgr32.dll")]
    public static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    public static extern uint CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll")]
    public static extern uint CM_Reenumerate_DevNode(uint devInst, uint flags);

    /// <summary>
    /// needReboot reports whether the removal only completes after a restart.
    /// </summary>
    [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool DiUninstallDevice(IntPtr hwnd, IntPtr set, ref SP_DEVINFO_DATA data, uint flags, out bool needReboot);

    [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool DiRollbackDriver(IntPtr set, ref SP_DEVINFO_DATA data, IntPtr hwnd, uint flags, out bool needReboot);

    /// <summary>
    /// The filter manager calls return an HRESULT instead of setting the last error. The find
    /// handle must be closed with FilterFindClose.
    /// </summary>
    [DllImport("fltlib.dll")]
    public static extern int FilterFindFirst(int informationClass, IntPtr buffer, uint size, out uint returned, out IntPtr find);

    [DllImport("fltlib.dll")]
    public static extern int FilterFindNext(IntPtr find, int informationClass, IntPtr buffer, uint size, out uint returned);

    [DllImport("fltlib.dll")]
    public static extern int FilterFindClose(IntPtr find);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    /// <summary>
    /// The LUID's two 32-bit halves are marshalled here as one long.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool LookupPrivilegeValueW(string system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES_1 state, uint length, IntPtr previous, IntPtr returned);

    [DllImport("kernel32.dll")]
    public static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Returns an NTSTATUS rather than a Win32 error. A buffer that is too small yields a
    /// length-mismatch status, and returned then holds the size needed.
    /// </summary>
    [DllImport("ntdll.dll")]
    public static extern int NtQuerySystemInformation(int infoClass, IntPtr buffer, int length, out int returned);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr OpenSCManagerW(string machine, string database, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// resume starts at zero and carries the position between calls. Rows are
    /// ENUM_SERVICE_STATUS_PROCESS values at the start of buffer, and their name pointers point
    /// into that same buffer, so the names must be read before it is freed.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool EnumServicesStatusExW(
        IntPtr scm, int infoLevel, uint serviceType, uint serviceState,
        IntPtr buffer, uint size, out uint needed, out uint count, ref uint resume, string group);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ENUM_SERVICE_STATUS_PROCESS
    {
        /// <summary>
        /// These are pointers into the enumeration buffer, read with Marshal.PtrToStringUni. The
        /// nine uints that follow mirror SERVICE_STATUS_PROCESS.
        /// </summary>
        public IntPtr lpServiceName;
        public IntPtr lpDisplayName;
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
        public uint dwProcessId;
        public uint dwServiceFlags;
    }

    /// <summary>
    /// Returns zero when the subject verifies. If dwStateAction asks to keep state, hWVTStateData
    /// stays open until a second call closes it.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    public static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

    [DllImport("wintrust.dll")]
    public static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);

    [DllImport("wintrust.dll")]
    public static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provData, uint signer, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);

    /// <summary>
    /// The context must be released with CryptCATAdminReleaseContext.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CryptCATAdminAcquireContext2(out IntPtr catAdmin, IntPtr subsystem, string hashAlgorithm, IntPtr strongHashPolicy, uint flags);

    /// <summary>
    /// hashSize is both input and output; a call with a null hash reports the size to allocate.
    /// </summary>
    [DllImport("wintrust.dll", SetLastError = true)]
    public static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr catAdmin, IntPtr file, ref uint hashSize, [Out] byte[] hash, uint flags);

    /// <summary>
    /// prevCatInfo advances to each next matching catalog, and a zero return ends the walk.
    /// </summary>
    [DllImport("wintrust.dll", SetLastError = true)]
    public static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr catAdmin, byte[] hash, uint hashSize, uint flags, ref IntPtr prevCatInfo);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CryptCATCatalogInfoFromContext(IntPtr catInfo, ref CATALOG_INFO info, uint flags);

    [DllImport("wintrust.dll", SetLastError = true)]
    public static extern bool CryptCATAdminReleaseCatalogContext(IntPtr catAdmin, IntPtr catInfo, uint flags);

    [DllImport("wintrust.dll", SetLastError = true)]
    public static extern bool CryptCATAdminReleaseContext(IntPtr catAdmin, uint flags);

    /// <summary>
    /// Returns the character count including the terminating null. A size of 0 only reports that
    /// count.
    /// </summary>
    [DllImport("crypt32.dll", CharSet = CharSet.Unicode)]
    public static extern uint CertGetNameStringW(IntPtr cert, uint type, uint flags, IntPtr typePara, StringBuilder name, uint size);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CATALOG_INFO
    {
        /// <summary>
        /// cbStruct must hold the struct size before CryptCATCatalogInfoFromContext. 260 is
        /// MAX_PATH characters.
        /// </summary>
        public uint cbStruct;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string wszCatalogFile;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SP_DEVINSTALL_PARAMS
    {
        /// <summary>
        /// cbSize must be set before SetupDiGetDeviceInstallParamsW, and Flags then carries the DI_
        /// bits.
        /// </summary>
        public uint cbSize;
        public uint Flags;
        public uint FlagsEx;
        public IntPtr hwndParent;
        public IntPtr InstallMsgHandler;
        public IntPtr InstallMsgHandlerContext;
        public IntPtr FileQueue;
        public nuint ClassInstallReserved;
        public uint Reserved;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string DriverPath;
    }

    public struct SP_PROPCHANGE_PARAMS
    {
        public uint cbSize;
        public uint InstallFunction;
        /// <summary>
        /// StateChange takes a DICS value. With Scope set to DICS_FLAG_GLOBAL the change applies to
        /// every hardware profile and HwProfile is zero. The size passed beside it is the whole
        /// 20-byte struct.
        /// </summary>
        public uint StateChange;
        public uint Scope;
        public uint HwProfile;
    }

    /// <summary>
    /// Pack = 4 places Luid at offset 4 and makes the struct 16 bytes, the layout of
    /// TOKEN_PRIVILEGES with one entry. Default packing would align the long to offset 8 and give
    /// 24 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct TOKEN_PRIVILEGES_1
    {
        public uint Count;
        public long Luid;
        public uint Attributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    public struct WINTRUST_CATALOG_INFO
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        public IntPtr pcwszCatalogFilePath;
        public IntPtr pcwszMemberTag;
        public IntPtr pcwszMemberFilePath;
        public IntPtr hMemberFile;
        public IntPtr pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public IntPtr pcCatalogContext;
        public IntPtr hCatAdmin;
    }

    public struct WINTRUST_DATA
    {
        /// <summary>
        /// dwUnionChoice selects whether pInfo points to a WINTRUST_FILE_INFO or a
        /// WINTRUST_CATALOG_INFO. That memory must stay alive for the call, and cbStruct must hold
        /// this struct's size.
        /// </summary>
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pInfo;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
