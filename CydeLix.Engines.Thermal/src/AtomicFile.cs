using System.IO;
using CydeLix.Core;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Thermal;

/// <summary>
/// Writes a file through a temporary name, so a crash or a full disk can never
/// leave a half-written settings file behind for the next launch to choke on.
/// </summary>
internal static class AtomicFile
{
    public static void Write(string path, string json)
    {
        // The path must include a directory; the directory is created if it is missing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // The temp file sits beside the target, on the same volume, so the move replaces the file
        // in one step.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Reads and deserializes a file, or returns the default when it is absent
    /// or unreadable. A damaged file is logged rather than thrown.
    /// </summary>
    public static T? Read<T>(string path)
    {
        try
        {
            // A missing file is not an error and is not logged. Exceptions other than I/O, JSON
            // and access errors still propagate.
            if (!File.Exists(path)) return default;
            return RpcJson.Deserialize<T>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            Core.Logging.Log.Warn("Thermal: " + Path.GetFileName(path) + " could not be read: " + ex.Message);
            return default;
        }
    }
}
