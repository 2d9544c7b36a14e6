namespace CydeLix.App.Update;

/// <summary>
/// Everything the updater needs from the network. The network is the one part of
/// self-update that cannot be allowed to leak into the tests, so nothing else in
/// this folder touches it: the service works through this seam, and a test
/// supplies its own.
/// </summary>
internal interface IUpdateFetcher
{
    /// <summary>Fetches the update manifest as text.</summary>
    Task<string> GetManifestAsync(Uri uri, CancellationToken ct);

    /// <summary>
    /// Streams to <paramref name="destination"/>, hashing as it writes and
    /// hard-capped at <paramref name="maxBytes"/>. Reports bytes received.
    /// </summary>
    Task<DownloadResult> DownloadAsync(
        Uri uri, string destination, long maxBytes, IProgress<long> progress, CancellationToken ct);
}
