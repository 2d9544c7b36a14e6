using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CydeLix.Core;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Drivers;

/// <summary>
/// Reads the live kernel reports Windows writes when something in the kernel
/// failed but Windows kept running - a driver that stopped answering, a device
/// that did not wake. They live in the LiveKernelReports folder under the
/// Windows directory.
///
/// Only each report's folder, path, size and date are read.
/// </summary>
internal static class LiveKernel
{
    public const string DeniedNote =
        "Windows keeps live kernel reports where only administrators can read them. " +
        "Restart CydeLix as administrator to list them.";

    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "LiveKernelReports");

    /// <summary>
    /// Lists the reports, newest first. Capped so a machine that already
    /// collected hundreds of reports gets one page rather than a book, and
    /// bounded by age so only recent reports are shown.
    /// </summary>
    public static LiveKernelReports Scan(string? root = null, int days = 180, int max = 200)
    {
        root ??= DefaultRoot;

        // With the default of 180 days, a scan today skips every report last written more than 180
        // days ago.
        var cutoff = DateTime.UtcNow.AddDays(-days);
        var reports = new List<LiveKernelReport>();
        string? note = null;

        try
        {
            if (!Directory.Exists(root))
            {
                return new LiveKernelReports();
            }

            // IgnoreInaccessible is false, so a folder the process cannot open throws. That
            // exception becomes DeniedNote instead of an empty list that looks clean. Reparse
            // points are skipped, so a link cannot lead the walk outside the root.
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = false,
                AttributesToSkip = FileAttributes.ReparsePoint
            };

            foreach (var file in Directory.EnumerateFiles(root, "*.dmp", options))
            {
                try
                {
                    var info = new FileInfo(file);
                    var written = info.LastWriteTimeUtc;

                    if (written < cutoff)
                    {
                        continue;
                    }

                    reports.Add(new LiveKernelReport(ReasonOf(root, file), file, info.Length, written));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // ??= keeps the first note. It does not overwrite a note that is already set.
                    note ??= "Some reports could not be read.";
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Reports collected before the denial are still returned alongside the note.
            note = DeniedNote;
        }
        catch (Exception ex) when (ex is IOException)
        {
            Log.Debug("Live kernel reports unreadable: " + ex.Message);
            note = "Windows did not let CydeLix list the live kernel reports.";
        }

        // Sorting happens before Take, so the cap keeps the newest max reports rather than
        // whichever came first from the file system.
        return new LiveKernelReports
        {
            Reports = reports.OrderByDescending(r => r.Utc).Take(max).ToList(),
            Note = note
        };
    }

    /// <summary>
    /// The report's reason is its top folder under the root; a report lying
    /// directly in the root is Other.
    /// </summary>
    internal static string ReasonOf(string root, string file)
    {
        // "WATCHDOG\\a.dmp" gives "WATCHDOG". "a.dmp" has no separator, so IndexOfAny returns -1
        // and the result is "Other".
        var relative = Path.GetRelativePath(root, file);
        var split = relative.IndexOfAny(['\\', '/']);
        return split <= 0 ? "Other" : relative[..split];
    }

    /// <summary>
    /// Folder names are matched without regard to case. Any name not listed falls through to a
    /// sentence that quotes it as it stands.
    /// </summary>
    internal static string Explain(string reason) => reason.ToUpperInvariant() switch
    {
        "WATCHDOG" => "A driver or device stopped responding for too long. Windows saved a report and kept running.",
        "USBHUB3" or "USBXHCI" or "USBHUB" or "USBHUB3CLASS" => "A USB hub or controller driver hit a fault. A loose cable, a weak port or a bad device is the usual cause.",
        "NDIS" => "A network driver hit a fault. Windows kept running.",
        "POWERWATCHDOG" or "POWER" => "A driver took too long to handle a power change such as sleep or wake.",
        "DISPLAY" or "DXGKRNL" or "VIDEO" => "The graphics driver hit a fault. Windows kept running.",
        "STORPORT" or "STORAGE" => "A storage driver hit a fault. Windows kept running.",
        _ => "Windows saved a report named " + reason + " when a component misbehaved but kept running. The folder name is the only hint Windows gives."
    };
}
