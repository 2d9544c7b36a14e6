// Stand-in for a local model server (Ollama), which this machine does not have. It listens on a
// loopback port the test chooses and answers the calls the Copilot's client makes:
// GET /api/tags lists its one model, POST /api/chat streams a reply as Ollama's NDJSON, and
// POST /v1/chat/completions (Ollama's OpenAI-compatible route, which the client uses for an
// endpoint it has not detected) streams the same reply as SSE frames. The
// "model" is a plain summarizer: it restates the user's question, names the facts the system
// prompt's digest carries, and echoes the first offered action as an ACTION line.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace CydeLix.Stubs.Tuning;

internal sealed class LocalModelServer : IDisposable
{
    public const string ModelName = "stand-in:1b";
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();

    public LocalModelServer()
    {
        // A free loopback port: the OS picks one, then the listener takes it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public int Port { get; }
    public string Endpoint => $"http://127.0.0.1:{Port}";
    public int ChatCalls { get; private set; }

    private async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try { await HandleAsync(ctx); }
            catch { try { ctx.Response.Abort(); } catch { } }
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        if (ctx.Request.HttpMethod == "GET" && path == "/api/tags")
        {
            await WriteAsync(ctx.Response, JsonSerializer.Serialize(new { models = new[] { new { name = ModelName } } }));
            return;
        }
        if (ctx.Request.HttpMethod == "POST" && path is "/api/chat" or "/v1/chat/completions")
        {
            ChatCalls++;
            var openAi = path == "/v1/chat/completions";
            using var doc = await JsonDocument.ParseAsync(ctx.Request.InputStream);
            var reply = Compose(doc.RootElement);
            var sb = new StringBuilder();
            foreach (var word in reply.Split(' '))
                sb.Append(openAi
                    ? "data: " + JsonSerializer.Serialize(new { model = ModelName, choices = new[] { new { delta = new { content = word + " " } } } }) + "\n"
                    : JsonSerializer.Serialize(new { model = ModelName, message = new { role = "assistant", content = word + " " }, done = false })).Append('\n');
            sb.Append(openAi ? "data: [DONE]\n" : JsonSerializer.Serialize(new { model = ModelName, message = new { role = "assistant", content = "" }, done = true })).Append('\n');
            await WriteAsync(ctx.Response, sb.ToString(), openAi ? "text/event-stream" : "application/x-ndjson");
            return;
        }
        ctx.Response.StatusCode = 404;
        ctx.Response.Close();
    }

    private static string Compose(JsonElement body)
    {
        var messages = body.GetProperty("messages").EnumerateArray().ToList();
        var question = messages.LastOrDefault(m => m.GetProperty("role").GetString() == "user").GetProperty("content").GetString() ?? "";
        var system = messages.FirstOrDefault(m => m.GetProperty("role").GetString() == "system").GetProperty("content").GetString() ?? "";
        // The digest is the JSON after the prompt's last header; its top-level names are the facts.
        var facts = new List<string>();
        var start = system.IndexOf('{', system.LastIndexOf("Facts digest", StringComparison.Ordinal) is var i and >= 0 ? i : 0);
        if (start >= 0)
        {
            try
            {
                using var digest = JsonDocument.Parse(system[start..]);
                if (digest.RootElement.ValueKind == JsonValueKind.Object)
                    facts.AddRange(digest.RootElement.EnumerateObject().Select(p => p.Name).Take(4));
            }
            catch (JsonException) { }
        }
        var action = system.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("- act-", StringComparison.Ordinal));
        var text = $"Answering \"{question.Trim()}\" from {(facts.Count > 0 ? string.Join(", ", facts) : "what I was given")}.";
        return action is null ? text : text + "\nACTION:" + action[2..action.IndexOf(':')];
    }

    private static async Task WriteAsync(HttpListenerResponse response, string text, string type = "application/json")
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        response.ContentType = type;
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    public void Dispose()
    {
        _stop.Cancel();
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
