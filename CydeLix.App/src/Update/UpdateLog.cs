using System;
using System.IO;
using System.Text;
using CydeLix.Core.Logging;

namespace CydeLix.App.Update;

/// <summary>
/// The log lines of the self-update flow.
///
/// Each line goes through the app's shared logger, and, once a path has been set, also to a size-capped file of its own.
/// </summary>
internal static class UpdateLog
{
    private static readonly object Gate = new();
    private static string? _path;
    private const long MaxBytes = 1024 * 1024;

    /// <summary>The default path of the update log file.</summary>
    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CydeLix", "logs", "update.log");

    /// <summary>Gives the log its path, or the default one.</summary>
    public static void Initialize(string? path = null)
    {
        lock (Gate)
        {
            _path = path ?? DefaultPath();
            try { Directory.CreateDirectory(Path.GetDirectoryName(_path)!); }
            catch { }
        }
    }

    public static void Info(string message) => Write("info", message);

    public static void Warn(string message) => Write("warn", message);

    public static void Error(string message, Exception? ex = null) =>
        Write("error", ex is null ? message : $"{message}: {ex.GetType().Name}: {ex.Message}");

    private static void Write(string level, string message)
    {
        try
        {
            // Logging must never break an update, so a failure in the shared logger is swallowed
            // and the file write is still tried.
            Log.Write(level, "[update] " + message);
        }
        catch
        {
        }

        // One lock covers the size check, rotation and append, so two threads cannot both rotate
        // or interleave half lines.
        lock (Gate)
        {
            if (_path is null)
            {
                return;
            }
            try
            {
                var info = new FileInfo(_path);
                // The cap is checked before writing, so the file may run one line past 1 MB before
                // it is rotated.
                if (info.Exists && info.Length > MaxBytes)
                {
                    // Only one older file is kept: update.log becomes update.1.log, replacing any
                    // previous one, so at most about 2 MB is on disk.
                    File.Move(_path, Path.ChangeExtension(_path, ".1.log"), overwrite: true);
                }
                // Timestamps are UTC in round-trip format so lines sort and compare across time
                // zone changes.
                File.AppendAllText(_path, $"{DateTime.UtcNow:O} [{level}] {message}{Environment.NewLine}", Encoding.UTF8);
            }
            catch
            {
            }
        }
    }
}
