using System.Text.Json;
using CydeLix.Core;
using CydeLix.Core.Rpc;
using CydeLix.Engines.AutoBeast;
using CydeLix.Engines.Cleaner;
using CydeLix.Engines.Drivers;
using CydeLix.Engines.Duplicates;
using CydeLix.Engines.Insights;
using CydeLix.Engines.Memory;
using CydeLix.Engines.Monitor;
using CydeLix.Engines.Safety;
using CydeLix.Engines.Startup;
using CydeLix.Engines.Startup.Abstractions;
using CydeLix.Engines.Storage;
using CydeLix.Engines.Storage.Drives;
using CydeLix.Engines.Thermal;
using CydeLix.Engines.Tuning;
using CydeLix.Engines.Tuning.Copilot;
using CydeLix.Stubs.Startup;
using CydeLix.Stubs.Storage;
using CydeLix.Stubs.Tuning;

namespace CydeLix.Tests.Tuning;

public sealed class CopilotTests
{
    /// <summary>
    /// Every engine module, created and registered in Program.Main's order (Safety first). Two take
    /// a stand-in at their own seam: Storage lists folders through System.IO because its Win32
    /// lister's kernel32 calls cannot load here, and Startup's tools answer through a runner
    /// because this machine has no PowerShell (its Store-app list names one staged app, News).
    /// </summary>
    internal static (AppServices Services, TuningModule Module) Start(AppServices? services = null)
    {
        // A fresh service set, unless the caller passes one whose state it has already prepared.
        services ??= AppServices.CreateForTests();
        var tools = new FakeProcessRunner();
        // Only a Get-AppxPackage command returns the one-app list; any other PowerShell call gets
        // empty output.
        tools.Tools["powershell.exe"] = args => new ProcessResult(0, args.Contains("Get-AppxPackage")
            ? """[{"Name":"Microsoft.BingNews","PackageFullName":"Microsoft.BingNews_4.55.0.0_x64__8wekyb3d8bbwe"}]""" : "", "", false);
        var tuning = new TuningModule(services);
        IRpcModule[] modules =
        [
            new SafetyModule(services),
            new CleanerModule(services),
            new AutoBeastModule(services),
            new MonitorModule(services),
            new StorageModule(services, new ManagedDirectoryLister(), new WmiPhysicalDiskProvider()),
            new ThermalModule(services),
            new InsightsModule(services),
            new MemoryModule(services),
            new DuplicatesModule(services),
            new DriversModule(services),
            tuning,
            new StartupModule(services, tools),
        ];
        // Each module adds its methods to the one router the tests call through.
        foreach (var module in modules) module.Register(services.Router);
        return (services, tuning);
    }

    /// <summary>Asks through the router and waits for the answer's copilot.done message.</summary>
    internal static async Task<JsonElement> AskAsync(AppServices s, string question, string? sessionId = null)
    {
        // copilot.ask returns a handle at once. The answer arrives later as an event carrying its
        // message id.
        var handle = await s.Router.InvokeAsync<CopilotAskHandle>("copilot.ask", new { question, sessionId });
        return await DoneAsync(s, handle!.MessageId);
    }

    private static async Task<JsonElement> DoneAsync(AppServices s, string messageId)
    {
        // Also waits for copilot.error, so a failed answer shows up as the wrong name here instead
        // of a timeout.
        var (name, e) = await EventAsync(s, n => n is "copilot.done" or "copilot.error", e => e.GetProperty("messageId").GetString() == messageId);
        Assert.Equal("copilot.done", name);
        return e.GetProperty("message");
    }

