using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Drivers;

/// <summary>
/// Reads the Windows event logs that explain what drivers did on this PC: devices starting and
/// stopping, driver upgrades, display resets, crashes and boot performance. Reads the live log
/// with an XPath query.
/// </summary>
internal static class EventQueries
{
    private const string WerProvider = "Microsoft-Windows-WER-SystemErrorReporting";
    public const string KernelPnpLog = "Microsoft-Windows-Kernel-PnP/Configuration";
    public const string CodeIntegrityLog = "Microsoft-Windows-CodeIntegrity/Operational";
    public const string BootPerfLog = "Microsoft-Windows-Diagnostics-Performance/Operational";

    /// <summary>The events read, and whether the log was refused or missing.</summary>
    public sealed record ReadOutcome<T>(List<T> Items, bool Denied, bool Missing);

    /// <summary>
    /// Reads up to <paramref name="maxEvents"/> events matching <paramref name="xpath"/> from <paramref name="log"/>,
    /// newest first, mapping each through <paramref name="map"/>. Returns an empty list on <b>any</b>
    /// failure: a missing log, a query this log rejects, or access the current process hasn’t got. A
    /// diagnostics panel that throws is worse than one that says "nothing found".
    /// </summary>
    public static List<T> Read<T>(string xpath, int maxEvents, Func<EventRecord, T?> map,
        CancellationToken ct, int budgetMs = 6000, string log = "System") where T : class
        => ReadChecked(log, xpath, maxEvents, map, ct, budgetMs).Items;

