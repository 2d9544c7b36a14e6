using System.Net;
using System.Net.Sockets;

namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>
/// Keeps the local-model endpoint on this machine or the private network: a URL whose host is
/// loopback or a private address (or a name that resolves to one) passes, in one normalized
/// form ("http://host:port[/path]", no trailing slash); anything else is refused with a reason.
/// </summary>
public static class EndpointValidator
{
    public sealed record Result(bool Ok, string Normalized, string? Error = null);

    public static Result Validate(string? endpoint)
    {
        var text = (endpoint ?? "").Trim();
        if (text.Length == 0) return new(false, "", "No endpoint is set.");
        if (!text.Contains("://", StringComparison.Ordinal)) text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return new(false, "", "The endpoint must be an http:// or https:// address.");
        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            return new(false, "", "The endpoint must be a plain address, without credentials or a query.");
        var normalized = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');

        if (uri.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6)
        {
            return IPAddress.TryParse(uri.Host.Trim('[', ']'), out var ip) && IsPrivateOrLoopback(ip)
                ? new(true, normalized)
                : new(false, "", uri.Host + " is not a loopback or private-network address.");
        }
        if (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return new(true, normalized);
        try
        {
            // A name passes when it resolves to a local address; the client's connect callback
            // checks again at connect time, since a name can resolve elsewhere later.
            var addresses = Dns.GetHostAddresses(uri.Host);
            return addresses.Length > 0 && addresses.All(IsPrivateOrLoopback)
                ? new(true, normalized)
                : new(false, "", uri.Host + " does not resolve to a loopback or private-network address.");
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            return new(false, "", uri.Host + " could not be resolved.");
        }
    }

    /// <summary>Loopback, RFC 1918 and link-local IPv4; loopback, unique-local and link-local IPv6.</summary>
    public static bool IsPrivateOrLoopback(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254);
        }
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var b = ip.GetAddressBytes();
            return (b[0] & 0xFE) == 0xFC || ip.IsIPv6LinkLocal;
        }
        return false;
    }
}
