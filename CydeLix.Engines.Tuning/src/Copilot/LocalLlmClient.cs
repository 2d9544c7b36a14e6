using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>
/// The only HTTP client Jalvarex Copilot has. Targets a <i>local</i> model server (Ollama, LM
/// Studio, llama.cpp, etc.) over its OpenAI-compatible API.
///
/// <para>This runs a real model the user installed, and the point of that is that the answer
/// is generated rather than assembled from a template — which means <i>the model holds no data
/// and has no capability</i>. The persona and tone rules below change how it <i>sounds</i>;
/// they cannot create a fact or an action, so nothing it says is treated as more authoritative
/// than the deterministic core's output (<see cref="JalvarexCopilot.BuildLlmContext"/> binds which
/// facts it may use and which actions it may offer).</para>
///
/// <para>Three properties the brief required, each load-bearing rather than decorative:</para>
///
/// <list type="bullet">
/// <item><b>It never sends anything anywhere.</b> The endpoint is validated to loopback /
/// private-range only (<see cref="EndpointValidator"/>). Settings refuses anything that resolves
/// elsewhere, and the handler's connect callback drops anything that does — so a pasted
/// <c>https://api.openai.com/v1</c> cannot turn this into a way to exfiltrate telemetry.</item>
/// <item><b>It degrades to null, never to an exception.</b> Timeout, refused connection,
/// non-2xx, malformed JSON: all return <c>null</c>, and the caller returns the
/// deterministically-built answer it already had. The offline promise holds with the server
/// killed.</item>
/// <item><b>It carries conversation shape, not data.</b> <see cref="BuildSystemPrompt"/> embeds
/// the facts digest but not raw process lists or file paths beyond the digest's own bounds, and
/// nothing is logged.</item>
/// </list>
/// </summary>
public sealed class LocalLlmClient
{
    /// <summary>
    /// Budget for generation. This is the whole request, not first-token latency.
    /// </summary>
    public static readonly TimeSpan CompletionTimeout = TimeSpan.FromSeconds(20);

    /// <summary>Budget for detection and listing. These talk to a process already running on this
    /// machine, so a quick answer is either right or not coming.</summary>
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(1.5);

    public const string OllamaDefault = "http://127.0.0.1:11434";
    public const string LmStudioDefault = "http://127.0.0.1:1234";

    private readonly HttpClient _http;

    /// <summary>
    /// Detection is per endpoint rather than per client, and the provider is remembered so a
    /// completion sends the right request shape without re-probing every turn.
    /// </summary>
    private readonly Dictionary<string, LlmProvider> _providers =
        new(StringComparer.OrdinalIgnoreCase);

