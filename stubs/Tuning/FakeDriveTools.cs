// Stand-in for the drives and Windows' drive tools the optimizer drives (MSFT_Volume and
// MSFT_PhysicalDisk through WMI, defrag.exe, fsutil.exe, wevtutil.exe), which this machine does not
// have. It keeps a small set of volumes in memory; defrag analyses, defragments and retrims them
// and prints a report in defrag's own layout, fsutil reports the TRIM setting, and wevtutil lists
// the optimizer runs it has recorded as Defrag event-log XML.
using System.Globalization;
using System.Text;
using CydeLix.Engines.Tuning;
using CydeLix.Engines.Tuning.Common;
using CydeLix.Engines.Tuning.Optimize;

namespace CydeLix.Stubs.Tuning;

internal sealed class FakeDriveTools : IVolumeSource, IProcessRunner
{
    public sealed class Volume
    {
        public required string Letter { get; init; }
        public DriveKind Kind { get; init; } = DriveKind.Ssd;
        public string FileSystem { get; init; } = "NTFS";
        public long Size { get; init; } = 500L << 30;
        public long Free { get; set; } = 200L << 30;
        public double Fragmentation { get; set; }
    }

    private readonly List<(DateTime Utc, string Letter, string Operation)> _runs = new();

    public List<Volume> Volumes { get; } = new();
    public bool TrimDisabled { get; set; }
    public List<string> Commands { get; } = new();

    public Task<VolumeSnapshot> QueryAsync(CancellationToken ct)
    {
        var raw = Volumes.Select(v => new RawVolume(v.Letter, "Local Disk", v.FileSystem, v.Size, v.Free, $@"\\?\Volume{{{v.Letter}}}\", DriveTypes.Fixed, 0)).ToList();
        var disks = Volumes.ToDictionary(v => v.Letter, v => new PhysicalDiskInfo("disk-" + v.Letter, v.Kind, "SATA", "Disk " + v.Letter, 0));
        return Task.FromResult(new VolumeSnapshot(raw, disks, new Dictionary<string, ReliabilityInfo>(), FromWmi: true));
    }

    /// <summary>
    /// The timeout and cancellation token are ignored, and so are the arguments to fsutil and
    /// wevtutil: fsutil prints the same TRIM report and wevtutil lists every recorded run for any
    /// command line, where the real tools act on the query they are given.
    /// </summary>
    public Task<ProcessOutput> RunAsync(string fileName, string arguments, TimeSpan timeout,
        CancellationToken ct = default, Action<string>? onLine = null)
    {
        lock (Commands) Commands.Add(fileName + " " + arguments);
        var output = fileName switch
        {
            "defrag.exe" => Defrag(arguments, onLine),
            "fsutil.exe" => new ProcessOutput(0, $"NTFS DisableDeleteNotify = {(TrimDisabled ? 1 : 0)}  (TRIM)\r\nReFS DisableDeleteNotify = 0\r\n", "", false),
            "wevtutil.exe" => new ProcessOutput(0, EventsXml(), "", false),
            _ => new ProcessOutput(-1, "", fileName + " is not available here.", false),
        };
        return Task.FromResult(output);
    }

    private ProcessOutput Defrag(string arguments, Action<string>? onLine)
    {
        var parts = arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var letter = parts[0].TrimEnd(':');
        var v = Volumes.FirstOrDefault(x => x.Letter.Equals(letter, StringComparison.OrdinalIgnoreCase));
        if (v is null) return new ProcessOutput(-2147024809, "", "The parameter is incorrect. (0x80070057)", false);
        var sb = new StringBuilder($"Microsoft Drive Optimizer\r\n\r\n");
        void Line(string s) { sb.Append(s).Append("\r\n"); onLine?.Invoke(s); }
        var flags = parts.Skip(1).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (flags.Contains("/L"))
        {
            Line($"Performing retrim on ({v.Letter}:)...");
            Line("\tRetrim:  50% complete...");
            Line("\tRetrim:  100% complete.");
            _runs.Add((DateTime.UtcNow, v.Letter, "retrim"));
            Line("The operation completed successfully.");
            Line("Post Defragmentation Report:");
            Line($"\tTotal space trimmed = {(v.Free / (double)(1L << 30)).ToString("0.00", CultureInfo.InvariantCulture)} GB");
        }
        else
        {
            // /O defragments here whatever the drive kind, whereas defrag.exe's /O retrims a
            // solid-state drive instead.
            if (flags.Contains("/D") || flags.Contains("/O") || flags.Contains("/K"))
            {
                Line($"Invoking defragmentation on ({v.Letter}:)...");
                Line("\tDefragmentation:  100% complete.");
                v.Fragmentation = 0;
                _runs.Add((DateTime.UtcNow, v.Letter, "defragmentation"));
            }
            else
            {
                Line($"Invoking analysis on ({v.Letter}:)...");
                Line("\tAnalysis:  100% complete.");
            }
            Line("The operation completed successfully.");
            Line("Post Defragmentation Report:");
            Line($"\tTotal fragmented space = {Math.Round(v.Fragmentation).ToString(CultureInfo.InvariantCulture)}%");
        }
        return new ProcessOutput(0, sb.ToString(), "", false);
    }

    private string EventsXml() => string.Concat(_runs.OrderByDescending(r => r.Utc).Select(r =>
        "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='Microsoft-Windows-Defrag'/>" +
        $"<EventID>258</EventID><TimeCreated SystemTime='{r.Utc:yyyy-MM-ddTHH:mm:ss.fffffffZ}'/></System>" +
        $"<EventData><Data>{r.Operation}</Data><Data>({r.Letter}:)</Data></EventData></Event>"));
}
