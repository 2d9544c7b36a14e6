using CydeLix.Core.Ignore;

namespace CydeLix.Engines.Safety;

/// <summary>
/// The machine as the ignore guide sees it: the suggestion probe plus raw registry values and
/// shell known folders, so test fakes can answer every query.
/// </summary>
public interface IGuideProbe : ISuggestionProbe
{
    bool FileExists(string path);

    /// <summary>The value of any registry type, or null when the key or value is missing.</summary>
    object? RegistryValue(bool localMachine, string subKey, string name);

    /// <summary>The path of a shell known folder, or null when it cannot be resolved.</summary>
    string? KnownFolder(Guid folderId);
}
