/*
 * Plain int constants for the error code of an RPC response. The application's own codes count
 * down from -32000, one per condition, separate from the -32700 to -32603 values.
 */
namespace CydeLix.Core.Rpc;

/// <summary>JSON-RPC error codes: the standard range plus the application's own.</summary>
public static class RpcErrorCodes
{
    public const int ParseError = -32700;
    public const int InvalidRequest = -32600;
    public const int MethodNotFound = -32601;
    public const int InvalidParams = -32602;
    public const int InternalError = -32603;
    public const int Cancelled = -32000;
    public const int NeedsElevation = -32001;
    public const int NotFound = -32002;
    public const int Busy = -32003;
    public const int Unsupported = -32004;
}
