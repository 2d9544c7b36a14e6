using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Text.RegularExpressions;
using CydeLix.Core;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Memory;

/// <summary>
/// Reads the Windows events and crash dumps that explain a bad memory state. Every read is
/// wrapped in its own try/catch, so a log that cannot be read only adds a note.
/// </summary>
internal sealed class DiagnosticsProvider
{
    // Low memory reports name the consuming processes and their usage in the rendered text.
    private static readonly Regex Consumer = new(@"(\S+\.exe)\s*\((\d+)\)\s*consumed\s*(\d+)\s*bytes", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private readonly object _gate = new();
    private MemoryDiagnostics? _cached;
    private DateTime _cachedAt = DateTime.MinValue;
    private const int Cap = 50;

    public MemoryDiagnostics Get(CancellationToken ct)
    {
        // A result is reused for 30 seconds before the logs are read again.
        lock (_gate)
        {
            // Both the reuse and the rebuild run under the lock, so callers that arrive together
            // wait for one read of the logs and then share its result. A cancelled build throws
            // before anything is stored, which leaves the previous cache in place.
            if (_cached != null && (DateTime.UtcNow - _cachedAt).TotalSeconds < 30)
                return _cached;
            _cached = Build(ct);
            _cachedAt = DateTime.UtcNow;
            return _cached;
        }
    }

    // Time boxed, provider filtered queries. The event ids and the age limit are part of the
    // XPath, so the reader only returns matching records.
    private static string Query(string provider, string ids, long ms) =>
        $"*[System[Provider[@Name='{provider}']{(ids.Length > 0 ? " and (" + ids + ")" : "")} and TimeCreated[timediff(@SystemTime) <= {ms}]]]";

    private static string Idq(params int[] ids) => string.Join(" or ", ids.Select(i => $"EventID={i}"));

    /// <summary>
    /// A record with no level counts as 4 and so maps to Info. Any level outside 1 to 3 is also
    /// reported as Info.
    /// </summary>
    private static EventLevel LevelOf(EventRecord e) => (e.Level ?? 4) switch { 1 => EventLevel.Critical, 2 => EventLevel.Error, 3 => EventLevel.Warning, _ => EventLevel.Info };

    /// <summary>
    /// Returns the newest records first, at most Cap (50) per query. An unreadable log gives an
    /// empty list plus one note, so the result can never be told apart from a quiet log without
    /// reading the notes. Cancellation is the only failure that propagates.
    /// </summary>
    private static List<T> Read<T>(string xpath, Func<EventRecord, T?> map, List<string> notes, string label, CancellationToken ct)
    {
        var list = new List<T>();
        try
        {
            var query = new EventLogQuery("System", PathType.LogName, xpath) { ReverseDirection = true };
            using var reader = new EventLogReader(query);
            EventRecord? rec;
            while (list.Count < Cap && (rec = reader.ReadEvent()) != null)
            {
                ct.ThrowIfCancellationRequested();
                // Each record is disposed as soon as it has been mapped. A mapper that returns
                // null leaves the record out but still lets reading continue.
                using var _ = rec;
                var mapped = map(rec);
                if (mapped != null) list.Add(mapped);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (UnauthorizedAccessException)
        {
            notes.Add($"Windows did not allow reading {label} events. Run CydeLix as administrator to include them.");
        }
        catch (EventLogNotFoundException)
        {
            notes.Add($"The {label} event log is not available on this PC.");
        }
        catch (Exception ex)
        {
            notes.Add($"{label} events could not be read ({ex.GetType().Name}).");
            Log.Debug($"Event query for {label} failed: {ex.Message}");
        }
        return list;
    }

    // Rendered text of the event, or null when its message cannot be formatted.
    private static string? Describe(EventRecord e)
    {
        try { return e.FormatDescription(); }
        catch { return null; }
    }

    private static string FirstLine(string? text, string fallback)
    {
        // Splitting on both '\r' and '\n' leaves empty pieces between the two characters of a
        // CRLF, and those are skipped here. Text that is all blank or null gives the fallback.
        var first = text?.Split('\n', '\r').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
        if (first == null) return fallback;
        // Longer lines are cut to 217 characters plus "...", so the result is never more than 220
        // characters.
        return first.Length > 220 ? first[..217] + "..." : first;
    }

    // Event 2004: the biggest consumers of virtual memory, parsed from the rendered text.
    internal static string LowMemorySummary(string? text)
    {
        // Only the first three matches are kept, in the order they appear in the text, and they
        // are not sorted by size. A byte count too large for a long makes long.Parse throw. Read
        // then treats this as a failed query and discards every low memory record gathered so far.
        var matches = Consumer.Matches(text ?? "").Select(m => (Name: m.Groups[1].Value, Bytes: long.Parse(m.Groups[3].Value))).Take(3).ToList();
        return matches.Count == 0 ? "Windows ran low on virtual memory." : $"Windows ran low on virtual memory. Biggest users: {string.Join(", ", matches.Select(t => $"{t.Name} {HealthEvaluator.Fmt(t.Bytes)}"))}.";
    }

    private MemoryDiagnostics Build(CancellationToken ct)
    {
        var notes = new List<string>();

        // Memory diagnostic results (Windows Memory Diagnostic); the newest one is reported.
        var tests = Read(
            "*[System[Provider[@Name='Microsoft-Windows-MemoryDiagnostics-Results'] and (EventID=1201 or EventID=1202)]]",
            e => new MemoryTestResult(e.TimeCreated?.ToUniversalTime() ?? DateTime.UtcNow, e.Id == 1201, e.Id == 1201 ? "Windows Memory Diagnostic found no errors." : "Windows Memory Diagnostic reported memory errors."),
            notes, "memory test", ct);

        // WHEA-Logger records of the last 90 days. Only the memory event ids, or a record whose
        // data carries the platform memory section GUID, count as memory errors.
        var wheaAll = Read(
            Query("Microsoft-Windows-WHEA-Logger", "", 90L * 86400000),
            e =>
            {
                var text = Describe(e);
                bool mem;
                // If the property values cannot be read, the check falls back to the event id
                // alone.
                try { mem = WheaClassifier.IsMemoryError(e.Id, e.Properties.Select(p => p.Value)); }
                catch { mem = WheaClassifier.IsMemoryError(e.Id, null); }
                return (SystemEvent: new SystemEvent(e.TimeCreated?.ToUniversalTime() ?? DateTime.UtcNow, "Microsoft-Windows-WHEA-Logger", e.Id, LevelOf(e),
                    FirstLine(text, $"Windows logged a hardware error report (event {e.Id}).")), Mem: mem);
            },
            notes, "WHEA", ct);

        if (wheaAll.Count > 0) notes.Add("Memory errors are counted from WHEA event ids and record data, so the count does not depend on the Windows language.");

        // Low virtual memory reports of the last 90 days.
        var lowMem = Read(Query("Microsoft-Windows-Resource-Exhaustion-Detector", Idq(2004), 90L * 86400000),
            e => { var txt = Describe(e); return new SystemEvent(e.TimeCreated?.ToUniversalTime() ?? DateTime.UtcNow, "Microsoft-Windows-Resource-Exhaustion-Detector", e.Id, LevelOf(e), LowMemorySummary(txt)); },
            notes, "low memory", ct);

        // Stop errors (event 1001) of the last 180 days; the second property names the dump file.
        var checks = Read(Query("Microsoft-Windows-WER-SystemErrorReporting", Idq(1001), 180L * 86400000),
            e =>
            {
                // The code is taken from the first property first. If that does not parse, it is
                // taken from the rendered text. Records with no code that can be read are dropped.
                var code = BugCheckNames.Parse(e.Properties.Count > 0 ? e.Properties[0].Value?.ToString() : null) ?? BugCheckNames.Parse(Describe(e));
                if (code == null) return null;
                var file = e.Properties.Count > 1 ? e.Properties[1].Value?.ToString() : null;
                // The code is formatted as eight lowercase hex digits. For example, 0x1a becomes
                // "0x0000001a".
                return new BugCheckInfo(e.TimeCreated?.ToUniversalTime() ?? DateTime.UtcNow, "0x" + code.Value.Code.ToString("x8"), BugCheckNames.NameOf(code.Value.Code), BugCheckNames.IsMemoryRelated(code.Value.Code), BugCheckNames.IsDriverRelated(code.Value.Code), code.Value.Parameters.Length > 0 ? code.Value.Parameters : null,
                    string.IsNullOrWhiteSpace(file) || !file.Contains(".dmp", StringComparison.OrdinalIgnoreCase) ? null : file.Trim());
            },
            notes, "stop error", ct);

        var dumps = new List<MinidumpInfo>();
        // When SystemRoot is not set, the path falls back to the usual Windows folder.
        string dir = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows", "Minidump");
        try
        {
            if (Directory.Exists(dir))
                dumps = new DirectoryInfo(dir).EnumerateFiles("*.dmp").OrderByDescending(f => f.LastWriteTimeUtc).Take(Cap).Select(f => new MinidumpInfo(f.FullName, f.Length, f.LastWriteTimeUtc)).ToList();
        }
        catch (UnauthorizedAccessException) { notes.Add("Windows did not allow reading the Minidump folder. Run CydeLix as administrator to list crash dumps."); }
        catch (Exception ex) { notes.Add("The Minidump folder could not be read."); Log.Debug($"Minidump listing failed: {ex.Message}"); }

        return new MemoryDiagnostics
        {
            IsElevated = Platform.IsElevated,
            LastMemoryTest = tests.FirstOrDefault(),
            WheaEvents = wheaAll.Select(w => w.SystemEvent).ToList(),
            WheaMemoryErrors = wheaAll.Count(w => w.Mem),
            LowMemoryEvents = lowMem,
            BugChecks = checks,
            Minidumps = dumps,
            Notes = notes
        };
    }
}