    public LocalLlmClient(HttpMessageHandler? handler = null)
    {
        // A caller-supplied handler replaces the default one entirely, including its
        // private-address connect check.
        _http = new HttpClient(handler ?? CreateDefaultHandler())
        {
            // A backstop: callers pass their own CancellationToken, which is what actually
            // enforces CompletionTimeout.
            Timeout = CompletionTimeout + TimeSpan.FromSeconds(5),
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("CydeLix/0.1");
    }

    /// <summary>
    /// A handler with proxying off and a connect callback that re-checks the address at the
    /// socket layer.
    ///
    /// <para><b>Why a callback and not just string validation.</b> <see cref="EndpointValidator"/>
    /// runs when the user <i>saves settings</i>. A hostname that resolves to a LAN address today
    /// can resolve to anything tomorrow; a 302 or a manual <see cref="Uri"/> could also point the
    /// request at a non-loopback host after validation has passed. Checking at connect time
    /// closes both, for the whole handler rather than just the first request, and blocks an
    /// SSRF-shaped request even when an upstream bug elsewhere misses a URL.</para>
    ///
    /// <para>A blocked host gets an exception rather than a response, so the caller's "null, not
    /// exception" contract still holds and the deterministic answer is what the user sees.</para>
    /// </summary>
    public static SocketsHttpHandler CreateDefaultHandler() => new()
    {
        UseProxy = false,
        // A local model server does not redirect; following one would let a 30x point the
        // request somewhere EndpointValidator never looked at.
        AllowAutoRedirect = false,
        // Short: "server present" vs "not" must be an answer, not a default timeout.
        ConnectTimeout = TimeSpan.FromSeconds(5),
        ConnectCallback = ConnectPrivateOnlyAsync,
    };

    private static async ValueTask<Stream> ConnectPrivateOnlyAsync(
        SocketsHttpConnectionContext ctx, CancellationToken ct)
    {
        var host = ctx.DnsEndPoint.Host;

        var resolved = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
        // Filtering happens after resolution, so a name with mixed answers keeps only its loopback
        // or private addresses and the public ones are never offered to the socket.
        var allowed = resolved.Where(EndpointValidator.IsPrivateOrLoopback).ToArray();

        // An empty list covers both a name that resolves only to public addresses and one that
        // resolves to nothing; either way the socket is never created.
        if (allowed.Length == 0)
        {
            // Never connect: none of the resolved addresses is loopback or private.
            throw new HttpRequestException(
                host + " does not resolve to a loopback or private-network address; the request " +
                "was not sent.");
        }

        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            // ConnectAsync(IPAddress[] ...) tries candidates itself — needed here so a host that
            // resolves to both a private A and a public AAAA can still reach the private one.
            await socket.ConnectAsync(allowed, ctx.DnsEndPoint.Port, ct).ConfigureAwait(false);
            // ownsSocket hands the socket's lifetime to the stream, so disposing the connection
            // also closes the socket; the catch below disposes it only when no stream was
            // returned.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            // Without this, a failed or cancelled connect would leak the socket, because no stream
            // exists yet to own it.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Whether an endpoint is a reachable, local model server. Never throws: an endpoint that is
    /// unset, non-local, or simply not running is <see cref="CopilotStatus.Unavailable"/>, which
    /// is a normal answer and not an error — the copilot is complete without this.
    /// </summary>
    public async Task<CopilotStatus> ProbeAsync(string endpoint, CancellationToken ct)
    {
        // Validation runs before any network call, so an unset or public endpoint returns
        // Unavailable without sending anything.
        var validated = EndpointValidator.Validate(endpoint);
        if (!validated.Ok) return CopilotStatus.Unavailable;

        // A detected server counts as Connected even if it lists no models.
        var lives = await DetectEndpointAsync(validated.Normalized, ct).ConfigureAwait(false);
        return lives is null ? CopilotStatus.Unavailable : CopilotStatus.Connected;
    }

    /// <summary>
    /// Find whatever local model server is actually running, and what it can answer with.
    ///
    /// <para>Unlike <see cref="ProbeAsync"/>, the endpoint is <i>not</i> required to be the
    /// user's configured one: detection is the default install choosing, with the user still
    /// free to point elsewhere in Settings. Candidates are the two well-known defaults plus the
    /// configured endpoint if it is loopback-safe. Probes run concurrently with their own short
    /// budgets, so a machine with one server present still gets an answer in about the timeout
    /// of that one.</para>
    /// </summary>
    public async Task<IReadOnlyList<DetectedLlm>> DetectAsync(
        string? configuredEndpoint, CancellationToken ct)
    {
        // The two defaults always come first; a configured endpoint equal to one of them is not
        // probed twice.
        var candidates = new List<string> { OllamaDefault, LmStudioDefault };

        if (!string.IsNullOrWhiteSpace(configuredEndpoint))
        {
            var v = EndpointValidator.Validate(configuredEndpoint);
            // The comparison is case-insensitive, matching the provider dictionary, so differing
            // case does not create a duplicate candidate.
            if (v.Ok && !candidates.Contains(v.Normalized, StringComparer.OrdinalIgnoreCase))
            {
                candidates.Add(v.Normalized);
            }
        }

        // All candidates are probed in parallel, so total time is roughly one endpoint's two
        // probes rather than their sum.
        var results = await Task.WhenAll(candidates.Select(e => DetectEndpointAsync(e, ct)))
            .ConfigureAwait(false);

        // Order follows the candidate list, so Ollama's default comes before LM Studio's when both
        // answer.
        return results.Where(r => r is not null).Select(r => r!).ToList();
    }

    /// <summary>
    /// Returns null when neither /api/tags nor /v1/models answers with JSON. A hit also records the
    /// provider for this exact endpoint string, which CompleteAsync later looks up with the
    /// validator's normalized form.
    /// </summary>
    public async Task<DetectedLlm?> DetectEndpointAsync(string endpoint, CancellationToken ct)
    {
        var timer = Stopwatch.StartNew();

        // Ollama first: its own API answers on :11434, and the copilot's recommended path is
        // Ollama. OpenAI-compatible is second so LM Studio / llama.cpp / vLLM are found too.
        var ollama = await GetJsonAsync($"{endpoint}/api/tags", ct).ConfigureAwait(false);
        // Any 2xx JSON body from /api/tags counts as Ollama, even when it has no "models" array;
        // the model list is then simply empty.
        if (ollama is { } tags)
        {
            var models = new List<string>();
            if (tags.TryGetProperty("models", out var arr) &&
                arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var m in arr.EnumerateArray())
                {
                    if (m.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                        models.Add(n.GetString()!);
                }
            }

            // Locked because DetectAsync runs several of these concurrently against one shared
            // dictionary, and Dictionary is not safe for concurrent writes.
            lock (_providers) _providers[endpoint] = LlmProvider.Ollama;
            return new DetectedLlm(
                LlmProvider.Ollama, endpoint, models, Math.Round(timer.Elapsed.TotalMilliseconds));
        }

        // Reached only when the Ollama probe returned nothing, so each candidate costs at most two
        // probe budgets, about 3 seconds.
        var openai = await GetJsonAsync($"{endpoint}/v1/models", ct).ConfigureAwait(false);
        if (openai is { } list)
        {
            var models = new List<string>();
            if (list.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            {
                foreach (var m in data.EnumerateArray())
                {
                    if (m.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                        models.Add(id.GetString()!);
                }
            }

            // LM Studio is distinguished mostly by its convention of using :1234; any other
            // OpenAI-compatible server is treated as plain OpenAI-compatible.
            var provider = endpoint.EndsWith(":1234", StringComparison.Ordinal)
                ? LlmProvider.LmStudio
                : LlmProvider.OpenAiCompatible;

            // Same lock as above; an endpoint that answered as Ollama earlier and now only as
            // OpenAI-compatible has its recorded provider overwritten here.
            lock (_providers) _providers[endpoint] = provider;
            return new DetectedLlm(
                provider, endpoint, models, Math.Round(timer.Elapsed.TotalMilliseconds));
        }

        return null;
    }

    private async Task<JsonElement?> GetJsonAsync(string url, CancellationToken ct)
    {
        // Linked so the caller's cancellation still stops the probe, while CancelAfter adds the
        // 1.5 second probe budget on top.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ProbeTimeout);

        try
        {
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;

            var body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            // An empty 2xx body is treated as no server, rather than letting JsonDocument.Parse
            // throw and reach the same result through the catch.
            if (string.IsNullOrWhiteSpace(body)) return null;

            using var doc = JsonDocument.Parse(body);
            // Clone is required because the JsonDocument is disposed when this method returns, and
            // an element of a disposed document cannot be read.
            return doc.RootElement.Clone();
        }
        catch (Exception)
        {
            // Connection refused, DNS failure, timeout, bad JSON: all the same to a caller that
            // just wants "not available" rather than an exception path.
            return null;
        }
    }

    /// <summary>
    /// Generate. Returns null on any failure — the caller must already have a working answer in
    /// hand, and this is an upgrade over it, not a requirement.
    /// </summary>
    public async Task<LlmReply?> CompleteAsync(
        string endpoint,
        string model,
        IReadOnlyList<(string Role, string Content)> messages,
        IReadOnlyList<SuggestedAction> offered,
        Action<string>? onDelta,
        CancellationToken ct)
    {
        // Completion is also validated here, independently of settings, so an endpoint that
        // bypassed the settings check is still refused before any request.
        var validated = EndpointValidator.Validate(endpoint);
        if (!validated.Ok) return null;

        LlmProvider provider;
        // An endpoint never detected in this client instance falls back to the OpenAI-compatible
        // shape, which most local servers accept.
        lock (_providers)
            provider = _providers.TryGetValue(validated.Normalized, out var p)
                ? p
                : LlmProvider.OpenAiCompatible;

        // This token, not HttpClient.Timeout, is what ends generation at CompletionTimeout; the
        // client timeout is 5 seconds longer so it never fires first.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(CompletionTimeout);

        // The Ollama path returns null on a 404 or an empty reply, which triggers the OpenAI
        // attempt; both share one 20 second budget, so the retry gets only what is left.
        try
        {
            // If Ollama's native chat endpoint gives no reply, retry as OpenAI-compatible.
            var reply = provider == LlmProvider.Ollama
                ? await OllamaAsync(validated.Normalized, model, messages, offered, onDelta, cts.Token).ConfigureAwait(false)
                    ?? await OpenAiAsync(validated.Normalized, model, messages, offered, onDelta, cts.Token).ConfigureAwait(false)
                : await OpenAiAsync(validated.Normalized, model, messages, offered, onDelta, cts.Token).ConfigureAwait(false);

            return reply;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Matches only when the caller's own token fired; a cancellation caused by the
            // internal CompletionTimeout falls through to the next catch and becomes null.
            throw; // the caller cancelled; that is not the same as "model unavailable"
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, never the prompt or the reply text.
            Log.Warn($"Local LLM request failed: {ex.Message}");
            return null;
        }
    }

    // ---------- OpenAI-compatible (LM Studio, llama.cpp, vLLM, most servers) ------------

    private async Task<LlmReply?> OpenAiAsync(
        string endpoint, string model,
        IReadOnlyList<(string Role, string Content)> messages,
        IReadOnlyList<SuggestedAction> offered,
        Action<string>? onDelta,
        CancellationToken ct)
    {
        var body = new
        {
            // Ends in "default" when the user left the model blank; every local server accepts
            // that as "whatever you have loaded" (LM Studio, llama.cpp, vLLM all do).
            model = string.IsNullOrWhiteSpace(model) ? "default" : model.Trim(),
            messages = messages.Select(m => new { role = m.Role, content = m.Content }).ToArray(),
            temperature = 0.2,
            max_tokens = 500,
            stream = true,
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, endpoint + "/v1/chat/completions")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };

        // ResponseHeadersRead returns as soon as headers arrive, so the body can be read line by
        // line as the server streams it instead of being buffered whole.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);

        if (!resp.IsSuccessStatusCode)
        {
            Log.Warn($"Local LLM returned {(int)resp.StatusCode}; falling back to rules.");
            return null;
        }

        // An absent content type becomes an empty string, which matches neither streaming check
        // and sends the body through the single-object path.
        var contentType = resp.Content.Headers.ContentType?.MediaType ?? "";
        var full = new StringBuilder();
        // Text is appended to both builders; only pending is drained into onDelta, while full
        // keeps everything for the final parse of ACTION lines.
        var pending = new StringBuilder();   // tail not yet emitted, so the directive can be held back
        string? usedModel = null;

        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream, Encoding.UTF8);

        // Treating the whole body as one JSON object is the fallback for any other content
        // type, which keeps a non-streaming provider working.
        if (contentType.Contains("event-stream", StringComparison.OrdinalIgnoreCase) ||
            contentType.Contains("ndjson", StringComparison.OrdinalIgnoreCase))
        {
            // Streams that never send [DONE] still end here when the server closes the connection.
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (line is null) break;

                // SSE frames this as "data: {json}"; NDJSON is the bare object. Accept both,
                // so an Ollama-compatible /v1 server and LM Studio behave the same.
                if (line.StartsWith("data:", StringComparison.Ordinal))
                    line = line[5..].Trim();

                // [DONE] is skipped rather than treated as a stop, so reading continues until the
                // stream actually ends.
                if (line.Length == 0 || line == "[DONE]") continue;

                try
                {
                    using var doc = JsonDocument.Parse(line);
                    // Only the first frame's model name is kept; later frames cannot change
                    // usedModel.
                    if (doc.RootElement.TryGetProperty("model", out var m) &&
                        m.ValueKind == JsonValueKind.String && usedModel is null)
                    {
                        usedModel = m.GetString();
                    }

                    // Chat deltas carry the text either at choices[0].delta.content (streaming)
                    // or choices[0].message.content (some servers reuse one shape for both).
                    var delta = ExtractDelta(doc.RootElement);
                    if (!string.IsNullOrEmpty(delta)) Emit(delta, full, pending, onDelta);
                }
                catch (JsonException)
                {
                    // A malformed frame is not worth killing the reply: keep what we have and
                    // let the final parse decide whether it was usable.
                }
            }
        }
        else
        {
            var whole = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
            // Unlike the streaming loop, a parse failure here is not caught locally; it propagates
            // to CompleteAsync and becomes a null reply.
            using var doc = JsonDocument.Parse(whole);

            usedModel = doc.RootElement.TryGetProperty("model", out var m) &&
                        m.ValueKind == JsonValueKind.String ? m.GetString() : null;

            var content = ExtractContent(doc.RootElement);
            if (!string.IsNullOrEmpty(content)) Emit(content, full, pending, onDelta);
        }

        // The requested model name stands in when no frame reported one, which can be the blank
        // string the user configured.
        return Finish(full, pending, offered, usedModel ?? model, onDelta);
    }

    // ---------- Ollama native (/api/chat serves newline-delimited JSON) ------------------

    private async Task<LlmReply?> OllamaAsync(
        string endpoint, string model,
        IReadOnlyList<(string Role, string Content)> messages,
        IReadOnlyList<SuggestedAction> offered,
        Action<string>? onDelta,
        CancellationToken ct)
    {
        // Ollama has no "whatever is loaded" model name, so a blank model falls back to a fixed
        // name instead of "default".
        var body = new
        {
            model = string.IsNullOrWhiteSpace(model) ? "llama3" : model.Trim(),
            messages = messages.Select(m => new { role = m.Role, content = m.Content }).ToArray(),
            stream = true,
            options = new { temperature = 0.2, num_predict = 500 },
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, endpoint + "/api/chat")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };

        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);

