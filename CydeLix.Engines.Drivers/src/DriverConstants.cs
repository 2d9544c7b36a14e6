namespace CydeLix.Engines.Drivers;

/// <summary>
/// The service type and state values Windows stores for a driver service (winsvc.h), and the one
/// Win32 error the service enumeration treats as "more to come".
/// </summary>
internal static class DriverConstants
{
    /// <summary>Services\&lt;name&gt;\Type of a kernel driver (SERVICE_KERNEL_DRIVER).</summary>
    public const int ServiceKernelDriver = 1;
    /// <summary>Services\&lt;name&gt;\Type of a file system driver (SERVICE_FILE_SYSTEM_DRIVER).</summary>
    public const int ServiceFileSystemDriver = 2;
    /// <summary>dwCurrentState SERVICE_STOPPED.</summary>
    public const uint ServiceStopped = 1;
    /// <summary>dwCurrentState SERVICE_RUNNING.</summary>
    public const uint ServiceRunning = 4;
    /// <summary>ERROR_MORE_DATA.</summary>
    public const int ErrMoreData = 234;
}
