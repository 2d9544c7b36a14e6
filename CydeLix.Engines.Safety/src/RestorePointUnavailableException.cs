using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Safety;

/// <summary>
/// Win32 result codes that SystemRestore.CreateRestorePoint returns when it refuses a point.
/// </summary>
public enum RestorePointResultCode : uint
{
    /// <summary>ERROR_ACCESS_DENIED.</summary>
    AccessDenied = 5,
    /// <summary>ERROR_SERVICE_DISABLED: protection is off, so the service has no drive to protect.</summary>
    SystemProtectionOff = 1058,
    /// <summary>ERROR_SERVICE_NOT_ACTIVE: the System Restore service is not running.</summary>
    ServiceDisabled = 1062,
    /// <summary>ERROR_INVALID_STATE.</summary>
    BadState = 5023,
}

/// <summary>
/// Windows refused to create a restore point. It is an <see cref="RpcException"/>, so a job that
/// creates a point reports the refusal as its failure; access denied asks for elevation.
/// </summary>
public sealed class RestorePointUnavailableException : RpcException
{
    public RestorePointUnavailableException(RestorePointResultCode code, string message)
        : base(code == RestorePointResultCode.AccessDenied ? RpcErrorCodes.NeedsElevation : RpcErrorCodes.Unsupported,
            message)
    {
        ResultCode = code;
    }

    public RestorePointResultCode ResultCode { get; init; }
}