    /// <summary>Waits for the first recorded event that matches, as its JSON payload.</summary>
    internal static async Task<(string Name, JsonElement Payload)> EventAsync(AppServices s, Func<string, bool> name, Func<JsonElement, bool> match)
    {
        // The cast throws unless the router records its events.
        var sink = (RecordingEventSink)s.Router.Sink;
        // 600 tries 50 ms apart give up after about 30 s.
        for (var i = 0; i < 600; i++)
        {
            // Each pass scans a copy of everything recorded so far, from the start. An event
            // raised before this call also matches, and the first match wins.
            foreach (var (n, payload) in sink.Events.ToArray())
            {
                if (!name(n)) continue;
                // Serialized with the RPC options, so the predicates see the payload under the
                // names a client sees.
                var e = JsonSerializer.SerializeToElement(payload, RpcJson.Options);
                if (match(e)) return (n, e);
            }
            await Task.Delay(50);
        }
        throw new TimeoutException("No matching event");
    }

    /// <summary>
    /// The first ask in the Copilot's record of the message holds the intent.
    /// </summary>
    internal static string Intent(TuningModule m, JsonElement message) =>
        m.Copilot.UnderstoodFor(message.GetProperty("id").GetString()!)!.Asks[0].IntentId;

    [Fact]
    public async Task A_misspelt_question_is_still_classified()
    {
        var (services, module) = Start();
        var answer = await AskAsync(services, "how much free spcae is left on my drive");
        var understood = module.Copilot.UnderstoodFor(answer.GetProperty("id").GetString()!)!;
        Assert.Equal("storage.driveSpace", understood.Asks[0].IntentId);
        // Each correction pair is (as typed, as read).
        Assert.Contains(("spcae", "space"), understood.Asks[0].Corrections);
    }

    [Fact]
    public async Task An_unclear_question_gets_a_clarifying_question()
    {
        var (services, module) = Start();
        // "restore" alone fits both restore points and undo, so the Copilot has to ask which one
        // is meant.
        var answer = await AskAsync(services, "restore");
        var ask = module.Copilot.UnderstoodFor(answer.GetProperty("id").GetString()!)!.Asks[0];
        Assert.True(ask.IsClarify);
        Assert.Contains(ask.ClarifyOptions, o => o.Intent.Id == "safety.restorePoints");
        Assert.Contains(ask.ClarifyOptions, o => o.Intent.Id == "safety.undo");
    }

    [Fact]
    public async Task A_checkup_runs_through_the_router()
    {
        var (services, _) = Start();
        var session = await services.Router.InvokeAsync<CopilotSession>("copilot.sessions.new", new { title = "Checkup" });
        var handle = await services.Router.InvokeAsync<CopilotAskHandle>("copilot.checkup", new { sessionId = session!.Id });
        var message = await DoneAsync(services, handle!.MessageId);
        // The checkup runs in the session it was given.
        Assert.Equal(session.Id, handle.SessionId);
        Assert.False(string.IsNullOrWhiteSpace(message.GetProperty("content").GetString()));
    }

    [Fact]
    public async Task Sessions_are_created_renamed_listed_read_and_deleted()
    {
        var (services, _) = Start();
        var router = services.Router;
        var session = await router.InvokeAsync<CopilotSession>("copilot.sessions.new", new { });
        await AskAsync(services, "hi", session!.Id);
        await router.InvokeAsync<CopilotSession>("copilot.sessions.rename", new { id = session.Id, title = "Greetings" });

        var listed = await router.InvokeAsync<CopilotSession[]>("copilot.sessions.list");
        // Fresh services hold only this session, and the list shows its new title.
        Assert.Equal("Greetings", Assert.Single(listed!).Title);
        var got = await router.InvokeAsync<CopilotSessionGetResult>("copilot.sessions.get", new { id = session.Id });
        // The one question and its answer, in that order.
        Assert.Equal([CopilotRole.User, CopilotRole.Assistant], got!.Messages.Select(m => m.Role));

        await router.InvokeAsync<object>("copilot.sessions.delete", new { id = session.Id });
        Assert.Empty((await router.InvokeAsync<CopilotSession[]>("copilot.sessions.list"))!);
        // A deleted session reads as NotFound, not as empty.
        var ex = await Assert.ThrowsAsync<RpcException>(() => router.InvokeAsync<CopilotSessionGetResult>("copilot.sessions.get", new { id = session.Id }));
        Assert.Equal(RpcErrorCodes.NotFound, ex.Code);
    }

