/*
 * Shared setup for the safety tests: Start builds test services and registers the safety module on
 * their router, so the undo and quarantine methods answer, while TempDir and Write stage files on
 * disk.
 */
using CydeLix.Core;
using CydeLix.Engines.Safety;

namespace CydeLix.Tests.Safety;

/// <summary>The module wired the way Program.Main wires it, and a scratch folder outside its data.</summary>
internal static class SafetyTestKit
{
    public static (AppServices Services, SafetyModule Module) Start()
    {
        var services = AppServices.CreateForTests();
        var module = new SafetyModule(services);
        module.Register(services.Router);
        return (services, module);
    }

    public static string TempDir()
    {
        // A new GUID folder on each call keeps tests from sharing files.
        var dir = Path.Combine(Path.GetTempPath(), "CydeLixSafetyTests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Write(string dir, string name, string content)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, content);
        return path;
    }
}
