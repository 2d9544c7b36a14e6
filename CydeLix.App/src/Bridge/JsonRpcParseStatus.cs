namespace CydeLix.App.Bridge;

/// <summary>Outcome of parsing an inbound web message as a JSON-RPC request.</summary>
internal enum JsonRpcParseStatus
{
    Ok,
    /// <summary>
    /// The bridge replies with the JSON-RPC parse-error code here and with the invalid-request code
    /// for any other failure.
    /// </summary>
    ParseError,
    InvalidRequest,
}
