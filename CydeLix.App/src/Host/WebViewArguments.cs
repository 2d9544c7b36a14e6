namespace CydeLix.App.Host;

/// <summary>Extra command-line switches for the WebView2 browser process.</summary>
internal static class WebViewArguments
{
    /// <summary>
    /// Opens the DevTools protocol on <paramref name="devToolsPort"/> (dev builds only, never
    /// elevated: MainWindow passes 0 otherwise); 0 adds nothing.
    /// </summary>
    public static string Build(int devToolsPort) =>
        devToolsPort > 0 ? $"--remote-debugging-port={devToolsPort}" : "";
}
