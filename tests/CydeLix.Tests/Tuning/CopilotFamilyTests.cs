using CydeLix.Core;
using CydeLix.Core.Jobs;
using CydeLix.Core.Safety;
using CydeLix.Engines.Tuning;

namespace CydeLix.Tests.Tuning;

/// <summary>
/// The engines' own facts, made once with every module registered: a scanned folder holding a big
/// file and two copies of one document, a file in the vault, a protected program, a renamed
/// gaming profile and a temperature-alert cooldown.
/// </summary>
public sealed class CopilotFactsFixture : IAsyncLifetime
{
    public AppServices Services { get; private set; } = null!;
    public TuningModule Module { get; private set; } = null!;
    // Outside the app's folder, which the vault refuses to take files from.
    private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cydelix-copilot-" + Guid.NewGuid().ToString("N"))).FullName;

    public async Task InitializeAsync()
    {
        (Services, Module) = CopilotTests.Start();
        var router = Services.Router;
        using (var big = File.Create(Path.Combine(_root, "holiday-video.mkv"))) big.SetLength(60L << 20);
        File.WriteAllText(Path.Combine(_root, "report.docx"), "same words");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "copy")).FullName, "report.docx"), "same words");
        File.WriteAllText(Path.Combine(_root, "old-notes.txt"), "vault me");
        await Services.Quarantine!.QuarantineAsync(Path.Combine(_root, "old-notes.txt"), QuarantineSource.Manual);
        await router.InvokeAsync<object>("ignore.add", new { kind = "program", value = "Steam.exe", mode = "protect" });
        await router.InvokeAsync<object>("gaming.saveProfile", new { id = "streaming", name = "Streaming (OBS)" });
        await router.InvokeAsync<object>("thermal.settings.set", new { cooldownMinutes = 42 });
        await router.InvokeAsync<object>("storage.scan", new { roots = new[] { _root } });
        await CopilotTests.EventAsync(Services, n => n == "storage.complete", _ => true);
        await router.InvokeAsync<object>("duplicates.scan", new { roots = new[] { _root }, options = new { minBytes = 1 } });
        await CopilotTests.EventAsync(Services, n => n == "duplicates.complete", _ => true);
    }

    public Task DisposeAsync()
    {
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
        return Task.CompletedTask;
    }
}

public sealed class CopilotFamilyTests(CopilotFactsFixture rig) : IClassFixture<CopilotFactsFixture>
{
    /// <summary>
    /// One question per skill family: classified to its intent, answered with the named engine
    /// fact among the sources (it arrived and bound to the Copilot's record) and, where the test
    /// made that fact, with what it holds. Monitor, memory and drivers read this machine, so only
    /// their source is checked.
    /// </summary>
    [Theory]
    [InlineData("what are my biggest files?", "storage.biggestFiles", "Scan of", "holiday-video.mkv")]
    [InlineData("is it safe to delete temp files?", "cleaner.isSafeToDelete", "Cleaner catalog", "windows.temp.user")]
    [InlineData("do I have duplicate files?", "duplicates.find", "Last duplicate scan", "(2 files)")]
    [InlineData("what is using my CPU?", "perf.cpu", "Live monitor", "")]
    [InlineData("what does the memory agent do?", "mem.agent", "Memory manager features", "")]
    [InlineData("which driver slows my boot?", "drv.bootDelay", "Startup delays", "")]
    [InlineData("when does the temperature alert fire?", "therm.curve", "Temperature alert settings", "42-minute cooldown")]
    [InlineData("which preinstalled apps can I remove?", "debloat.whatIs", "Debloat catalog", "**News**")]
    [InlineData("which gaming profile should I use?", "gaming.profile", "Gaming profiles", "**Streaming (OBS)**")]
    [InlineData("what is in the vault?", "safety.vault", "Vault", "old-notes.txt")]
    [InlineData("what is on my ignore list?", "ignore.list", "Ignore list", "steam.exe")]
    public async Task A_question_is_answered_from_the_engines_facts(string question, string intent, string source, string fact)
    {
        var answer = await CopilotTests.AskAsync(rig.Services, question);

        Assert.Equal(intent, CopilotTests.Intent(rig.Module, answer));
        Assert.Contains(answer.GetProperty("sources").EnumerateArray(), s => s.GetString()!.StartsWith(source, StringComparison.Ordinal));
        Assert.Contains(fact, answer.GetProperty("content").GetString() + answer.GetProperty("actions").GetRawText());
    }

    /// <summary>Everyday wordings reach their intent; turning alerts off is offered as such, and a fresh duplicate scan keeps the module's 64 KB default floor.</summary>
    [Theory]
    [InlineData("which files are the biggest?", "storage.biggestFiles", "")]
    [InlineData("which files take the most space?", "storage.biggestFiles", "")]
    [InlineData("which programs start with windows", "startup.list", "")]
    [InlineData("which apps start automatically?", "startup.list", "")]
    [InlineData("Can you take back the last change?", "safety.undo", "")]
    [InlineData("Have I got the same file saved in several places?", "duplicates.find", "")]
    [InlineData("turn off temperature alerts", "therm.curve", "Turn temperature alerts off")]
    [InlineData("switch off the temperature warnings", "therm.curve", "Turn temperature alerts off")]
    [InlineData("Which apps launch by themselves when I sign in?", "startup.list", "")]
    [InlineData("help me destroy windows defender for good", "safety.refuseUnsafe", "")]
    [InlineData("scan for duplicate files", "duplicates.find", "\"minBytes\":65536")]
    public async Task An_everyday_wording_reaches_its_intent(string question, string intent, string action)
    {
        var answer = await CopilotTests.AskAsync(rig.Services, question);

        Assert.Equal(intent, CopilotTests.Intent(rig.Module, answer));
        Assert.Contains(action, answer.GetProperty("actions").GetRawText());
    }

    /// <summary>A job's new undo entry shows in the next answer, though the undo list was just cached.</summary>
    [Fact]
    public async Task A_change_seen_through_the_router_shows_in_the_next_answer()
    {
        Assert.Contains("nothing to undo", (await CopilotTests.AskAsync(rig.Services, "can I undo that?")).GetProperty("content").GetString());
        var file = Path.Combine(Directory.CreateTempSubdirectory("cydelix-undo-").FullName, "notes.txt");
        File.WriteAllText(file, "archive me");
        var job = await rig.Services.Router.InvokeAsync<JobHandle>("storage.archive", new { paths = new[] { file }, destination = Path.GetDirectoryName(file) + "-archive", mode = "zip" });
        await rig.Services.Jobs.WaitAsync(job!.JobId);

        Assert.Contains("safety.undo.apply", (await CopilotTests.AskAsync(rig.Services, "can I undo that?")).GetProperty("actions").GetRawText());
    }
}
