/*
 * An exception carrying a numeric error code and optional data, which the router passes on to
 * clients. -32601, -32602 and -32603 are the JSON-RPC codes for unknown method, invalid params and
 * internal error; the others fall in the JSON-RPC server-error range.
 */
namespace CydeLix.Core.Rpc;

public class RpcException : Exception
{
    public int Code { get; }
    public object? ErrorData { get; }

    public RpcException(int code, string message, object? data = null) : base(message)
    {
        Code = code;
        ErrorData = data;
    }

    public static RpcException NotFound(string what) =>
        new(-32002, what + " was not found or has expired.");

    public static RpcException NeedsElevation(string action) =>
        new(-32001, action + " needs administrator rights. Restart CydeLix as administrator to continue.");

    /// <summary>
    /// Shares -32004 with Unsupported; the crossUser flag in ErrorData lets a client tell the two
    /// apart.
    /// </summary>
    public static RpcException CrossUserElevation(string action) =>
        new(-32004, action + " would change a different account's settings: CydeLix was elevated with another administrator account, so per-user changes (HKCU, your profile, your apps) would land in that account. Close this window and start CydeLix without administrator rights, or elevate with your own account.",
            new { crossUser = true });

    public static RpcException InvalidParams(string message) => new(-32602, message);

    public static RpcException Unsupported(string message) => new(-32004, message);

    /// <summary>
    /// Busy uses -32003, separate from the elevation and not-found codes.
    /// </summary>
    public static RpcException Busy(string message) => new(-32003, message);

    public static RpcException Cancelled() => new(-32000, "The operation was cancelled.");
}
