using CydeLix.Core;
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
}
