using System;

namespace CydeLix.App.Update;

/// <summary>
/// Deciding whether a redirect off the feed is acceptable, separated from the network code so the rules can be checked without one.
/// A redirect is followed only when it stays on the same host and port, uses an allowed scheme, and the chain is no longer than a feed needs.
/// </summary>
internal static class RedirectPolicy
{
    /// <summary>
    /// Two hops is enough for a feed that moves between folders on its own host; a longer chain is
    /// treated as a loop or a misconfiguration rather than followed.
    /// </summary>
    public const int MaxRedirects = 2;

    /// <summary>The address to send the next request to, or the reason the chain has to stop.</summary>
    /// <param name="current">Where the request just answered from. Its host is where the redirect must stay.</param>
    /// <param name="location">The target of the redirect, exactly as the server gave it: it may be absolute or relative.</param>
    public static Uri Next(Uri current, Uri location, int redirectsSoFar, bool allowLoopbackHttp)
    {
        if (location is null)
        {
            throw new UpdateException("The website sent a redirect without a destination.");
        }
        // The count is checked before the target is even resolved, so with the limit at 2 the
        // third redirect fails whatever address it names.
        if (redirectsSoFar >= MaxRedirects)
        {
            throw new UpdateException("The website redirected too many times.");
        }
        // A relative Location is resolved against the address that answered, so "../x" from a feed
        // folder lands on that same host before the checks below run.
        var next = location.IsAbsoluteUri ? location : new Uri(current, location);
        if (!UpdateUrls.IsAllowedOrigin(next, allowLoopbackHttp))
        {
            throw new UpdateException("The website redirected to an address that is not allowed.");
        }
        // One host, not an allow list of several.
        if (!string.Equals(next.Host, current.Host, StringComparison.OrdinalIgnoreCase) || next.Port != current.Port)
        {
            throw new UpdateException("The website redirected to a different host.");
        }
        return next;
    }
}
