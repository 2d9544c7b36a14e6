using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CydeLix.App.Update;

/// <summary>The two network jobs the update flow needs, kept behind one interface.</summary>
internal interface IUpdateFetcher
{
    /// <summary>
    /// The manifest is returned as text with any leading byte order mark removed; callers parse it
    /// themselves.
    /// </summary>
    Task<string> GetManifestAsync(Uri uri, CancellationToken ct);
    /// <summary>
    /// The destination may already hold a partial file from an earlier attempt; it is resumed or
    /// replaced, and the result covers the whole file either way.
    /// </summary>
    Task<DownloadResult> DownloadAsync(Uri uri, string destination, long maxBytes, IProgress<long> progress, CancellationToken ct);
}

/// <summary>What came down the wire: how many bytes, and the SHA 256 of them, lower case.</summary>
/// <remarks>
/// Both conditions are needed and neither proves the other. The byte count alone agrees for a complete file in the wrong order; the hash alone agrees for a prefix of the whole file.
/// The hash is computed while the bytes are being written.
/// </remarks>
internal sealed record DownloadResult(long Bytes, string Sha256);

/// <summary>The network side of the self-update flow: get the manifest text, and stream the installer to disk with its hash.</summary>
/// <remarks>
/// One client for the life of the fetcher, shared by every request it makes.
/// Plain HTTP is accepted only for a loopback host, and only when the fetcher was created to allow it.
/// </remarks>
internal sealed class UpdateFetcher : IUpdateFetcher, IDisposable
{
    public static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How long the link may go without delivering a byte before the download is cancelled. A dead link must not hang the flow forever, and the installer is not small enough for an overall deadline to be the right test on a slow line.</summary>
    public static readonly TimeSpan DownloadStallTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Sent with every request, including each redirect hop, since each hop builds a fresh request.
    /// </summary>
    public const string UserAgent = "CydeLix-Updater";

    private readonly HttpClient _client;
    private readonly bool _allowLoopbackHttp;

