// Stand-in for what WindowsSystemProbe reads from the machine (fixed drives, known folders,
// elevation, the program's path), so Insights runs against drives and folders a test sets up
// instead of this machine's. Known folders are real directories under the given root.
using CydeLix.Engines.Insights;

namespace CydeLix.Stubs.Insights;

internal sealed class FakeSystemProbe : ISystemProbe
{
    private readonly string _root;

    public FakeSystemProbe(string root) => _root = root;

    public List<DriveInfoDto> DriveList { get; } = new();

    public string MachineName { get; init; } = "TEST-PC";

    public bool IsElevated { get; set; }

    public string ExePath { get; init; } = @"C:\Program Files\CydeLix\CydeLix.exe";

    public Dictionary<string, long> FreeBytesByDrive() =>
        DriveList.ToDictionary(d => d.Id, d => d.FreeBytes, StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<DriveInfoDto> Drives() => DriveList.ToArray();

    public string? KnownFolder(string token)
    {
        if (string.IsNullOrWhiteSpace(token) || token.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        return Directory.CreateDirectory(Path.Combine(_root, token.ToLowerInvariant())).FullName;
    }
}
