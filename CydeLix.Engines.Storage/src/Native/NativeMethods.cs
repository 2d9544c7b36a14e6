using System.Runtime.InteropServices;

namespace CydeLix.Engines.Storage.Native;

/// <summary>kernel32 directory enumeration used by <c>Win32DirectoryLister</c>.</summary>
internal static unsafe class NativeMethods
{
    public const int FindExInfoBasic = 1;            // FINDEX_INFO_LEVELS: skips the 8.3 short name
    /// <summary>
    /// Asks the enumeration to fetch entries with a larger buffer per call, which helps large
    /// directories.
    /// </summary>
    public const int FIND_FIRST_EX_LARGE_FETCH = 2;
    public const int ERROR_FILE_NOT_FOUND = 2;
    public const int ERROR_NO_MORE_FILES = 18;
    /// <summary>
    /// FindFirstFileExW returns this on failure; SetLastError = true keeps the error code readable
    /// afterwards.
    /// </summary>
    public const nint INVALID_HANDLE_VALUE = -1;

    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    private const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x400;

    /// <summary>Ticks between 0001-01-01 and the FILETIME epoch 1601-01-01.</summary>
    private const long FileTimeEpochTicks = 504_911_232_000_000_000;

    /// <summary>
    /// ExactSpelling binds the W entry point by name, with no A/W suffix probing.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    public static extern nint FindFirstFileExW(string lpFileName, int fInfoLevelId, ref WIN32_FIND_DATAW lpFindFileData,
        int fSearchOp, nint lpSearchFilter, int dwAdditionalFlags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool FindNextFileW(nint hFindFile, ref WIN32_FIND_DATAW lpFindFileData);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool FindClose(nint hFindFile);

    /// <summary>The entry's name, up to its terminating NUL, as a view over the struct.</summary>
    public static ReadOnlySpan<char> NameOf(ref WIN32_FIND_DATAW data)
    {
        // cFileName has room for 260 chars; a name filling it with no NUL is returned whole.
        var name = MemoryMarshal.CreateReadOnlySpan(ref data.cFileName[0], 260);
        var end = name.IndexOf('\0');
        return end < 0 ? name : name[..end];
    }

    /// <summary>
    /// Sequential layout must match the native struct, so fields must not be reordered or added.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WIN32_FIND_DATAW
    {
        public uint dwFileAttributes;
        public FILETIME ftCreationTime;
        public FILETIME ftLastAccessTime;
        public FILETIME ftLastWriteTime;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        /// <summary>The reparse tag when the entry is a reparse point.</summary>
        public uint dwReserved0;
        public uint dwReserved1;
        public fixed char cFileName[260];
        public fixed char cAlternateFileName[14];

        public readonly bool IsDirectory => (dwFileAttributes & FILE_ATTRIBUTE_DIRECTORY) != 0;
        public readonly bool IsReparsePoint => (dwFileAttributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0;
        /// <summary>
        /// High 1 and low 0 give 4294967296 bytes.
        /// </summary>
        public readonly long Size => ((long)nFileSizeHigh << 32) | nFileSizeLow;
        public readonly long LastWriteTicks => ftLastWriteTime.ToUtcTicks();
        public readonly long LastAccessTicks => ftLastAccessTime.ToUtcTicks();
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FILETIME
    {
        public uint dwLowDateTime;
        public uint dwHighDateTime;

        /// <summary>UTC DateTime ticks; 0 when the file system recorded no time.</summary>
        public readonly long ToUtcTicks()
        {
            // A value of 1 becomes 504_911_232_000_000_001 ticks.
            var ft = ((long)dwHighDateTime << 32) | dwLowDateTime;
            // Zero, or a high word whose top bit makes the long negative, yields 0 instead of an
            // early or bogus date.
            return ft <= 0 ? 0 : ft + FileTimeEpochTicks;
        }
    }
}