    /// <summary>
    /// A handler passed in is used as given, so its own redirect and decompression settings decide
    /// behaviour; it is disposed with the client.
    /// </summary>
    public UpdateFetcher(bool allowLoopbackHttp, HttpMessageHandler? handler = null)
    {
        _allowLoopbackHttp = allowLoopbackHttp;
        if (handler is null)
        {
            // Never the framework's own follow: the hop is made by hand below instead, with the destination checked before a request is sent to it.
            handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseProxy = true,
                // The payload is an installer compared against a hash: it must arrive byte for byte, so nothing is asked to compress it in transit.
                AutomaticDecompression = DecompressionMethods.None,
                PooledConnectionLifetime = TimeSpan.FromMinutes(1),
                PooledConnectionIdleTimeout = TimeSpan.FromSeconds(15),
                // A firewall that drops rather than refusing is an ordinary sight, and without this the connection waits out the full TCP deadline before it fails.
                ConnectTimeout = TimeSpan.FromSeconds(20),
            };
        }
        _client = new HttpClient(handler, disposeHandler: true)
        {
            // No overall deadline: the same client serves the small manifest and the large installer, and a fixed one would be wrong for one or the other.
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    public async Task<string> GetManifestAsync(Uri uri, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Thirty seconds covers headers, body and every redirect hop together, because the same
        // linked token is passed to all of them.
        cts.CancelAfter(ManifestTimeout);
        using var response = await SendAsync(uri, cts.Token).ConfigureAwait(false);
        // The manifest is a page of a few kilobytes. A server announcing something larger is not sending one, and taking it would mean parsing an arbitrary amount of text.
        if (response.Content.Headers.ContentLength is > 256 * 1024)
        {
            throw new UpdateException("The update information is too large.");
        }
        await using var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
        using var ms = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, cts.Token).ConfigureAwait(false)) > 0)
        {
            ms.Write(buffer, 0, read);
            // Counting what was read catches a server that sends no length or a false one; the
            // limit is the same 256 KB as the header check above.
            if (ms.Length > 256 * 1024)
            {
                throw new UpdateException("The update information is too large.");
            }
        }
        // GetBuffer avoids copying, and its length is bounded by the 256 KB cap, so the int cast
        // cannot overflow.
        return new UTF8Encoding(false).GetString(ms.GetBuffer(), 0, (int)ms.Length).TrimStart('\uFEFF');
    }

    public async Task<DownloadResult> DownloadAsync(Uri uri, string destination, long maxBytes, IProgress<long>? progress, CancellationToken ct)
    {
        // The stall timer is reset by every byte; a whole download is allowed to take as long as the line keeps delivering.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        // Resume from a partial file when there is one, and only because the bytes on disk are hashed back in below.
        var existing = 0L;
        try
        {
            var prior = new FileInfo(destination);
            if (prior.Exists)
            {
                existing = prior.Length;
            }
        }
        catch
        {
            // Not knowing the size costs a fresh download.
        }
        // An equal size also restarts: a range from the very end would ask for nothing, and the
        // hash could not be checked against a file that never grew.
        if (existing >= maxBytes)
        {
            // At least as large as the signed size: start again rather than grow it.
            existing = 0;
            try { File.Delete(destination); } catch { }
        }

        stall.CancelAfter(DownloadStallTimeout);
        // The first request shares the stall timer, so a server that takes sixty seconds to send
        // headers cancels the download.
        var response = await SendAsync(uri, stall.Token, existing > 0 ? existing : null).ConfigureAwait(false);
        // The server only honoured the range when it says so and the range is the one we asked for.
        bool append = false;
        if (existing > 0)
        {
            // A 200 to a range request means the whole file is coming; appending it to the partial
            // bytes would corrupt the file, so only a 206 starting at exactly the local length
            // counts.
            append = response.StatusCode == HttpStatusCode.PartialContent && response.Content.Headers.ContentRange?.From is { } from && from == existing;
            if (!append)
            {
                response.Dispose();
                existing = 0;
                // Deleting before the second request means a failure from here leaves no stale
                // fragment to be resumed next time.
                try { File.Delete(destination); } catch { }
                response = await SendAsync(uri, stall.Token).ConfigureAwait(false);
            }
        }

        using (response)
        {
            // With a resumed file the announced length covers only the remainder, so the bytes
            // already on disk are added: 40 MB on disk plus 30 MB announced fails a 60 MB limit.
            if (response.Content.Headers.ContentLength is { } size && existing + size > maxBytes)
            {
                throw new UpdateException("The download is larger than the signed size.");
            }
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[80 * 1024];
            var total = existing;
            // A resumed fragment has to be hashed along with what this response adds.
            if (append)
            {
                // The prefix is read with the caller's token rather than the stall token, so
                // hashing a large local fragment cannot trip the network stall timer.
                await using var prefix = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read, 80 * 1024, FileOptions.SequentialScan);
                int prefixRead;
                while ((prefixRead = await prefix.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    hash.AppendData(buffer, 0, prefixRead);
                }
                // Reported once so progress starts at the resumed length rather than at zero.
                progress?.Report(total);
            }
            await using (var source = await response.Content.ReadAsStreamAsync(stall.Token).ConfigureAwait(false))
            await using (var file = new FileStream(destination, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 80 * 1024, FileOptions.SequentialScan))
            {
                while (true)
                {
                    // Rearming before each read turns the overall timer into a per-read one: sixty
                    // seconds with no byte cancels, however long the download has run.
                    stall.CancelAfter(DownloadStallTimeout);
                    var read = await source.ReadAsync(buffer, stall.Token).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        break;
                    }
                    total += read;
                    // The announced size is already checked; counting the bytes is the check that cannot be argued with if a server lied about it.
                    if (total > maxBytes)
                    {
                        throw new UpdateException("The download is larger than the signed size.");
                    }
                    // Hash and file receive the same bytes in the same order, so the hash matches
                    // what is on disk only if every write succeeds.
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), stall.Token).ConfigureAwait(false);
                    progress?.Report(total);
                }
            }
            // Lower-case hex, 64 characters for SHA-256, to be compared with the manifest's value.
            return new DownloadResult(total, Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant());
        }
    }

    /// <summary>
    /// Sends the request and follows redirects until it reaches an answer, checking each redirect target against the same origin rules the first address had to pass. Nothing sensitive is ever attached to the request and cookies are off; the policy is still applied, because where the installer comes from is the thing being verified and the loopback allowance has to hold at the very end of the chain as well as at its start.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(Uri uri, CancellationToken ct, long? rangeFrom = null)
    {
        if (!UpdateUrls.IsAllowedOrigin(uri, _allowLoopbackHttp))
        {
            throw new UpdateException("The update address is not allowed.");
        }
        var current = uri;
        for (var redirects = 0; ; redirects++)
        {
            // A new request per hop, since a sent HttpRequestMessage cannot be sent again.
            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            request.Headers.UserAgent.ParseAdd(UserAgent);
            if (rangeFrom is { } from)
            {
                // The range is repeated on every hop so a redirected resume still asks for the
                // tail.
                request.Headers.Range = new RangeHeaderValue(from, null);
            }
            var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (status is 301 or 302 or 303 or 307 or 308)
            {
                var next = response.Headers.Location;
                response.Dispose();
                // A missing Location is passed through as null on purpose; the policy turns it
                // into a plain message instead of a null reference failure.
                current = RedirectPolicy.Next(current, next!, redirects, _allowLoopbackHttp);
                continue;
            }
            // PartialContent is an answer, not a failure: it is what a range request comes back with. The status code is kept in the message, so an update that goes wrong has something to be read from.
            bool noUsable = response.StatusCode == HttpStatusCode.OK || (rangeFrom.HasValue && (response.StatusCode == HttpStatusCode.PartialContent || response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable));
            if (!noUsable)
            {
                response.Dispose();
                throw new UpdateException($"The website answered {status}.");
            }
            // A 416 restarts from the original address without a range, and through the full
            // redirect checks again; the caller then sees a 200 and starts a fresh file.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                // The server cannot serve the range: ask for the whole file instead.
                response.Dispose();
                // This call has no range, so it cannot return another 416 and recurse further.
                response = await SendAsync(uri, ct).ConfigureAwait(false);
            }
            return response;
        }
    }

    public void Dispose() => _client.Dispose();
}

/// <summary>A failure in the self-update flow, described in a plain message.</summary>
internal class UpdateException : Exception
{
    public UpdateException(string message) : base(message) { }

    public UpdateException(string message, Exception inner) : base(message, inner) { }
}