    /// <summary>
    /// <see cref="Read{T}"/> that also says <b>why</b> it could not read: a missing log and a log the
    /// current process is not allowed to open are different situations, and the page needs to tell
    /// them apart, because one of them has a fix and one has not.
    /// </summary>
    public static ReadOutcome<T> ReadChecked<T>(string log, string xpath, int maxEvents, Func<EventRecord, T?> map,
        CancellationToken ct, int budgetMs = 6000) where T : class
    {
        var items = new List<T>();
        var sw = Stopwatch.StartNew();
        try
        {
            var query = new EventLogQuery(log, PathType.LogName, xpath)
            {
                // Newest first, so the caps cut off the old tail rather than the interesting end.
                ReverseDirection = true,
                TolerateQueryErrors = log == "System"
            };
            using var reader = new EventLogReader(query);
            // Both the count and the time budget are checked before each read. One ReadEvent can
            // still wait up to 1.5 s past the budget.
            for (var i = 0; i < maxEvents && sw.ElapsedMilliseconds < budgetMs; i++)
            {
                ct.ThrowIfCancellationRequested();
                // A null record means the log ended or this read timed out. Either way, reading
                // stops with whatever has been collected so far.
                using var record = reader.ReadEvent(TimeSpan.FromMilliseconds(1500));
                if (record is null) break;
                try
                {
                    if (map(record) is { } item) items.Add(item);
                }
                catch (Exception ex)
                {
                    // One record with an event id this build does not know, or a shape that has changed, must
                    // not stop the rest - the timeline is a set of separate observations, not a transaction.
                    Log.Debug($"Event {record.Id} skipped: {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown here so the catch-all below cannot turn it into an empty
            // result.
            throw;
        }
        catch (UnauthorizedAccessException ex)
        {
            // The log exists and Windows will not let this user have it. Saying *denied* is what makes the
            // page say "restart as administrator" instead of the, wrong, "nothing found".
            Log.Debug($"Event log {log} needs administrator rights: {ex.Message}");
            // Rows read before the refusal are still returned alongside the Denied flag.
            return new ReadOutcome<T>(items, Denied: true, Missing: false);
        }
        catch (EventLogNotFoundException ex)
        {
            Log.Debug($"Event log {log} not found: {ex.Message}");
            return new ReadOutcome<T>(items, Denied: false, Missing: true);
        }
        catch (Exception ex)
        {
            // Any other failure is reported as neither denied nor missing, so the caller sees a
            // plain empty (or partial) list.
            Log.Debug($"Event query on {log} failed: {ex.Message}");
        }
        return new ReadOutcome<T>(items, Denied: false, Missing: false);
    }

    /// <summary>XPath filter for a provider's events with the given ids from the last <paramref name="days"/> days.</summary>
    private static string Window(string provider, string ids, int days)
        => $"*[System[Provider[@Name='{provider}'] and ({ids}) and TimeCreated[timediff(@SystemTime) <= {days * 86_400_000L}]]]";

    /// <summary>UTC moments a graphics driver reported the display stopped responding and had to be reset.</summary>
    public static List<DateTime> DisplayResetTimes(int days, CancellationToken ct)
        => Read<object>(Window("Display", "EventID=4101", days), 500,
                r => r.TimeCreated?.ToUniversalTime() is { } utc ? (object)utc : null, ct).Select(o => (DateTime)o).ToList();

    /// <summary>Crashes (stop codes) reported by WER event 1001.</summary>
    public static List<BugCheckInfo> BugChecks(int days, int max, CancellationToken ct)
        => Read(Window(WerProvider, "EventID=1001", days), max, r =>
        {
            // Property 0 is taken as the stop code and property 1 as the full text, which is
            // optional. A record without properties is dropped.
            if (r.TimeCreated?.ToUniversalTime() is not { } utc || r.Properties.Count == 0) return null;
            var code = r.Properties[0].Value?.ToString();
            var full = r.Properties.Count > 1 ? r.Properties[1].Value?.ToString() : null;
            return DriverRules.ParseBugCheck(code, utc, full);
        }, ct);

    public static List<DriverTimelineEntry> Timeline(int days, int max, Func<string, string?> deviceName, CancellationToken ct)
    {
        var rows = new List<DriverTimelineEntry>();

        // UserPnp events 20001 (driver installed) and 20003 (driver service added).
        rows.AddRange(Read(Window("Microsoft-Windows-UserPnp", "EventID=20001", days), max,
            r => Installed(r, deviceName), ct));
        rows.AddRange(Read(Window("Microsoft-Windows-UserPnp", "EventID=20003", days), max,
            r => ServiceAdded(r, deviceName), ct));

        foreach (var when in DisplayResetTimes(days, ct).Take(max))
            rows.Add(new DriverTimelineEntry
            {
                Utc = when,
                Kind = TimelineKind.DisplayReset,
                Title = "Display driver stopped responding and recovered",
                Detail = "Windows reset the graphics driver (event 4101)."
            });

        foreach (var c in BugChecks(days, max, ct))
            rows.Add(new DriverTimelineEntry
            {
                Utc = c.Utc,
                Kind = TimelineKind.Crash,
                Title = "Windows stopped with " + (c.Name ?? c.Code),
                Detail = c.DriverRelated
                    ? "Stop code " + c.Code + "; this kind of crash is usually caused by a driver."
                    : "Stop code " + c.Code + "."
            });

        // The device was configured, started, failed to start or was removed.
        rows.AddRange(KernelPnp(days, ct, deviceName));

        // Each source is capped at max on its own, so the merged list can hold several times max
        // rows. Sorting comes before the final cut so the newest rows across all sources win.
        return rows.OrderByDescending(e => e.Utc).Take(max).ToList();
    }

    /// <summary>
    /// Device lifecycle from Kernel PnP: ids 400 (configured), 410 (started), 411 (problem starting),
    /// 420 (removed) and 430 (setup not finished), at most <paramref name="perKind"/> rows per id.
    /// </summary>
    public static List<DriverTimelineEntry> KernelPnp(int days, CancellationToken ct,
        Func<string, string?> deviceName, int perKind = 80)
    {
        var rows = new List<DriverTimelineEntry>();
        // Each id is read separately, with its own cap and 4 s budget, so a noisy id cannot crowd
        // out the others. The rows come back grouped by id, not by time; Timeline does the
        // sorting.
        foreach (var id in new[] { 411, 430, 400, 420, 410 })
        {
            // Reads three times the per-kind cap so that enough distinct rows are still left after
            // collapsing repeats.
            var fetched = ReadChecked(KernelPnpLog,
                Window("Microsoft-Windows-Kernel-PnP", $"EventID={id}", days),
                perKind * 3,
                r =>
                {
                    if (r.TimeCreated?.ToUniversalTime() is not { } utc) return null;
                    return MapKernelPnp(r.Id, Fields(r), utc, deviceName);
                },
                ct, budgetMs: 4000);
            // The cap is applied after collapsing, so a burst of repeats cannot use up the perKind
            // slots.
            rows.AddRange(CollapseRepeats(fetched.Items).Take(perKind));
        }
        return rows;
    }

    /// <summary>A device that fails repeatedly must read as one finding, not a hundred rows.</summary>
    internal static List<DriverTimelineEntry> CollapseRepeats(IEnumerable<DriverTimelineEntry> rows)
    {
        var kept = new List<DriverTimelineEntry>();
        // CollapseRepeats compares each row with the last row it kept for the same key, not the
        // last one it saw. For example, failures at 10:00, 9:59, 9:58:30 and 9:57:50 keep only
        // 10:00 and 9:57:50: the second and third are within 2 minutes of 10:00, and the fourth is
        // 2m10s before it.
        var lastByKey = new Dictionary<(TimelineKind, string), DateTime>();
        // Walking newest first keeps `last - row.Utc` at zero or above, so only earlier repeats of
        // a kept row are dropped.
        foreach (var row in rows.OrderByDescending(r => r.Utc))
        {
            // Rows with no device fall back to their title, so identical device-less rows still
            // collapse together.
            var key = (row.Kind, row.Device ?? row.Title);
            if (lastByKey.TryGetValue(key, out var last) && last - row.Utc < TimeSpan.FromMinutes(2)) continue;
            lastByKey[key] = row.Utc;
            kept.Add(row);
        }
        return kept;
    }

    internal static DriverTimelineEntry? MapKernelPnp(int id, Dictionary<string, string> f, DateTime utc, Func<string, string?> deviceName)
    {
        // Without a device instance id there is nothing to name or group by, so the event yields
        // no row.
        var device = f.TryGetValue("DeviceInstanceId", out var d) ? d : null;
        if (string.IsNullOrEmpty(device)) return null;
        var name = deviceName(device) ?? device;

        // A missing field reads as "", which is why the checks below test Length, not null.
        string Get(string key) => f.TryGetValue(key, out var value) ? value : "";

        switch (id)
        {
            case 400:
                {
                    var driver = Get("DriverName");
                    var version = Get("DriverVersion");
                    var provider = Get("DriverProvider");
                    var updated = Get("DeviceUpdated").Equals("true", StringComparison.OrdinalIgnoreCase);
                    var detail = new List<string>();
                    if (driver.Length > 0) detail.Add($"Driver {driver}{(version.Length > 0 ? " " + version : "")}{(provider.Length > 0 ? " from " + provider : "")}.");
                    if (updated) detail.Add("The driver was changed.");
                    return new DriverTimelineEntry
                    {
                        Utc = utc, Kind = TimelineKind.DeviceConfigured,
                        Title = name + " was configured",
                        Detail = detail.Count > 0 ? string.Join(" ", detail) : null,
                        Device = device
                    };
                }
            case 410:
                return new DriverTimelineEntry
                {
                    Utc = utc, Kind = TimelineKind.DeviceStarted,
                    Title = name + " started",
                    Detail = Get("ServiceName") is { Length: > 0 } s ? "Service " + s + "." : null,
                    Device = device
                };
            case 411:
                {
                    // Accepts hex with or without a 0x prefix. For example, "0x1C" and "1C" both
                    // give 28.
                    var code = ParseHex(Get("Problem"));
                    // A code that is missing, unreadable or zero gets the generic text instead of
                    // a ProblemCodes lookup.
                    var meaning = code is > 0 ? ProblemCodes.Get(code.Value).Title : "Windows reported a problem";
                    var status = Get("Status");
                    return new DriverTimelineEntry
                    {
                        Utc = utc, Kind = TimelineKind.DeviceStartFailed,
                        Title = name + " had a problem starting",
                        Detail = meaning + (status.Length > 0 && status != "0x0" ? $" (status {status})" : "") + ".",
                        Device = device
                    };
                }
            case 420:
                return new DriverTimelineEntry
                {
                    Utc = utc, Kind = TimelineKind.DeviceRemoved,
                    Title = name + " was removed from Windows",
                    Device = device
                };
            case 430:
                return new DriverTimelineEntry
                {
                    Utc = utc, Kind = TimelineKind.Problem,
                    Title = name + " needs more driver setup",
                    Detail = "Windows could not finish installing the driver for this device.",
                    Device = device
                };
            default:
                return null;
        }
    }

    /// <summary>Parses a hex problem or status code, with or without a 0x prefix.</summary>
    private static int? ParseHex(string? s)
    {
        s = s?.Trim() ?? "";
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];
        // Anything that is not valid hex returns null, not 0.
        return int.TryParse(s, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>
    /// Drivers Windows blocked from loading, from the code integrity log - because Microsoft has
    /// revoked them, they break the driver policy, or they did not meet the code integrity rules.
    /// </summary>
    public static List<SystemEvent> BlockedDrivers(int days, int max, CancellationToken ct)
    {
        var raw = new List<(int id, string driver, DateTime when)>();
        // Reads four times max per id because retries of the same block collapse into one
        // statement later.
        foreach (var id in new[] { 3023, 3081, 3077, 3033 })
            foreach (var hit in Read<object>(Window("Microsoft-Windows-CodeIntegrity", $"EventID={id}", days), max * 4,
                r =>
                {
                    if (r.TimeCreated?.ToUniversalTime() is not { } utc || r.Properties.Count < 2) return null;
                    var driver = r.Properties[1].Value?.ToString();   // the path of the blocked file
                    return string.IsNullOrWhiteSpace(driver) ? null : (object)(r.Id, driver!, utc);
                }, ct, budgetMs: 3000, log: CodeIntegrityLog))
                raw.Add(((int, string, DateTime))hit);
        return SummarizeBlocked(raw).Take(max).ToList();
    }

    /// <summary>
    /// One statement per event id and driver file, with a count, rather than a dated row for every
    /// retry. Newest first.
    /// </summary>
    internal static List<SystemEvent> SummarizeBlocked(IEnumerable<(int id, string driver, DateTime when)> raw)
        => raw.Where(r => r.id is 3023 or 3081 || r.driver.EndsWith(".sys", StringComparison.OrdinalIgnoreCase))
            .GroupBy(r => (r.id, file: FileNameOf(r.driver).ToLowerInvariant()))
            .Select(g =>
            {
                // The newest event in the group supplies the date and the path shown.
                var rep = g.OrderByDescending(x => x.when).First();
                var file = FileNameOf(rep.driver);
                // The count sentence appears only when there was more than one event.
                var times = g.Count() > 1 ? $" It happened {g.Count()} times." : "";
                var why = rep.id == 3023
                    ? "because Microsoft has revoked the driver"
                    : rep.id == 3081
                        ? "because it breaks the Windows driver policy, which includes the vulnerable driver blocklist"
                        : "because it did not meet the code integrity rules";
                return new SystemEvent(rep.when, "Microsoft-Windows-CodeIntegrity", rep.id, EventLevel.Warning,
                    $"Windows blocked {file} from loading {why}.{times}");
            })
            .OrderByDescending(e => e.Utc)
            .ToList();

    internal static string FileNameOf(string ntPath)
    {
        var i = Math.Max(ntPath.LastIndexOf('\\'), ntPath.LastIndexOf('/'));
        return i < 0 ? ntPath : ntPath[(i + 1)..];
    }

    /// <summary>
    /// Drivers that slow down Windows starting up, from the boot performance log.
    /// When the log is unreadable without administrator rights or missing, it says so rather than
    /// returning an empty list that looks like "no data".
    /// </summary>
    public static BootImpactResult BootImpact(int days, int max, CancellationToken ct)
    {
        var fetched = ReadChecked(BootPerfLog,
            Window("Microsoft-Windows-Diagnostics-Performance", "EventID=102 or EventID=109", days), max * 2,
            r =>
            {
                if (r.TimeCreated?.ToUniversalTime() is not { } utc) return null;
                return MapBootEvent(Fields(r), utc);
            }, ct, budgetMs: 5000);

        // Denied is checked first so the page can offer the administrator restart. Missing gets a
        // message with no action.
        if (fetched.Denied)
            return new BootImpactResult
            {
                Available = false,
                Reason = "Windows keeps the boot performance log for administrators only. "
                       + "Restart CydeLix as administrator to see which drivers slow down startup."
            };
        if (fetched.Missing)
            return new BootImpactResult
            {
                Available = false,
                Reason = "This PC has no boot performance log, so there is nothing to read."
            };

        return new BootImpactResult
        {
            Available = true,
            Items = fetched.Items.OrderByDescending(i => i.Utc).Take(max).ToList()
        };
    }

    internal static BootImpactItem? MapBootEvent(Dictionary<string, string> f, DateTime utc)
    {
        // A missing, non-numeric or non-positive DegradationTime drops the event, because there is
        // no slowdown to report.
        if (!f.TryGetValue("DegradationTime", out var t) || !long.TryParse(t, out var ms) || ms <= 0) return null;
        f.TryGetValue("Name", out var file);
        f.TryGetValue("FriendlyName", out var friendly);
        // The friendly name is preferred over the file name. An event with neither is dropped.
        var name = string.IsNullOrWhiteSpace(friendly) ? file?.Trim() : friendly.Trim();
        if (string.IsNullOrEmpty(name)) return null;
        // Values above int.MaxValue are clamped rather than wrapped.
        return new BootImpactItem(name, string.IsNullOrWhiteSpace(file) ? null : file!.Trim(), (int)Math.Min(ms, int.MaxValue), utc);
    }

    /// <summary>Flattens an event record into field-name -> value, whatever shape the provider used.</summary>
    internal static Dictionary<string, string> Fields(EventRecord e)
    {
        // Keys are compared case-insensitively, so "DeviceInstanceID" and "DeviceInstanceId" find
        // the same field.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var xml = e.ToXml();
        // XML over 64 KiB is not parsed. The empty result makes the mappers that need a field
        // return null, so the record is skipped.
        if (xml.Length > 65_536) return result;
        var doc = XDocument.Parse(xml);
        var data = doc.Descendants().FirstOrDefault(x => x.Name.LocalName is "UserData" or "EventData");
        if (data is null) return result;
        // Only leaf elements are kept. EventData entries are named by their Name attribute;
        // UserData entries are named by their element name.
        foreach (var node in data.Descendants().Where(x => !x.HasElements))
        {
            var name = node.Attribute("Name")?.Value ?? node.Name.LocalName;
            // TryAdd keeps the first value when a name appears twice.
            result.TryAdd(name, node.Value);
        }
        return result;
    }

    private static DriverTimelineEntry? Installed(EventRecord e, Func<string, string?> deviceName)
    {
        var f = Fields(e);
        f.TryGetValue("DeviceInstanceID", out var device);
        f.TryGetValue("DriverVersion", out var version);
        // No separator in the path means the whole string is the file name. For example
        // "\\Driver\\x.sys" gives "x.sys", and "x.sys" stays "x.sys".
        f.TryGetValue("DriverName", out var name);
        var upgrade = f.TryGetValue("UpgradeDevice", out var up) && up.Equals("true", StringComparison.OrdinalIgnoreCase);
        var friendly = device == null ? null : deviceName(device);
        // Name order is the device's display name, then the driver name, then a generic label.
        if (friendly == null) friendly = string.IsNullOrEmpty(name) ? "A device" : name;
        // A missing InstallStatus, "0x0", "0" or "" all count as success.
        var ok = !f.TryGetValue("InstallStatus", out var status)
                 || status is "0x0" or "0" or "";
        return new DriverTimelineEntry
        {
            Utc = e.TimeCreated!.Value.ToUniversalTime(),
            Kind = ok ? (upgrade ? TimelineKind.Updated : TimelineKind.Installed) : TimelineKind.Problem,
            Title = ok
                ? friendly + " driver " + (upgrade ? "updated" : "installed") + (string.IsNullOrEmpty(version) ? "" : " (" + version + ")")
                : "Driver install failed for " + friendly,
            Detail = ok ? (f.TryGetValue("DriverProvider", out var p) && !string.IsNullOrEmpty(p) ? "Provider: " + p + "." : null)
                        : "Install status " + status + ".",
            Device = device
        };
    }

    private static DriverTimelineEntry? ServiceAdded(EventRecord e, Func<string, string?> deviceName)
    {
        var f = Fields(e);
        f.TryGetValue("ServiceName", out var svc);
        f.TryGetValue("DeviceInstanceID", out var device);
        // Without a service name, the event produces no row.
        if (string.IsNullOrEmpty(svc)) return null;
        return new DriverTimelineEntry
        {
            Utc = e.TimeCreated!.Value.ToUniversalTime(),
            Kind = TimelineKind.Info,
            Title = "Driver service " + svc + " added",
            Device = device == null ? null : deviceName(device)
        };
    }
}
