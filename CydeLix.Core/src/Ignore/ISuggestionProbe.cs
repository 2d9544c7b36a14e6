using System.Collections.Generic;

namespace CydeLix.Core.Ignore;

/// <summary>
/// Filesystem/registry probe for ignore suggestions. Explicit paths so
/// test fakes can answer every query.
/// </summary>
public interface ISuggestionProbe
{
    bool DirExists(string path);
    string? ReadText(string path);
    /// <summary>
    /// max caps how many entries are returned, so probes over large folders stay bounded.
    /// </summary>
    IReadOnlyList<string> Directories(string path, int max);
    IReadOnlyList<string> Files(string path, string pattern, int max);
    string? Env(string name);
    /// <summary>
    /// localMachine picks the machine-wide hive; otherwise the per-user hive is read. Returns null
    /// when the value is not found.
    /// </summary>
    string? RegistryString(bool localMachine, string subKey, string name);
    IReadOnlyList<string> RegistrySubKeys(bool localMachine, string subKey);
    /// <summary>True when the directory holds at least one file or subdirectory.</summary>
    bool HasContent(string dir);
}
