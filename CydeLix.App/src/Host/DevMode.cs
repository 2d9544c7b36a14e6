namespace CydeLix.App.Host;

/// <summary>
/// Development-only UI hosting (see <see cref="DevMode.Read"/>). A separate record rather
/// than extra <c>out</c> parameters on DevMode.Read, so the call site reads naturally and
/// the pure resolution rules stay unit-testable.
/// </summary>
internal sealed record DevModeSettings(string? Url, int DevToolsPort)
{
    /// <summary>
    /// Normal operation: the embedded UI is served from the virtual host
    /// <c>cydelix.local</c>.
    /// </summary>
    public static readonly DevModeSettings Off = new(null, 0);

    /// <summary>
    /// Port is meaningful only when Url is set; Resolve returns a nonzero port only alongside a
    /// URL.
    /// </summary>
    public bool Enabled => Url is not null;
}

/// <summary>
/// Development-only switches for iterating on the embedded UI. <b>Inert in Release
/// builds</b>: in a published binary the environment variables are never consulted (and a
/// stray value triggers a warning instead of changing behavior), so an elevated process
/// cannot be subverted through its environment.
/// </summary>
internal static class DevMode
{
    /// <summary>
    /// Loads the UI from a live dev server (loopback only), e.g.
    /// <c>http://localhost:186xx</c> — Fast Refresh while editing src/CydeLix.App/Ui/.
    /// </summary>
    public const string UrlVariable = "CYDELIX_DEV_URL";

    /// <summary>
    /// Local DevTools port for the WebView2 environment only — never surfaced in any UI.
    /// </summary>
    public const string DevToolsPortVariable = "CYDELIX_DEVTOOLS_PORT";

    /// <summary>
    /// The effective dev-mode request for this build: always <see cref="DevModeSettings.Off"/>;
    /// a set variable only produces a warning.
    /// </summary>
    public static DevModeSettings Read()
    {
        // Both variables are read only to decide whether to warn; their values never affect the
        // result.
        var url = Environment.GetEnvironmentVariable(UrlVariable);
        var port = Environment.GetEnvironmentVariable(DevToolsPortVariable);
        // Released builds ship no WebView2 development controls and no UI swap path.
        // Say so — a user chasing "why does my dev URL do nothing" in a published
        // binary would otherwise get silence.
        if (!string.IsNullOrWhiteSpace(url) || !string.IsNullOrWhiteSpace(port))
            Core.Logging.Log.Warn(
                $"{UrlVariable} / {DevToolsPortVariable} are ignored: dev mode is only available in Debug builds.");
        // Resolve is not called here, so this build never enables dev mode whatever the
        // environment holds.
        return DevModeSettings.Off;
    }

    /// <summary>
    /// Validation rules, factored out of the entry point for unit tests:
    /// the URL must be an absolute loopback http(s) URL (anything else can NEVER be loaded);
    /// a dev port without a dev URL is ignored; in an elevated process both are dropped
    /// (warned) because their environment is not trusted.
    /// </summary>
    internal static DevModeSettings Resolve(string? url, string? port, bool elevated)
    {
        // A port with no URL is warned about and discarded rather than enabling DevTools on its
        // own.
        if (string.IsNullOrWhiteSpace(url))
        {
            if (!string.IsNullOrWhiteSpace(port))
                Core.Logging.Log.Warn($"{DevToolsPortVariable} ignored: it needs {UrlVariable}.");
            return DevModeSettings.Off;
        }

        // The elevation check comes before URL validation so an elevated process rejects even a
        // well-formed loopback URL.
        if (elevated)
        {
            // E.g. an explicit "Run as administrator" inherits the user's environment:
            // never load a dev URL under rights this process did not first earn itself.
            Core.Logging.Log.Warn(
                $"{UrlVariable} ignored in an elevated process (its environment is not trusted); using the built-in interface.");
            return DevModeSettings.Off;
        }

        // The trimmed string, not the parsed Uri, is what gets returned as Url.
        var trimmed = url.Trim();
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || !uri.IsLoopback) // covers localhost, 127.0.0.0/8 and ::1
        {
            Core.Logging.Log.Warn(
                $"{UrlVariable} ignored: it must be an absolute http(s) URL on localhost / 127.0.0.1 / ::1.");
            return DevModeSettings.Off;
        }

        // Valid ports are 1 to 65535; zero or a failed parse means no DevTools port, with a
        // warning only if something was set.
        var devToolsPort = int.TryParse(port, out var p) && p > 0 && p < 65536 ? p : 0;
        if (!string.IsNullOrWhiteSpace(port) && devToolsPort == 0)
            Core.Logging.Log.Warn($"{DevToolsPortVariable} ignored: not a valid port.");
        return new DevModeSettings(trimmed, devToolsPort);
    }
}
