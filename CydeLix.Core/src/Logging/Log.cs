/*
 * A static logger that passes each message to OnMessage subscribers and, once Initialize has set a
 * path, appends a line with a UTC ISO timestamp and level to that file. Before Initialize, only
 * subscribers see messages. File work runs under one lock, and every failure is swallowed, so
 * logging calls do not throw to their callers.
 */
using System.Text;

namespace CydeLix.Core.Logging;

public static class Log
{
    private static readonly object Gate = new();
    private static string? _path;
    /// <summary>
    /// Size in bytes (4 MiB) past which the file is rotated before the next append.
    /// </summary>
    private const long MaxBytes = 4L * 1024 * 1024;

    public static event Action<string, string>? OnMessage;

    public static void Initialize(string path)
    {
        lock (Gate)
        {
            _path = path;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            }
            catch
            {
            }
        }
    }

    public static void Debug(string message) => Write("debug", message);

    public static void Info(string message) => Write("info", message);

    public static void Warn(string message) => Write("warn", message);

    public static void Error(string message, Exception? ex = null) =>
        Write("error", ex is null ? message : $"{message}: {ex}");

    public static void Write(string level, string message)
    {
        var line = $"{DateTime.UtcNow:O} [{level}] {message}";
        try
        {
            // Subscribers run outside the lock and get the bare message without timestamp; their
            // exceptions are ignored.
            OnMessage?.Invoke(level, message);
        }
        catch
        {
        }

        lock (Gate)
        {
            if (_path is null)
                return;
            try
            {
                var info = new FileInfo(_path);
                // An oversized "app.log" is renamed to "app.1.log", replacing any earlier one, so
                // at most one older file is kept.
                if (info.Exists && info.Length > MaxBytes)
                    File.Move(_path, Path.ChangeExtension(_path, ".1.log"), overwrite: true);
                File.AppendAllText(_path, line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
            }
        }
    }
}
