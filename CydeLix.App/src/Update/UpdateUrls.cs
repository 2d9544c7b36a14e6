using System;

namespace CydeLix.App.Update;

/// <summary>
/// Where the self-updater looks for a new version.
///
/// The default points at the published manifest.
///
/// Two environment variables let a finished build be rehearsed before it ships.
/// <c>CYDELIX_NO_UPDATE</c> turns the updater off.
/// <c>CYDELIX_UPDATE_URL</c> redirects it to a manifest served from a local feed.
/// The redirect is accepted only on a debug assembly, deliberately: a variable that any shipped copy listened to would be a way to reroute an update those machines take, so a debug copy has to be built before it can be switched.
/// </summary>
internal static class UpdateUrls
{
    public const string ManifestUrl = "https://updates.example/CydeLix/downloads/download.json";

    public const string UrlVariable = "CYDELIX_UPDATE_URL";
    public const string NoUpdateVariable = "CYDELIX_NO_UPDATE";

    /// <summary>Names the variable that sets the seconds before the first check of a session.</summary>
    public const string FirstCheckSecondsVariable = "CYDELIX_UPDATE_FIRST_CHECK_SECONDS";

    /// <summary>Names the variable that sets the directory the update working folders are kept in.</summary>
    public const string UpdateDirVariable = "CYDELIX_UPDATE_DIR";

#if DEBUG
    public static bool DebugOverridesAvailable => true;
#else
    public static bool DebugOverridesAvailable => false;
#endif

    public static bool IsDisabledByEnvironment(Func<string, string?> env)
    {
        var raw = env(NoUpdateVariable)?.Trim();
        return raw is not null && (raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase) || raw.Equals("yes", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The manifest address to use: the debug override when it is present and well formed, otherwise the build in constant. A value that does not parse is ignored rather than trusted.</summary>
    public static Uri ResolveManifestUri(Func<string, string?> env, bool debugBuild, out bool allowLoopbackHttp)
    {
        allowLoopbackHttp = false;
        var raw = debugBuild ? env(UrlVariable)?.Trim() : null;
        if (!string.IsNullOrEmpty(raw) && Uri.TryCreate(raw, UriKind.Absolute, out var uri) && IsAllowedOrigin(uri, debugBuild))
        {
            // Plain HTTP is tolerated for exactly one reason: the rehearsal runs against a feed on this machine. Anything else has to be HTTPS, and a redirect cannot move the address onto another host.
            allowLoopbackHttp = uri.Scheme == Uri.UriSchemeHttp;
            return uri;
        }
        return new Uri(ManifestUrl);
    }

    /// <summary>HTTPS is always acceptable. HTTP is acceptable only for a loopback host, and then only when the caller has said a local feed is in use.</summary>
    public static bool IsAllowedOrigin(Uri u, bool allowLoopbackHttp)
    {
        if (!u.IsAbsoluteUri || !string.IsNullOrEmpty(u.UserInfo) || !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment))
        {
            return false;
        }
        if (u.Scheme == Uri.UriSchemeHttps)
        {
            return true;
        }
        return allowLoopbackHttp && u.Scheme == Uri.UriSchemeHttp && u.IsLoopback;
    }

    /// <summary>Resolves the installer name from the manifest against the manifest address. The installer is assumed to sit beside it in the release folder.</summary>
    public static Uri ResolveFileUri(Uri manifestUri, string file)
    {
        // A file name is only ever resolved against the feed folder, so a path here is not a relative address: it is an escape from that folder.
        if (string.IsNullOrWhiteSpace(file) || file.IndexOfAny(['/', '\\', ':', '?', '#', '%', '\0']) >= 0 || file.StartsWith('.'))
        {
            throw new UpdateException("The update file name is not a plain file name.");
        }
        return new Uri(new Uri(manifestUri, "./"), file);
    }
}
