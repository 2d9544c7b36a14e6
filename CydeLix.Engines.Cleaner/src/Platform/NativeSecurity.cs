using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CydeLix.Engines.Cleaner.Platform;

/// <summary>Ownership and access repair for a single file or folder that a plain delete refuses.</summary>
public static class NativeSecurity
{
    /// <summary>
    /// Makes <paramref name="owner"/> the owner of <paramref name="path"/>, then grants it full
    /// control. The owner is written on its own first: until then the DACL may not even be
    /// readable, and an owner may always rewrite the DACL. The caller walks the tree and never
    /// passes a reparse point.
    /// </summary>
    public static void TakeOwnership(string path, SecurityIdentifier owner)
    {
        var isDirectory = (File.GetAttributes(path) & FileAttributes.Directory) != 0;
        if (isDirectory)
        {
            var dir = new DirectoryInfo(path);
            var ownerOnly = new DirectorySecurity();
            ownerOnly.SetOwner(owner);
            dir.SetAccessControl(ownerOnly);

            var acl = dir.GetAccessControl(AccessControlSections.Access);
            acl.AddAccessRule(new FileSystemAccessRule(owner, FileSystemRights.FullControl, AccessControlType.Allow));
            dir.SetAccessControl(acl);
        }
        else
        {
            var file = new FileInfo(path);
            var ownerOnly = new FileSecurity();
            ownerOnly.SetOwner(owner);
            file.SetAccessControl(ownerOnly);

            var acl = file.GetAccessControl(AccessControlSections.Access);
            acl.AddAccessRule(new FileSystemAccessRule(owner, FileSystemRights.FullControl, AccessControlType.Allow));
            file.SetAccessControl(acl);
        }
    }
}

/// <summary>Switches on a privilege the process token already holds (AdjustTokenPrivileges).</summary>
public static class TokenPrivileges
{
    private const uint TokenAdjustPrivileges = 0x0020;
    private const uint TokenQuery = 0x0008;
    private const uint SePrivilegeEnabled = 0x00000002;
    private const int ErrorSuccess = 0;

    /// <summary>
    /// True when <paramref name="name"/> (e.g. <c>SeTakeOwnershipPrivilege</c>) is enabled for the
    /// rest of the process's life. False when the token does not hold it: AdjustTokenPrivileges
    /// then succeeds but reports ERROR_NOT_ALL_ASSIGNED, so the last error decides.
    /// </summary>
    public static bool Enable(string name)
    {
        if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out var token))
            return false;
        try
        {
            if (!LookupPrivilegeValueW(null, name, out var luid))
                return false;
            var state = new TokenPrivilegesOne { Count = 1, Luid = luid, Attributes = SePrivilegeEnabled };
            return AdjustTokenPrivileges(token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero)
                && Marshal.GetLastWin32Error() == ErrorSuccess;
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>TOKEN_PRIVILEGES with one LUID_AND_ATTRIBUTES; Pack 4 matches the native layout.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivilegesOne
    {
        public uint Count;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValueW(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivilegesOne state, uint length, IntPtr previous, IntPtr returned);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
