using System.Globalization;

namespace CydeLix.Engines.Tuning.Copilot;

// Plain-language formatting — one voice for every copiloted reading. Byte sizes
// follow Windows Explorer ("1024 KB = 1 MB"); rates, temperatures, dates and
// day-ages get a project-wide English form so a reading never shows a raw
// internal value. Every copilot block formats THROUGH this.
public static class Fmt
{
    static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

    // Below this many percent free, a volume is the one real concern a report can
    // raise — so it surfaces even on the Essential-first view.
    public const double LowFreePercent = 10.0;

    public static string B(long bytes)
    {
        // Negative sizes recurse on the magnitude; long.MinValue has no positive counterpart and
        // overflows here.
        if (bytes < 0) return "-" + B(-bytes);
        double v = bytes; var i = 0;
        // Steps up at 1000 rather than 1024, so 1000 bytes shows as "1.0 KB" and never as a
        // four-digit "1000 B"; PB caps the loop.
        while (v >= 1000 && i < Units.Length - 1) { v /= 1024.0; i++; }
        return i == 0
            ? $"{bytes} B"
            : v.ToString("F1", CultureInfo.InvariantCulture) + " " + Units[i];
    }
    /// <summary>
    /// Casting truncates toward zero, so 1023.9 bytes reads as "1023 B".
    /// </summary>
    public static string B(double bytes) => B((long)bytes);

    // A transfer rate — a phrase that reads after "at": "reading at 4.2 MB/s",
    // "under 1 KB/s" for a trickle, "0 KB/s" when nothing moves.
    public static string Rate(double bytesPerSec) =>
        bytesPerSec >= 1024 ? B((long)bytesPerSec) + "/s"
        : bytesPerSec > 0   ? "under 1 KB/s"
        :                     "0 KB/s";
    /// <summary>
    /// Math.Round uses banker's rounding: 2.5 gives "2 %", 3.5 gives "4 %".
    /// </summary>
    public static string Pct(double v) => $"{Math.Round(v):0} %";

    // Free space's own number format: one decimal around the 10%-free
    // alarm threshold — where "9 %" vs "10 %" is exactly the ambiguity the
    // concern would otherwise hinge on — so "9.4 % free" reads why the alarm
    // fired; everywhere else it's the ordinary whole percent.
    public static string PctFree(double v) =>
        Math.Abs(v - LowFreePercent) < 1 && Math.Abs(v - Math.Round(v)) >= 0.05
            ? $"{v:0.0} %"
            : Pct(v);

    // A volume that's really running out — under LowFreePercent free — the one
    // reading the Essential view must never hide.
    public static bool IsLowOnSpace(FactDrive d) =>
        d.TotalBytes > 0 && 100.0 * d.FreeBytes / d.TotalBytes < LowFreePercent;
    public static string N(long v) => v.ToString("N0", CultureInfo.InvariantCulture); // 28,611,854
    public static string Temp(double c) => $"{c:0} °C";

    // A disk's name is "3 DELLBOSS VD" — a disk number plus the model string
    // (which leads with the vendor). Display as "Disk 3 (DELLBOSS VD)" so the
    // number isn't mistaken for a capacity and the vendor isn't doubled.
    public static string DiskLabel(string? name)
    {
        // Only a leading run of digits followed by whitespace and more text counts as a disk
        // number; a bare "3" falls through unchanged.
        var m = System.Text.RegularExpressions.Regex.Match(name ?? "", @"^\s*(\d+)\s+(.+)$");
        return m.Success ? $"Disk {m.Groups[1].Value} ({m.Groups[2].Value.Trim()})"
                         : (string.IsNullOrWhiteSpace(name) ? "the disk" : name!);
    }

    // A CLAUSE-level cut of the same first sentence — for context (a probe's `why`)
    // that's followed by the full text it summarises. Keeps "NTFS has a hard limit …
    // so every name stays short." but cuts "…; so every name stays short. Files …"
    // at the ';' instead of the hard limit.
    public static string FirstClause(string? text, int max = 160)
    {
        var s = FirstSentence(text, int.MaxValue);      // just the first sentence
        if (s.Length <= max) return s;
        // Looks for the separator only inside the first max characters, so the kept part never
        // goes over max.
        var semi = s.LastIndexOfAny(new[] { ';', ':' }, max - 1);
        // A cut at 30 or earlier would leave too short a clause, so it falls back to a comma or to
        // FirstSentence's hard cut.
        if (semi > 30) return s[..semi].TrimEnd() + ".";
        var comma = s.LastIndexOf(',', max - 1);
        if (comma > 30) return s[..comma].TrimEnd() + ".";
        return FirstSentence(text, max);
    }

