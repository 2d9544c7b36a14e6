/*
 * Each test gets one services set with the safety, cleaner and tuning modules registered over
 * MemoryRecycleBin, MemoryRegistry and a scratch temp folder. The test asks the Copilot a question
 * and runs the offered action through the router with the method and params as written in the
 * reply. WaitAsync finds events on the recording sink by name and JSON content, and results are
 * turned into JsonElement the same way for checking. Dispose removes the scratch folder.
 */
using System.Text.Json;
using CydeLix.Core;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Cleaner;
using CydeLix.Engines.Safety;
using CydeLix.Engines.Tuning;
using CydeLix.Stubs.Cleaner;
using CydeLix.Tests.Cleaner;
using CydeLix.Stubs.Tuning;

namespace CydeLix.Tests.Rpc;

/// <summary>
/// The Copilot's offered actions, run the way the UI runs them (the action's method and params
/// through the router), reach the real engine with params its request record binds.
/// </summary>
public sealed class CopilotActionTests : IDisposable
{
    private readonly AppServices _services = AppServices.CreateForTests();
    /// <summary>
    /// The path is relative, so the folder lands under the current working directory; the random
    /// suffix keeps runs apart.
    /// </summary>
    private readonly string _temp = "rpc-temp-" + Guid.NewGuid().ToString("N");

    public CopilotActionTests()
    {
        Directory.CreateDirectory(_temp);
        // A 4096-byte file gives the temp category something to find.
        File.WriteAllBytes(Path.Combine(_temp, "old.tmp"), new byte[4096]);
        var bin = new MemoryRecycleBin();
        // Junk outside the asked-about category, so an unfiltered analysis would show it.
        bin.Put(@"C:\", 1000, 3);
        var registry = new MemoryRegistry();
        var env = CleanerTestKit.Environment(_temp, bin, registry);
        new SafetyModule(_services).Register(_services.Router);
        new CleanerModule(_services, env).Register(_services.Router);
        new TuningModule(_services, new FakeSystemTweaks()).Register(_services.Router);
    }

    public void Dispose()
    {
        // An IOException on delete is ignored, so a locked leftover does not fail the test.
        try { Directory.Delete(_temp, recursive: true); } catch (IOException) { }
    }

    private RecordingEventSink Sink => (RecordingEventSink)_services.Router.Sink;

    private async Task<JsonElement> WaitAsync(string eventName, Func<JsonElement, bool> match)
    {
        // Makes up to 600 passes, 50 ms apart, about 30 seconds. Each pass rescans every recorded
        // event, so an event raised before the wait began still matches.
        for (var i = 0; i < 600; i++)
        {
            foreach (var (name, payload) in Sink.Events)
            {
                if (name != eventName) continue;
                // Payloads are serialized with RpcJson.Options, so property names read as they
                // would over the wire.
                var e = JsonSerializer.SerializeToElement(payload, RpcJson.Options);
                if (match(e)) return e;
            }
            await Task.Delay(50);
        }
        throw new TimeoutException("No " + eventName);
    }

    /// <summary>Asks, then runs the answer's first action of the given method as the UI does.</summary>
    private async Task<object?> RunOfferedAsync(string question, string method)
    {
        var handle = await _services.Router.InvokeAsync<CopilotAskHandle>("copilot.ask", new { question });
        var done = await WaitAsync("copilot.done", e => e.GetProperty("messageId").GetString() == handle!.MessageId);
        var action = done.GetProperty("message").GetProperty("actions").EnumerateArray()
            .First(a => a.GetProperty("rpcMethod").GetString() == method);
        // The params element is passed on untouched, so the engine must bind exactly what the
        // Copilot wrote.
        return await _services.Router.InvokeAsync(method, action.GetProperty("params"));
    }

    [Fact]
    public async Task A_category_analysis_offered_by_the_Copilot_analyzes_only_that_category()
    {
        var handle = RpcJson.Deserialize<AnalyzeHandle>(JsonSerializer.SerializeToElement(
            await RunOfferedAsync("is it safe to delete temp files?", "cleaner.analyze"), RpcJson.Options));
        var results = await WaitAsync("cleaner.complete", e => e.GetProperty("analysisId").GetString() == handle!.AnalysisId);

        var ids = results.GetProperty("categories").EnumerateArray().Select(c => c.GetProperty("id").GetString()!).ToList();
        Assert.NotEmpty(ids);
        // The recycle bin junk from the constructor must not appear: every returned category id
        // sits under "windows.temp.".
        Assert.All(ids, id => Assert.StartsWith("windows.temp.", id));
    }

    [Fact]
    public async Task A_boost_offered_by_the_Copilot_starts_that_profile()
    {
        var state = JsonSerializer.SerializeToElement(await RunOfferedAsync("boost my PC for gaming", "gaming.boost"), RpcJson.Options);

        Assert.True(state.GetProperty("active").GetBoolean());
        // Ends the boost the test started, so it does not stay active.
        await _services.Router.InvokeAsync<BoostState>("gaming.endBoost");
    }
}
