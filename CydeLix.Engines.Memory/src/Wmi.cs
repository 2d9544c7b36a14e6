using System.Management;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Memory;

// WMI in this project goes through System.Management only. No shelled helper process, no wmic.
internal static class Wmi {
    // Runs a WQL query and flattens every row to name -> boxed value. Returns an empty list on any failure.
    public static List<Dictionary<string, object?>> Query(string wql, string scope = @"root\cimv2", int timeoutSec = 10) {
        var rows = new List<Dictionary<string, object?>>();
        try {
            // A forward-only, immediate enumeration; the timeout bounds each wait for the next
            // object.
            var options = new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(timeoutSec), ReturnImmediately = true, Rewindable = false };
            using var searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(wql), options);
            foreach (ManagementBaseObject o in searcher.Get()) {
                // Each object is disposed right after its properties are copied, so rows hold only
                // plain values.
                using (o) {
                    var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    foreach (PropertyData p in o.Properties) row[p.Name] = p.Value;
                    rows.Add(row);
                }
            }
        } catch (Exception ex) { Log.Debug("WMI query failed (" + wql + "): " + ex.Message); }
        return rows;
    }

    public static long? Long(Dictionary<string, object?> r, string key) {
        // Values that cannot convert to Int64 read as null.
        try { return r.TryGetValue(key, out var v) && v is not null ? Convert.ToInt64(v) : null; } catch { return null; }
    }
    /// <summary>
    /// Whitespace-only text is treated as absent.
    /// </summary>
    public static string? Str(Dictionary<string, object?> r, string key) => r.TryGetValue(key, out var v) && v is not null ? v.ToString()?.Trim() is { Length: > 0 } s ? s : null : null;
}
