/*
 * Reads and writes JSON files with the RPC serializer options, and writing uses an indented copy
 * of them. Read returns null when the file is missing or cannot be parsed, and logs only the parse
 * or IO failure.
 */
using System;
using System.IO;
using System.Text.Json;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Insights;

public static class JsonFile
{
    private static readonly JsonSerializerOptions Indented = new(RpcJson.Options)
    {
        WriteIndented = true,
    };

    public static T? Read<T>(string path) where T : class
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), RpcJson.Options);
        }
        catch (Exception ex)
        {
            Log.Warn($"{Path.GetFileName(path)} could not be read: {ex.Message}");
            return null;
        }
    }

    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        // Writing to a side file first and then moving it over the target means an interrupted
        // write leaves the existing file untouched.
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Indented));
        File.Move(tmp, path, overwrite: true);
    }

    public static string SerializeIndented<T>(T value) => JsonSerializer.Serialize(value, Indented);
}
