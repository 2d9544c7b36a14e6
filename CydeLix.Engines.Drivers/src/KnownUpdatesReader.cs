using System.Text.RegularExpressions;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Drivers;

// The driver updates Windows Update knows about for this PC. Read from the Windows Update agent's own cache,
// over its COM API. The query only READS the cache; it never contacts Microsoft. Driver updates reach the
// cache through Settings > Windows Update; CydeLix applies none of them.
internal static class KnownUpdatesReader
{
    /// <summary>
    /// Only drivers not yet installed are returned; installed ones never appear in the result.
    /// </summary>
    private const string Criteria = "IsInstalled=0 and Type='Driver'";

    // A backstop: a query that somehow never returns would otherwise keep the caller waiting.
    public static KnownUpdatesResult Read(TimeSpan timeout)
    {
        // The query runs on a pool thread; on timeout it is abandoned rather than cancelled and
        // may keep running in the background.
        var query = Task.Run(Query);
        try
        {
            // Query catches its own exceptions, so the AggregateException path covers only faults
            // outside its try.
            if (query.Wait(timeout))
                return query.Result;
        }
        catch (AggregateException ex)
        {
            return Failed(ex.GetBaseException());
        }

        return new KnownUpdatesResult
        {
            Available = false,
            Reason = "Windows Update did not answer in time, so nothing was read. Try again in a moment.",
        };
    }

    private static KnownUpdatesResult Query()
    {
        try
        {
            var type = Type.GetTypeFromProgID("Microsoft.Update.Session");
            if (type is null)
                return new KnownUpdatesResult
                {
                    Available = false,
                    Reason = "The Windows Update Agent is not available on this PC.",
                };

            dynamic session = Activator.CreateInstance(type)!;
            dynamic searcher = session.CreateUpdateSearcher();
            // Must be set before Search; with the default, the search could go online.
            searcher.Online = false; // strictly: never contact Microsoft, only answer from the local cache
            dynamic result = searcher.Search(Criteria);

            var updates = new List<KnownUpdate>();
            foreach (var update in result.Updates)
            {
                string title = Str(() => update.Title) ?? "";
                // Updates with a blank title are dropped, as nothing else in the list identifies
                // them.
                if (title.Length == 0)
                    continue;
                updates.Add(new KnownUpdate
                {
                    Title = title,
                    Provider = Str(() => update.DriverProvider) ?? Str(() => update.DriverManufacturer),
                    DriverClass = Str(() => update.DriverClass),
                    Model = Str(() => update.DriverModel),
                    DateUtc = Date(() => update.DriverVerDate),
                    Version = VersionFromTitle(title),
                });
            }

            return new KnownUpdatesResult
            {
                Available = true,
                CheckedUtc = DateTime.UtcNow,
                Updates = updates
                    .OrderByDescending(x => x.DateUtc)
                    .ThenBy(x => x.Title, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
            };
        }
        catch (Exception ex)
        {
            return Failed(ex);
        }
    }

    private static KnownUpdatesResult Failed(Exception ex)
    {
        Log.Debug($"Windows Update cache could not be read: {ex.GetType().Name} {ex.Message}");
        // 0x80070005 is the access-denied HRESULT; every other failure is reported as an empty
        // cache.
        string reason = ex is System.Runtime.InteropServices.COMException c && c.HResult == unchecked((int)0x80070005)
            ? "Windows did not let CydeLix read the Windows Update cache."
            : "Windows Update has no saved results to read yet. Open Windows Update, check for updates once, then refresh.";
        return new KnownUpdatesResult { Available = false, Reason = reason };
    }

    // Property access goes through the DLR because the API is late-bound and read-only. Any binding
    // problem ends up as null here, never as an exception that escapes.
    private static string? Str(Func<object?> get)
    {
        try
        {
            string? s = get()?.ToString()?.Trim();
            return string.IsNullOrEmpty(s) ? null : s;
        }
        catch { return null; }
    }

    // DriverVerDate is the driver's own date. Windows Update reports a zeroed FILETIME for items
    // that carry none; a year at or below 1601 is that sentinel, not a date anyone can act on.
    private static DateTime? Date(Func<object?> get)
    {
        try
        {
            // The sentinel is rejected by year, so a zero FILETIME (1601-01-01) gives null.
            if (get() is DateTime d && d.Year > 1601)
                return DateTime.SpecifyKind(d, DateTimeKind.Utc);
        }
        catch { }
        return null;
    }

    // Windows Update titles a driver as "<Model> - <Class> - <DateStamp>(<version>)"; the version is the
    // trailing number.
    internal static string? VersionFromTitle(string title)
    {
        var m = Regex.Match(title, @"[\s(-](\d+(?:\.\d+){1,3})\)?\s*$");
        return m.Success ? m.Groups[1].Value : null;
    }
}