        // A 404 means this server has no native chat route, so returning null lets CompleteAsync
        // retry the same request on /v1/chat/completions.
        if (resp.StatusCode == HttpStatusCode.NotFound) return null; // no /api/chat -> try OpenAI
        if (!resp.IsSuccessStatusCode)
        {
            Log.Warn($"Ollama returned {(int)resp.StatusCode}; falling back.");
            return null;
        }

        var full = new StringBuilder();
        var pending = new StringBuilder();   // tail not yet emitted, so the directive can be held back
        string? usedModel = null;

        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream, Encoding.UTF8);

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            if (line is null) break;
            // Blank lines between NDJSON objects are skipped; a null from end of stream ends the
            // loop above.
            if (string.IsNullOrWhiteSpace(line)) continue;

            try
            {
                using var doc = JsonDocument.Parse(line);

                if (doc.RootElement.TryGetProperty("model", out var m) &&
                    m.ValueKind == JsonValueKind.String && usedModel is null)
                {
                    usedModel = m.GetString();
                }

                var delta = ExtractContent(doc.RootElement);
                if (!string.IsNullOrEmpty(delta)) Emit(delta, full, pending, onDelta);

                // Ollama marks its last object with done:true; breaking here stops reading even if
                // the server keeps the connection open.
                if (doc.RootElement.TryGetProperty("done", out var done) &&
                    done.ValueKind == JsonValueKind.True)
                {
                    break;
                }
            }
            catch (JsonException) { /* skip the bad line, keep the rest */ }
        }

        return Finish(full, pending, offered, usedModel ?? model, onDelta);
    }

    // ---------- shared -------------------------------------------------------------------

    /// <summary>
    /// Track everything — full text, for the directive — and surface only the text that can
    /// already be shown safely, so a partial action directive is never painted.
    /// </summary>
    private static void Emit(string delta, StringBuilder full, StringBuilder pending, Action<string>? onDelta)
    {
        full.Append(delta);
        // Without a listener nothing is held back: pending stays empty and only full is built.
        if (onDelta is null) return;

        pending.Append(delta);
        // finished:false lets the parser keep back any tail that could still grow into an ACTION
        // directive, so only text that cannot become one is released.
        var safe = LlmResponseParser.Release(pending, finished: false);
        if (safe.Length > 0) onDelta(safe);
    }

    private static LlmReply? Finish(
        StringBuilder full, StringBuilder pending, IReadOnlyList<SuggestedAction> offered,
        string model, Action<string>? onDelta)
    {
        // Whatever was held back while short chunks could still have been a partial prefix: the
        // stream ended, so nothing more is coming, and it can be shown or stripped for good.
        if (onDelta is not null)
        {
            // With the stream over, the held tail is released with finished:true so any trailing
            // text is shown or removed for good.
            var rest = LlmResponseParser.Release(pending, finished: true);
            if (rest.Length > 0) onDelta(rest);
        }

        var (text, actions) = LlmResponseParser.Parse(full.ToString(), offered);
        // An empty or whitespace reply after directives are stripped counts as failure, which
        // makes the Ollama path fall back to OpenAI and the caller keep its own answer.
        return string.IsNullOrWhiteSpace(text) ? null : new LlmReply(text, actions, model);
    }

    /// <summary>
    /// OpenAI-compatible streaming chunk: <c>choices[0].delta.content</c>, falling back to
    /// <c>choices[0].text</c> (completions-style) and then the non-streaming
    /// <c>choices[0].message.content</c> shape that a few servers emit even on stream=true.
    /// </summary>
    public static string? ExtractDelta(JsonElement root)
    {
        if (root.TryGetProperty("choices", out var choices) &&
            choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0)
        {
            var c0 = choices[0];

            if (c0.TryGetProperty("delta", out var delta) &&
                delta.TryGetProperty("content", out var dc) &&
                dc.ValueKind == JsonValueKind.String)
            {
                return dc.GetString();
            }

            if (c0.TryGetProperty("text", out var txt) && txt.ValueKind == JsonValueKind.String)
                return txt.GetString();

            if (c0.TryGetProperty("message", out var msg) &&
                msg.TryGetProperty("content", out var mc) &&
                mc.ValueKind == JsonValueKind.String)
            {
                return mc.GetString();
            }
        }

        // Falls back to the neutral extractor, so an Ollama-native object on a /v1 stream is still
        // read.
        return ExtractContent(root);
    }

    /// <summary>
    /// Provider-neutral content extraction, so the non-streaming path and tests can parse either
    /// shape. Checks the OpenAI shape first, then Ollama native (top-level <c>message.content</c>).
    /// </summary>
    public static string? ExtractContent(JsonElement root)
    {
        // OpenAI-compatible non-streaming: choices[0].message.content
        if (root.TryGetProperty("choices", out var choices) &&
            choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0)
        {
            var c0 = choices[0];

            // Order differs from ExtractDelta: the non-streaming message shape is checked before
            // text, and delta is never read here.
            if (c0.TryGetProperty("message", out var msg) &&
                msg.TryGetProperty("content", out var mc) &&
                mc.ValueKind == JsonValueKind.String)
            {
                return mc.GetString();
            }

            if (c0.TryGetProperty("text", out var txt) && txt.ValueKind == JsonValueKind.String)
                return txt.GetString();
        }

        // Ollama native: top-level message.content / response
        if (root.TryGetProperty("message", out var m) &&
            m.TryGetProperty("content", out var mc2) &&
            mc2.ValueKind == JsonValueKind.String)
        {
            return mc2.GetString();
        }

        // "response" is the field used by Ollama's generate-style replies rather than the chat
        // shape.
        if (root.TryGetProperty("response", out var resp) && resp.ValueKind == JsonValueKind.String)
            return resp.GetString();

        return null;
    }

    public const int MaxDigestBytes = 8192;

    public const string Persona =
        "You are Jalvarex, the assistant inside CydeLix, a Windows PC cleaning and performance utility. " +
        "Voice: warm, plain, confident, brief. Sentence case, no exclamation marks, no emoji, never say \"As an AI\". " +
        "Use \"you\" and \"I\". Explain jargon the first time. Never scold. Admit limits plainly.";

    public const string HonestyRules =
        "Answer ONLY from the facts digest below. Never invent a number; if a fact is missing say so and offer the action that would measure it. " +
        "If data is older than 24 hours say it is stale. If something needs administrator rights say that plainly. " +
        "Keep answers under 180 words unless the user asks for detail: one-line direct answer first, then numbers or bullets, then what to do. " +
        "Markdown-lite only: **bold**, \"- \" bullets, \"1. \" lists, `code`. " +
        "Link app pages as [label](route:cleaner) using route ids: dashboard, processes, drives, analyzer, cleaner, duplicates, hunter, startup, services, debloat, gaming, optimize, profiles, reports, vault, settings.";

    /// <summary>
    /// The system prompt. Three things it must do, in this order, and the order is load-bearing:
    /// the persona is set first so the voice is consistent; the honesty rules are set second so a
    /// confident-sounding model cannot talk itself past them; only then does it hand over the
    /// actions and the facts.
    /// </summary>
    public static string BuildSystemPrompt(string digestJson, IReadOnlyList<SuggestedAction> offered)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Persona);
        sb.AppendLine(HonestyRules);
        sb.AppendLine(
            "You may suggest actions ONLY from the list below by writing a separate line exactly like " +
            "ACTION:<id> (one per line, at most 3, after your answer). Never invent actions; destructive ones are confirmed by the user, never run by you.");
        sb.AppendLine();
        sb.AppendLine("Available actions:");

        // An explicit "(none)" tells the model the list is empty, rather than leaving a header
        // with nothing under it.
        if (offered.Count == 0)
        {
            sb.AppendLine("(none)");
        }

        foreach (var a in offered)
        {
            // Risk is lowercased so the prompt reads consistently regardless of enum casing.
            sb.AppendLine($"- {a.Id}: {a.Label} (risk {a.Risk.ToString().ToLowerInvariant()})");
        }

        sb.AppendLine();
        sb.AppendLine("Facts digest (JSON, this PC, right now):");
        // The digest goes last, after all rules, so the rules are read before the facts they
        // govern.
        sb.AppendLine(digestJson);

        return sb.ToString();
    }

    /// <summary>Small-model friendly facts digest, kept within <see cref="MaxDigestBytes"/>.</summary>
    public static string BuildDigest(CopilotFacts f, CydeLix.Engines.Tuning.Copilot.Understanding.Ask? ask)
    {
        // Cap 8 is the largest section size; each section also has its own ceiling through
        // Math.Min, so for example processes show at most 8 rows and topCategories at most 6 even
        // at this cap.
        var json = BuildDigest(f, ask, 8);
        if (json.Length <= MaxDigestBytes) return json;

        // Too large: trim every section to its first 3 and rebuild deterministically before giving up.
        json = BuildDigest(f, ask, 3);
        // Each rebuild is a full re-serialization at a smaller cap, never a cut of the previous
        // string, so any result that fits the budget is complete JSON; only this third attempt at
        // cap 1 can still exceed it.
        if (json.Length > MaxDigestBytes)
        {
            json = BuildDigest(f, ask, 1);
        }

        if (json.Length > MaxDigestBytes)
        {
            // Last resort when even cap 1 is over budget: the string is cut to exactly
            // MaxDigestBytes characters, so the model gets a prefix of the digest rather than no
            // facts at all.
            return json[..MaxDigestBytes];
        }

        return json;
    }

    /// <summary>
    /// Renders the facts digest at a given section cap. 8 first, then 3, then 1, so trimming
    /// is a whole-array rebuild and the JSON stays valid unless even the smallest cap is too large.
    /// </summary>
    private static string BuildDigest(CopilotFacts f, CydeLix.Engines.Tuning.Copilot.Understanding.Ask? ask, int n)
    {
        // Intent is null when there is no parsed ask, and it then serializes as null rather than
        // being left out.
        var intent = ask is { } a
            ? new
            {
                intentId = a.IntentId,
                drives = a.Entities.Drives.Select(d => d.ToString()),
                bytesGb = a.Entities.Bytes is long b ? Gb(b) : (double?)null,
                processes = a.Entities.Processes.Select(p => p.Name),
            }
            : null;

        return JsonSerializer.Serialize(new
        {
            intent,
            nowUtc = f.NowUtc,
            isElevated = f.IsElevated,
            drives = f.Drives?.Select(d => new
            {
                letter = d.Letter,
                label = d.Label,
                totalGb = Gb(d.TotalBytes),
                freeGb = Gb(d.FreeBytes),
                kind = d.Kind,
                isSystem = d.IsSystem,
            }),
            summary = f.Summary is null ? null : new
            {
                f.Summary.Roots,
                f.Summary.StartedUtc,
                totalGb = Gb(f.Summary.TotalBytes),
                f.Summary.FileCount,
                // The digest stays bounded because the LLM only sees a handful of rows, not the whole tree.
                topCategories = f.Summary.ByCategory?
                    .OrderByDescending(x => x.Bytes)
                    .Take(Math.Min(6, n))
                    .Select(x => new { category = x.Category, gb = Gb(x.Bytes) }),
                // Prefer explicit LargeFiles (already a computed top-N); fall back to Summary.Largest.
                largest = (f.LargeFiles ?? f.Summary.Largest)?.Take(Math.Min(6, n)).Select(x => new
                {
                    name = x.Name,
                    sizeGb = Gb(x.SizeBytes),
                    category = x.Category,
                    modifiedUtc = x.ModifiedUtc,
                }),
            },
            // Optional focused drill-down (folder analyzer).
            folder = f.Folder is null ? null : new
            {
                path = f.Folder.Path,
                sizeGb = Gb(f.Folder.SizeBytes),
                f.Folder.FileCount,
                children = f.Folder.Children?.Take(Math.Min(6, n))
                    .Select(c => new { name = c.Name, sizeGb = Gb(c.SizeBytes) }),
            },
            snapshot = (object?)(f.Snapshot is { } s ? new
            {
                health = s.HealthScore,
                cpuPercent = s.Cpu?.TotalPercent,
                memory = s.Memory is { } m ? new { usedGb = Gb(m.UsedBytes), totalGb = Gb(m.TotalBytes), availableGb = Gb(m.AvailableBytes) } : null,
                gpus = s.Gpus?.Take(Math.Min(2, n)).Select(g => new { name = g.Name, usage = g.UsagePercent, tempC = g.TemperatureC }),
                disks = s.Disks?.Take(Math.Min(3, n)).Select(d => new { name = d.Name, activePercent = Math.Round(d.ActivePercent) }),
                hotestTempC = s.Temps is { Length: >0 } ? s.Temps.Max(t => t.Celsius) : (double?)null,
                uptimeHours = Math.Round(s.UptimeMs / 3_600_000.0, 1),
                powerPlan = s.Power?.Plan,
                onBattery = s.Power?.OnBattery,
            } : null),
            processes = f.Processes?.OrderByDescending(p => p.CpuPercent).Take(Math.Min(8, n)).Select(p => new
            {
                name = p.Name,
                pid = p.Pid,
                cpuPercent = Math.Round(p.CpuPercent, 1),
                memMb = Math.Round(p.MemoryBytes / 1_048_576.0),
                gpuPercent = p.GpuPercent,
                p.IsSystem,
                explanation = Clip(p.Explanation, 80),
            }),
            clean = f.Clean is null ? null : new
            {
                completedUtc = f.Clean.CompletedUtc,
                totalGb = Gb(f.Clean.TotalBytes),
                categories = f.Clean.Categories?.OrderByDescending(x => x.Bytes).Take(Math.Min(8, n))
                    .Select(x => new { name = x.Name, gb = Gb(x.Bytes), risk = x.RiskTier, count = x.Count }),
            },
            duplicates = f.Duplicates is null ? null : new
            {
                groups = f.Duplicates.TotalGroups,
                wastedGb = Gb(f.Duplicates.WastedBytes),
                f.Duplicates.CompletedUtc,
            },
            recommendations = f.Recommendations?.Where(r => r.Dismissed != true).Take(Math.Min(4, n)).Select(r => new
            {
                title = r.Title,
                category = r.Category,
                confidence = r.Confidence,
            }),
            trends = f.Trends is null ? null : new
            {
                sessions = f.Trends.Sessions,
                totalReclaimedGb = Gb(f.Trends.TotalReclaimedBytes),
                points = f.Trends.Points?.TakeLast(Math.Min(4, n)).Select(p => new
                {
                    utc = p.Utc,
                    freeGbByDrive = p.FreeBytesByDrive?.ToDictionary(k => k.Key, k => Gb(k.Value)),
                }),
            },
            undo = f.Undo?.Where(u => u.Reversible && u.Reverted != true).Take(Math.Min(4, n)).Select(u => new
            {
                description = u.Description,
                createdUtc = u.CreatedUtc,
                items = u.ItemCount,
            }),
            audit = f.Audit?.Take(Math.Min(10, n)).Select(a => new
            {
                utc = a.Utc,
                action = a.Action,
                target = Clip(a.Target, 40),
                outcome = a.Outcome,
                mb = a.Bytes is { } eb ? Math.Round(eb / 1_048_576.0, 0) : (double?)null,
            }),
            reports = f.Reports?.Take(Math.Min(3, n)).Select(r => new
            {
                title = r.Title,
                createdUtc = r.CreatedUtc,
                reclaimedGb = Gb(r.BytesReclaimed),
            }),
            startup = f.Startup?.Where(s => s.Enabled).OrderByDescending(s => s.ImpactScore).Take(Math.Min(8, n)).Select(s => new
            {
                name = s.Name,
                impact = s.Impact,
                suggestion = s.Suggestion?.Action,
            }),
            services = f.Services?.Where(s => s.Recommendation is not null).Take(Math.Min(6, n)).Select(s => new
            {
                name = s.Name,
                displayName = s.DisplayName,
                startType = s.StartType,
                safety = s.SafeToDisable,
            }),
            debloatRemovable = f.Debloat?.Categories?.SelectMany(c => c.Items ?? Array.Empty<FactDebloatItem>())
                .Count(i => i.Installed && i.Applied != true),
            f.RestorePoints,
            quarantine = f.Quarantine is null ? null : new { count = f.Quarantine.Count, totalGb = Gb(f.Quarantine.TotalBytes) },
            boost = f.Boost is null ? null : new { active = f.Boost.Active, profile = f.Boost.ProfileId },
            shaderGb = f.ShaderCaches is null ? (double?)null : Gb(f.ShaderCaches.Sum(x => x.Bytes)),
            volumes = f.Volumes?.Select(v => new
            {
                letter = v.Letter,
                kind = v.Kind,
                v.TrimEnabled,
                v.FragmentationPercent,
                lastOptimizedUtc = v.LastOptimizedUtc,
                recommendation = v.Recommendation,
                healthPercent = v.HealthPercent,
            }),
            hardware = f.Hardware is null ? null : new
            {
                cpu = f.Hardware.Cpu?.Name,
                gpus = f.Hardware.Gpus?.Select(g => g.Name),
                memoryGb = f.Hardware.Memory is { } mem ? Gb(mem.TotalBytes) : (double?)null,
                os = f.Hardware.Os?.Version,
            },
            f.Unavailable,
            f.NeedsElevation,
        }, RpcJson.Options);
    }

    /// <summary>
    /// Binary gigabytes rounded to 2 places; for example 1,610,612,736 bytes gives 1.5.
    /// </summary>
    private static double Gb(long bytes) => Math.Round(bytes / 1_073_741_824.0, 2);
    /// <summary>
    /// Cuts to max characters with no ellipsis; for example an 85 character explanation keeps its
    /// first 80.
    /// </summary>
    private static string? Clip(string? s, int max) => s is null ? null : (s.Length <= max ? s : s[..max]);
}