    [Fact]
    public async Task Notices_are_posted_listed_marked_read_and_dismissed()
    {
        var (services, _) = Start();
        var router = services.Router;
        var a = await router.InvokeAsync<CopilotNotice>("copilot.postNotice", new { title = "CPU hot", body = "92 °C for 5 minutes" });
        await router.InvokeAsync<CopilotNotice>("copilot.postNotice", new { title = "Drive almost full", body = "C: has 4 GB free" });
        // Each posted notice is also pushed to the client as an event.
        Assert.Contains(((RecordingEventSink)router.Sink).Events, e => e.Item1 == "copilot.notice");

        var listed = await router.InvokeAsync<CopilotNoticeList>("copilot.notices.list");
        // Two notices, both unread when posted.
        Assert.Equal((2, 2), (listed!.Notices.Count, listed.Unread));
        var read = await router.InvokeAsync<CopilotNoticeList>("copilot.notices.markRead", new { ids = new[] { a!.Id } });
        Assert.Equal(1, read!.Unread);
        var left = await router.InvokeAsync<CopilotNoticeList>("copilot.notices.dismiss", new { ids = new[] { a.Id } });
        // Dismissing removes the notice; marking it read only lowered the unread count.
        Assert.Equal(["Drive almost full"], left!.Notices.Select(n => n.Title));
    }

    [Fact]
    public async Task Settings_refuse_a_public_endpoint_and_keep_the_old_one()
    {
        var (services, _) = Start();
        var ex = await Assert.ThrowsAsync<RpcException>(() =>
            services.Router.InvokeAsync<CopilotSettings>("copilot.settings.set", new { localEndpoint = "http://203.0.113.7:11434", useLocalLlm = true }));
        Assert.Equal(RpcErrorCodes.InvalidParams, ex.Code);
        // Read from the stored settings: copilot.settings.get would also probe the well-known
        // model addresses, and no test sends a request there.
        var settings = new CopilotSettingsStore(services.Paths.Root).Current;
        Assert.Null(settings.LocalEndpoint);
        Assert.False(settings.UseLocalLlm);
    }

    [Fact]
    public async Task A_local_model_is_detected_phrases_the_answer_and_a_dead_one_falls_back_to_the_rules()
    {
        var services = AppServices.CreateForTests();
        JsonElement phrased;
        using (var server = new LocalModelServer())
        {
            // The setting points the Copilot at the stand-in. It is stored before the module starts
            // because copilot.settings.set/get also probe the well-known model addresses.
            var settings = new CopilotSettingsStore(services.Paths.Root).Apply(new CopilotSettingsPatch { LocalEndpoint = server.Endpoint, UseLocalLlm = true });
            var found = await new LocalLlmClient().DetectEndpointAsync(settings.LocalEndpoint!, CancellationToken.None);
            Assert.Equal([LocalModelServer.ModelName], found!.Models);

            // Start reuses these services, so the Copilot reads the setting stored above.
            Start(services);
            phrased = await AskAsync(services, "what is in the vault?");
            // Exactly one chat request was made for the phrased answer.
            Assert.Equal(1, server.ChatCalls);
        }
        Assert.Equal("localLlm", phrased.GetProperty("engine").GetString());
        Assert.StartsWith("Answering \"what is in the vault?\"", phrased.GetProperty("content").GetString());

        // The server has been disposed by now, so the same question falls back to the rules
        // answer.
        var fallback = await AskAsync(services, "what is in the vault?");
        Assert.Equal("rules", fallback.GetProperty("engine").GetString());
        // These services never vaulted anything.
        Assert.Contains("vault is empty", fallback.GetProperty("content").GetString());
    }
}