    // First sentence — up to the first ". ", then cut at a ';' / ':' / ',' that
    // still leaves most of it, else the hard `max`, preferring a word edge.
    public static string FirstSentence(string? text, int max = 120)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var s = text!.Trim();
        var dot = s.IndexOf(". ", StringComparison.Ordinal);     // i.e. End of a sentence
        // Keeps the period; a sentence ending the text with no trailing space is not split.
        if (dot > 0) s = s[..(dot + 1)];
        if (s.Length <= max) return s;
        var cut = s.LastIndexOfAny(new[] { ';', ':' }, max - 1);
        // With max 120, a ';' or ':' only wins past index 60 and a comma only past 80, so most of
        // the sentence is kept.
        if (cut > max / 2) return s[..cut].TrimEnd() + ".";
        var comma = s.LastIndexOf(',', max - 1);
        if (comma > max * 2 / 3) return s[..comma].TrimEnd() + ".";
        // Prefer a word edge; only fall back to a mid-word cut if there's none.
        var sp = s.LastIndexOf(' ', max - 1);
        // The result is at most max characters including the ellipsis, e.g. max 120 keeps at most
        // 119 characters plus "…".
        return (sp > 40 ? s[..sp] : s[..(max - 1)]).TrimEnd(',', ';', ':') + "…";
    }

    // A future UTC date as a calendar phrase — days remaining until expiry.
    public static string In(DateTime utc, DateTime now)
    {
        var t = utc - now;
        if (t <= TimeSpan.Zero) return "now";
        // The thresholds are in hours, not calendar days: 19 hours away reads "today" even if it
        // crosses midnight.
        if (t.TotalHours < 20)  return "today";
        if (t.TotalHours < 44)  return "tomorrow";
        if (t.TotalDays < 14)   return $"in {Math.Round(t.TotalDays):0} days";
        // 14 days rounds to "in 2 weeks"; 59 days to "in 8 weeks".
        if (t.TotalDays < 60)   return $"in {Math.Round(t.TotalDays / 7):0} weeks";
        return $"in {Math.Round(t.TotalDays / 30):0} months";
    }

    // A past UTC date as "N days ago" — how long a snapshot or event has stood.
    // Clock skew (a future `t`) clamps to "now".
    public static string Ago(DateTime utc, DateTime now)
    {
        var t = now - utc;
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        if (t.TotalMinutes < 2)  return "just now";
        if (t.TotalHours   < 1)  return $"{(int)t.TotalMinutes} min ago";
        if (t.TotalDays    < 1)  return $"{(int)t.TotalHours} h ago";
        // Casting truncates, so 1.9 days reads "1 day ago".
        if (t.TotalDays    < 30) { var d = (int)t.TotalDays; return $"{d} day{(d == 1 ? "" : "s")} ago"; }
        // Months are 30-day blocks, so 364 days reads "12 months ago".
        if (t.TotalDays    < 365){ var m = (int)(t.TotalDays / 30); return $"{m} month{(m == 1 ? "" : "s")} ago"; }
        // 400 days gives "1.1 years ago"; always plural, even at 1.
        return $"{t.TotalDays / 365:0.#} years ago";
    }

    // An elapsed TimeSpan as a friendly span — "5.4 days", "13.2 h", "9 min" (a disk's
    // POH is usually hours, but a very young disk is only a few minutes old).
    public static string Duration(TimeSpan t) =>
        t.TotalDays  >= 1 ? $"{t.TotalDays:0.#} days"
      : t.TotalHours >= 1 ? $"{t.TotalHours:0.#} h"
      :                     $"{t.TotalMinutes:0} min";

    // The singular/plural noun for a count: `one` for exactly 1, else `many`.
    // Paired with `N(n)` (the count, thousands-separated):
    // `${Fmt.N(n)} ${Fmt.Plural(n, "snapshot", "snapshots")}`.
    public static string Plural(long n, string one, string many)
        => n == 1 ? one : many;

    // "58 jobs" — the canonical count-with-noun: `1` → one, else plural.
    public static string Count(long n, string one, string? many = null)
        => N(n) + " " + (n == 1 ? one : (many ?? one + "s"));

    // Shorten a long path to its tail, behind a leading '…'.
    public static string Shorten(string path, int max = 60)
    {
        if (path.Length <= max) return path;
        string tail = path;
        // Keeps the last max-1 characters so the ellipsis brings the total to exactly max.
        return "…" + tail.Substring(tail.Length - (max - 1));
    }
}
