/*
 * Renders a Report as a single HTML page, building the text in one StringBuilder with an embedded
 * stylesheet. The sections are always written in the same order: head, header, summary tiles,
 * per-drive free-space bars, actions table, errors, notes, facts and footer. Sections without data
 * are left out, except the actions table. Report text passes through H for HTML encoding. Tile and
 * Bar write repeated fragments, and Free, KindLabel and Duration turn raw values into display
 * text.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using CydeLix.Core.Files;
using CydeLix.Core.Jobs;

namespace CydeLix.Engines.Insights.Reports;

/// <summary>
/// Renders a Report as one self-contained HTML file: every style inline, no scripts, no
/// remote fonts, no requests.
/// </summary>
public static class ReportHtml
{
    /// <summary>
    /// Holds the dark palette as custom properties on :root, with overrides for a light colour
    /// scheme and for print. The class names it defines (tile, fill, pill, delta and others) must
    /// match the strings Render writes.
    /// </summary>
    private const string Css = """
        :root{--bg-0:#070B14;--bg-1:#0D1119;--bg-2:#131927;--bg-3:#1A2234;--line-1:rgba(255,255,255,0.06);--line-2:rgba(255,255,255,0.12);--text-1:#E8ECF4;--text-2:#9AA5BA;--text-3:#5D6779;--accent:#8F7BFF;--glacier:#5EEAD4;--ember:#FF6B4A;--sol:#FFC857}
        @media (prefers-color-scheme:light){:root{--bg-0:#EEF1F6;--bg-1:#F6F8FB;--bg-2:#FFFFFF;--bg-3:#E9EDF4;--line-1:rgba(10,20,40,0.08);--line-2:rgba(10,20,40,0.16);--text-1:#141A26;--text-2:#4B5566;--text-3:#8791A3}}
        *{box-sizing:border-box}html{font-size:14px}
        body{margin:0;background:var(--bg-1);color:var(--text-1);font-family:"Segoe UI Variable Text","Segoe UI",system-ui,sans-serif;line-height:1.45;font-variant-numeric:tabular-nums;-webkit-font-smoothing:antialiased}
        .page{max-width:920px;margin:0 auto;padding:40px 24px 64px}
        .head{margin-bottom:24px}.brand{display:flex;align-items:center;gap:10px;color:var(--text-2);font-size:12px;letter-spacing:0.04em;text-transform:uppercase}
        .mark{display:inline-block;width:14px;height:14px;background:var(--accent);transform:skewX(-14deg);border-radius:2px}
        h1{font-family:"Segoe UI Variable Display","Segoe UI",system-ui,sans-serif;font-size:32px;font-weight:600;letter-spacing:-0.02em;line-height:1.1;margin:12px 0 8px}
        h2{font-size:16px;font-weight:600;margin:0 0 2px}.sub{color:var(--text-2);margin:0 0 14px;font-size:13px}
        .meta{color:var(--text-2);margin:0;font-size:13px}.dim{color:var(--text-3)}
        .tiles{display:grid;grid-template-columns:repeat(auto-fit,minmax(150px,1fr));gap:12px;margin:20px 0}
        .tile{background:var(--bg-2);border:1px solid var(--line-1);border-radius:12px;padding:16px 18px;box-shadow:inset 0 1px 0 rgba(255,255,255,0.04)}
        .tile-v{font-family:"Segoe UI Variable Display","Segoe UI",system-ui,sans-serif;font-size:28px;font-weight:600;letter-spacing:-0.02em;line-height:1.1}
        .tile-l{color:var(--text-2);font-size:12px;margin-top:4px}
        .glacier{color:var(--glacier)}.ember{color:var(--ember)}.sol{color:var(--sol)}
        .panel{background:var(--bg-2);border:1px solid var(--line-1);border-radius:12px;padding:20px 22px;margin:14px 0;box-shadow:inset 0 1px 0 rgba(255,255,255,0.04)}
        .bars{display:flex;flex-direction:column;gap:16px}.drive-h{display:flex;justify-content:space-between;align-items:baseline;margin-bottom:6px}
        .drive-name{font-weight:600}.delta{font-size:12px;color:var(--text-2)}.delta.up{color:var(--glacier)}.delta.down{color:var(--ember)}
        .bar-row{display:grid;grid-template-columns:52px 1fr 90px;align-items:center;gap:10px;margin:4px 0;font-size:12px}
        .bar-l{color:var(--text-2)}.bar-v{text-align:right;color:var(--text-2)}
        .bar{height:10px;background:var(--bg-3);border-radius:999px;overflow:hidden;position:relative}
        .fill{height:100%;border-radius:999px;background:var(--text-3);position:relative}
        .fill.glacier{background:var(--glacier)}.fill.ember{background:var(--ember)}.fill.neutral{background:var(--text-3)}
        .fill::after{content:"";position:absolute;right:-3px;top:0;width:6px;height:100%;background:inherit;transform:skewX(-14deg)}
        table{border-collapse:collapse;width:100%;font-size:13px}th{color:var(--text-2);font-weight:500;text-align:left;font-size:12px;padding:6px 10px;border-bottom:1px solid var(--line-2)}
        td{padding:8px 10px;border-bottom:1px solid var(--line-1);vertical-align:top}tr:last-child td{border-bottom:0}.num{text-align:right}
        .path{font-size:12px;word-break:break-all;color:var(--text-2)}
        .pill{display:inline-block;padding:2px 10px;border-radius:999px;font-size:12px;font-weight:500;border:1px solid var(--line-2)}
        .pill.ok{color:var(--glacier);border-color:rgba(94,234,212,0.35)}.pill.warn{color:var(--sol);border-color:rgba(255,200,87,0.35)}.pill.bad{color:var(--ember);border-color:rgba(255,107,74,0.35)}
        .notes{margin:0;padding-left:18px;color:var(--text-2);font-size:13px}.notes li{margin:4px 0;word-break:break-word}
        .facts{display:flex;gap:18px;flex-wrap:wrap;color:var(--text-2);font-size:13px;margin:8px 2px}
        footer{margin-top:32px;color:var(--text-3);font-size:12px;border-top:1px solid var(--line-1);padding-top:14px}
        @media print{body{background:#fff;color:#141A26}.panel,.tile{border-color:#d8dde6;box-shadow:none}}
        """;

    public static string Render(Report r, string machineName, string version)
    {
        // This is only an initial capacity of 16K characters. The builder grows if the report is
        // larger.
        var sb = new StringBuilder(16 * 1024);
        // The time is stored in UTC and shown in the machine's local time, which the meta line
        // labels as "local".
        DateTime local = r.CreatedUtc.ToLocalTime();
        sb.Append("<!doctype html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n")
          .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
          .Append("<title>").Append(H(r.Title)).Append(" · CydeLix report</title>\n")
          .Append("<style>\n").Append(Css).Append("</style>\n</head>\n<body>\n<main class=\"page\">\n");

        sb.Append("<header class=\"head\">\n")
          .Append("<div class=\"brand\"><span class=\"mark\"></span><span>CydeLix</span><span class=\"dim\">report</span></div>\n")
          .Append("<h1>").Append(H(r.Title)).Append("</h1>\n")
          .Append("<p class=\"meta\">")
          .Append(H(local.ToString("dddd, d MMMM yyyy · HH:mm", CultureInfo.InvariantCulture)))
          .Append(" local · ").Append(H(KindLabel(r.Kind)))
          .Append(" · ").Append(H(machineName)).Append(" · CydeLix ").Append(H(version)).Append("</p>\n")
          .Append("</header>\n");

        sb.Append("<section class=\"tiles\">\n");
        // The reclaimed value gets the accent colour only when bytes were actually reclaimed.
        Tile(sb, "reclaimed", ByteSize.Format(r.BytesReclaimed), r.BytesReclaimed > 0 ? "glacier" : "");
        Tile(sb, "items", r.ItemCount.ToString("N0", CultureInfo.InvariantCulture));
        Tile(sb, "duration", Duration(r.DurationMs));
        // With both scores, the tile shows "before → after", coloured glacier when the score did
        // not drop and sol when it did. With only the after score, it shows that score alone. With
        // only the before score, there is no health tile. Math.Round rounds halves to even, so
        // 72.5 shows as 72.
        if (r.Before.HealthScore is { } hb && r.After.HealthScore is { } ha)
        {
            Tile(sb, "health", $"{Math.Round(hb)} → {Math.Round(ha)}", ha >= hb ? "glacier" : "sol");
        }
        else if (r.After.HealthScore is { } only)
        {
            Tile(sb, "health", Math.Round(only).ToString(CultureInfo.InvariantCulture));
        }
        // The errors tile appears only when there is at least one error.
        if (r.Errors.Count > 0)
        {
            Tile(sb, "errors", r.Errors.Count.ToString(CultureInfo.InvariantCulture), "ember");
        }
        sb.Append("</section>\n");

        // Merges drive names from both snapshots without regard to case and sorts them, so a drive
        // present in only one snapshot still gets a row.
        var drives = r.Before.FreeBytesByDrive.Keys
            .Union(r.After.FreeBytesByDrive.Keys, StringComparer.OrdinalIgnoreCase)
            .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (drives.Count > 0)
        {
            sb.Append("<section class=\"panel\">\n<h2>Free space</h2>\n<p class=\"sub\">before and after, per drive</p>\n<div class=\"bars\">\n");
            // One maximum is shared by every drive so the bar lengths can be compared across
            // drives. The floor of 1 keeps Bar from dividing by zero when all values are 0.
            long max = Math.Max(1, drives.Max(d => Math.Max(Free(r.Before, d), Free(r.After, d))));
            foreach (string d in drives)
            {
                long fb = Free(r.Before, d);
                long fa = Free(r.After, d);
                // A positive delta means free space grew. The text uses a minus sign character and
                // formats the absolute value, for example "−2 GB free".
                long delta = fa - fb;
                sb.Append("<div class=\"drive\"><div class=\"drive-h\"><span class=\"drive-name\">")
                  .Append(H(d)).Append("</span><span class=\"delta ")
                  .Append(delta > 0 ? "up" : delta < 0 ? "down" : "flat").Append("\">")
                  .Append(delta == 0 ? "no change" : (delta > 0 ? "+" : "−") + ByteSize.Format(Math.Abs(delta)) + " free")
                  .Append("</span></div>\n");
                Bar(sb, "before", fb, max, "neutral");
                // The after bar is glacier when free space grew or stayed the same, and ember when
                // it shrank.
                Bar(sb, "after", fa, max, delta >= 0 ? "glacier" : "ember");
                sb.Append("</div>\n");
            }
            sb.Append("</div>\n</section>\n");
        }

        // The actions table is always written. Build always supplies at least one row.
        sb.Append("<section class=\"panel\">\n<h2>Actions</h2>\n<table>\n")
          .Append("<thead><tr><th>action</th><th class=\"num\">items</th><th class=\"num\">bytes</th><th>outcome</th></tr></thead>\n<tbody>\n");
        foreach (ReportAction a in r.Actions)
        {
            // Partial maps to warn. Failed, and any value not listed, maps to bad.
            string pill = a.Outcome switch
            {
                ActionOutcome.Success => "ok",
                ActionOutcome.Partial => "warn",
                _ => "bad",
            };
            sb.Append("<tr><td>").Append(H(a.Label)).Append("</td><td class=\"num\">")
              .Append(a.Count.ToString("N0", CultureInfo.InvariantCulture)).Append("</td><td class=\"num\">")
              .Append(H(ByteSize.Format(a.Bytes))).Append("</td><td><span class=\"pill ")
              .Append(pill).Append("\">").Append(a.Outcome.ToString().ToLowerInvariant())
              .Append("</span></td></tr>\n");
        }
        sb.Append("</tbody>\n</table>\n</section>\n");

        if (r.Errors.Count > 0)
        {
            sb.Append("<section class=\"panel\">\n<h2>Errors</h2>\n<p class=\"sub\">items that could not be processed</p>\n")
              .Append("<table>\n<thead><tr><th>path</th><th>message</th></tr></thead>\n<tbody>\n");
            // At most 200 error rows are written. With 250 errors, that is 200 rows followed by "…
            // and 50 more".
            foreach (JobError e in r.Errors.Take(200))
            {
                // A null path shows as "—". The error code is added as a dim suffix only when it
                // is not null.
                sb.Append("<tr><td class=\"path\">").Append(H(e.Path ?? "—")).Append("</td><td>")
                  .Append(H(e.Message)).Append(e.Code == null ? "" : " <span class=\"dim\">(" + H(e.Code) + ")</span>")
                  .Append("</td></tr>\n");
            }
            if (r.Errors.Count > 200)
            {
                sb.Append("<tr><td colspan=\"2\" class=\"dim\">… and ").Append(r.Errors.Count - 200)
                  .Append(" more</td></tr>\n");
            }
            sb.Append("</tbody>\n</table>\n</section>\n");
        }

        if (!string.IsNullOrWhiteSpace(r.Notes))
        {
            sb.Append("<section class=\"panel\">\n<h2>Notes</h2>\n<ul class=\"notes\">\n");
            // Splits on the "\n" that ReportBuilder.Append uses, drops blank lines and trims each
            // line into its own list item.
            foreach (string line in r.Notes.Split('\n').Where(l => l.Trim().Length > 0))
            {
                sb.Append("<li>").Append(H(line.Trim())).Append("</li>\n");
            }
            sb.Append("</ul>\n</section>\n");
        }

        var facts = new System.Collections.Generic.List<string>();
        // A fact is shown only when both the before and after values exist. A single value alone
        // is not shown.
        if (r.Before.StartupItems is { } s0 && r.After.StartupItems is { } s1)
        {
            facts.Add($"Startup items: {s0} → {s1}");
        }
        if (r.Before.Processes is { } p0 && r.After.Processes is { } p1)
        {
            facts.Add($"Running processes: {p0} → {p1}");
        }
        if (facts.Count > 0)
        {
            sb.Append("<section class=\"facts\">");
            foreach (string f in facts)
            {
                sb.Append("<span>").Append(H(f)).Append("</span>");
            }
            sb.Append("</section>\n");
        }

        // The report id is written in the footer.
        sb.Append("<footer>Generated locally by CydeLix. Nothing in this report left your PC. Report id ")
          .Append(H(r.Id)).Append(".</footer>\n</main>\n</body>\n</html>\n");
        return sb.ToString();
    }

    /// <summary>
    /// A drive missing from a snapshot counts as 0 free bytes, so its bar is empty.
    /// </summary>
    private static long Free(ReportSnapshot s, string drive)
        => s.FreeBytesByDrive.TryGetValue(drive, out long v) ? v : 0;

    /// <summary>
    /// tone is written as a raw CSS class name, and an empty tone leaves only a trailing space. The
    /// value and the label are HTML-encoded.
    /// </summary>
    private static void Tile(StringBuilder sb, string label, string value, string tone = "")
    {
        sb.Append("<div class=\"tile\"><div class=\"tile-v ").Append(tone).Append("\">")
          .Append(H(value)).Append("</div><div class=\"tile-l\">").Append(H(label))
          .Append("</div></div>\n");
    }

    private static void Bar(StringBuilder sb, string label, long value, long max, string tone)
    {
        // The width is value divided by max as a percentage, clamped to 0–100, with one decimal in
        // the invariant culture so the CSS always gets a "." separator. For example, 300 out of
        // 1200 gives "25.0".
        string pct = Math.Clamp(100.0 * value / max, 0, 100).ToString("F1", CultureInfo.InvariantCulture);
        // label is written without encoding. Render passes only the literals "before" and "after".
        sb.Append("<div class=\"bar-row\"><span class=\"bar-l\">").Append(label)
          .Append("</span><div class=\"bar\"><div class=\"fill ").Append(tone)
          .Append("\" style=\"width:").Append(pct).Append("%\"></div></div><span class=\"bar-v\">")
          .Append(H(ByteSize.Format(value))).Append("</span></div>\n");
    }

    /// <summary>
    /// Display labels are lower case to fit the meta line. Unknown kinds pass through unchanged.
    /// </summary>
    private static string KindLabel(string kind) => kind switch
    {
        "scan" => "scan",
        "clean" => "cleaner",
        "analysis" => "analysis",
        "duplicates" => "duplicates",
        "archive" => "archive",
        "debloat" => "debloat",
        "revert" => "revert",
        "optimize" => "optimize",
        "profile" => "profile",
        "quarantinePurge" => "vault purge",
        "quarantineRestore" => "vault restore",
        "restorePoint" => "restore point",
        _ => kind,
    };

    /// <summary>
    /// 850 ms shows as "850 ms", and 12,345 ms as "12.3 s" with the current culture's decimal
    /// separator. 125,000 ms is 2.08 minutes, shown as "2 min 5 s". 3,725,000 ms is 62 min 5 s,
    /// shown as "1 h 2 min". Exactly 60,000 ms is not under one minute, so it shows as "1 min 0 s".
    /// </summary>
    private static string Duration(long ms)
    {
        if (ms < 1000)
        {
            return ms + " ms";
        }
        var span = TimeSpan.FromMilliseconds(ms);
        if (span.TotalMinutes < 1)
        {
            return $"{span.TotalSeconds:F1} s";
        }
        if (span.TotalHours < 1)
        {
            return $"{(int)span.TotalMinutes} min {span.Seconds} s";
        }
        return $"{(int)span.TotalHours} h {span.Minutes} min";
    }

    /// <summary>
    /// Null becomes an empty string. HtmlEncode escapes markup characters such as &lt;, &gt;, &amp;
    /// and quotes before they reach the page.
    /// </summary>
    private static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
}
