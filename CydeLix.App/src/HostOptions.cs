namespace CydeLix.App;

/// <summary>
/// How the host loads the UI. Production opens index.html on the app's
/// virtual host; development navigates to the given live URL.
/// </summary>
internal sealed record HostOptions(
    string? DevUrl,
    string WwwRoot,
    string UserDataFolder,
    string PlacementPath,
    int DevToolsPort = 0)
{
    public const string AppHost = "cydelix.app";
    public const string AppOrigin = "https://cydelix.app";

    /// <summary>
    /// Whitespace-only or empty DevUrl counts as production, so a blank setting never navigates to
    /// an empty address.
    /// </summary>
    public bool IsDev => !string.IsNullOrWhiteSpace(DevUrl);

    /// <summary>
    /// Trimmed DevUrl avoids navigation failing on stray spaces.
    /// </summary>
    public string StartUrl => IsDev
        ? DevUrl!.Trim()
        : $"{AppOrigin}/index.html";
}
