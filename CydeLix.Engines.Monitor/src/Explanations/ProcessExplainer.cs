using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CydeLix.Engines.Monitor.Explanations;

/// <summary>
/// Turns a process's knowledge entry plus its current activity into a short plain-English
/// explanation for the "what is this?" panel. Pure string work — no OS calls.
///
/// A known service or app explains itself ("Windows Explorer — the shell that draws
/// the taskbar…") instead of offering a bare "Stop" button.
/// </summary>
public static class ProcessExplainer
{
    /// <summary>Sustained CPU% (over the monitor's one-minute window) that counts as "busy".</summary>
    public const double SustainedCpuThreshold = 20.0;

    /// <summary>1.5 GB — worth mentioning in the sentence on its own.</summary>
    public const long HighMemoryBytes = 1610612736L;

    /// <summary>20 MB/s of disk traffic.</summary>
    public const double HighIoBytesPerSec = 20971520.0;

    public const double HighGpuPercent = 30.0;

    /// <summary>
    /// What the process is, plus an "it is busy because…" clause when
    /// the current activity explains the visible symptom.
    /// </summary>
    public static string Explain(ExplanationContext c)
    {
        // A known entry wins over hosted services, game path, description and company, in that
        // order.
        ProcessKnowledgeEntry? known = ProcessKnowledge.Lookup(c.Name);
        var parts = new List<string>(capacity: 4);

        // --- What it is ---
        if (known != null)
        {
            // Normalize strips ".exe", so "svchost.exe" and "svchost" both match here.
            string baseName = ProcessKnowledge.Normalize(c.Name);
            if (baseName.Equals("svchost", StringComparison.OrdinalIgnoreCase))
            {
                // The single svchost entry must read as the friendly host it is,
                // never as one specific service.
                parts.Add(c.HostedServices.Count > 0
                    ? "Windows service host running: " + JoinServices(c.HostedServices) + "."
                    : "Windows service host (hosts one or more Windows services).");
            }
            else
            {
                parts.Add(known.Explanation);
            }
        }
        else if (c.HostedServices.Count > 0)
        {
            // A host the knowledge table doesn't name still lists its services
            // the same way.
            parts.Add($"Hosts the Windows service{(c.HostedServices.Count > 1 ? "s" : "")}: {JoinServices(c.HostedServices)}.");
        }
        else if (c.IsGamePath)
        {
            // Game path outranks the version description, so a game's own description is never
            // used.
            parts.Add("A game" + Publisher(c) + ".");
        }
        else if (!string.IsNullOrWhiteSpace(c.Description) && !LooksLikeFileName(c.Description!, c.Name))
        {
            // Strips a trailing period so the publisher clause and the final period don't double
            // up: "Foo." + " by Bar" gives "Foo by Bar.".
            parts.Add(c.Description!.TrimEnd('.') + Publisher(c) + ".");
        }
        else if (!string.IsNullOrWhiteSpace(c.Company))
        {
            parts.Add($"{DisplayName(c.Name)} by {c.Company!.Trim().TrimEnd('.')}.");
        }
        else
        {
            // Last resort; a category added later without an arm falls to the generic sentence.
            parts.Add(c.Category switch
            {
                ProcessCategory.Browser    => "Web browser process.",
                ProcessCategory.Service    => "Background service.",
                ProcessCategory.Background => "Background process without a visible window.",
                ProcessCategory.App        => "Application with an open window.",
                ProcessCategory.System     => "Windows system process.",
                ProcessCategory.Game       => "A game.",
                _                          => "No description is available for this process.",
            });
        }

        // --- Current activity ---
        if (c.IsSuspended)
        {
            // Any other SuspendedBy value, null included, gets the generic wording.
            parts.Add(c.SuspendedBy switch
            {
                "gaming"  => "Suspended by CydeLix Gaming boost.",
                "monitor" => "Suspended by CydeLix — resume it from the process list.",
                _         => "Suspended: its threads are paused and it uses no CPU.",
            });
        }
        else if (!c.IsIgnoreProtected
            && c.SustainedCpuPercent is double sustained
            && sustained >= SustainedCpuThreshold)
        {
            // A known entry with a null BusyHint falls back to the category-based wording too.
            string work = known?.BusyHint
                ?? (c.Category == ProcessCategory.Game
                    ? "the game is rendering"
                    : "it is actively working");
            // Invariant culture keeps "37%" independent of the user's locale; "0" rounds, so 19.96
            // never reaches here but 20.4 shows as "20".
            parts.Add($"Sustained {sustained.ToString("0", CultureInfo.InvariantCulture)}% CPU for the last minute — probably {work}.");
        }
        else if (!c.IsIgnoreProtected && c.CpuPercentNow >= 50.0)
        {
            // Instant CPU is the fallback during warm-up, or when sustained is below 20; it needs
            // 50 to speak, so brief spikes stay quiet.
            parts.Add($"Using {c.CpuPercentNow.ToString("0", CultureInfo.InvariantCulture)}% CPU right now.");
        }

        // Protected apps (boost / auto / ignore list) are busy on purpose — naming
        // that as a problem would be misleading.
        if (c.IsIgnoreProtected)
        {
            // Returning before the resource checks keeps memory, disk and GPU use from being
            // reported for protected processes.
            return string.Join(" ", parts);
        }

        if (c.MemoryBytes >= HighMemoryBytes)
        {
            // Binary gigabytes: 1610612736 bytes shows as "1.5 GB"; "0.#" drops a zero tenth, so 2
            // GiB reads "2 GB".
            parts.Add($"Using {(c.MemoryBytes / 1_073_741_824.0).ToString("0.#", CultureInfo.InvariantCulture)} GB of memory.");
        }

        if (c.IoBytesPerSec >= HighIoBytesPerSec)
        {
            // Binary megabytes: the 20971520 threshold shows as "20 MB/s".
            parts.Add($"Moving {(c.IoBytesPerSec / 1_048_576.0).ToString("0", CultureInfo.InvariantCulture)} MB/s of disk data.");
        }

        // GPU is often the busy dimension for a game, and null (→ this silent)
        // when it can't be measured.
        if (c.GpuPercent is double gpu && gpu >= HighGpuPercent)
        {
            // The threshold is 30% of the GPU; null never reaches this line.
            parts.Add($"Using {gpu.ToString("0", CultureInfo.InvariantCulture)}% of the GPU.");
        }

        // Parts are joined with single spaces; every part already ends in its own period.
        return string.Join(" ", parts);
    }

    // Join like a person would: few services read naturally, many get cut off with a
    // count so the explanation stays short.
    private static string JoinServices(IReadOnlyList<string> services)
    {
        // Exactly four services are listed in full; five or more show four and "and N more", e.g.
        // 7 gives "a, b, c, d and 3 more".
        if (services.Count <= 4)
            return string.Join(", ", services);
        return string.Join(", ", services.Take(4)) + $" and {services.Count - 4} more";
    }

    /// <summary>
    /// Returns an empty string for a null or blank company so callers can concatenate
    /// unconditionally.
    /// </summary>
    private static string Publisher(ExplanationContext c)
    {
        return string.IsNullOrWhiteSpace(c.Company)
            ? ""
            : " by " + c.Company!.Trim().TrimEnd('.');
    }

    /// <summary>
    /// Used only in the company sentence, so the extension never appears there.
    /// </summary>
    private static string DisplayName(string name)
    {
        // "explorer.exe" → "explorer".
        return ProcessKnowledge.Normalize(name);
    }

    /// <summary>
    /// True when a version-resource description is just the file name dressed up
    /// ("taskhostw.exe", or a bare base name) — such a description must not become
    /// the explanation; the category / company fallback is worth more.
    /// </summary>
    private static bool LooksLikeFileName(string description, string name)
    {
        // Trimming first means " foo.exe " is still recognised as a file name.
        string d = description.Trim();
        return d.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || d.Equals(ProcessKnowledge.Normalize(name), StringComparison.OrdinalIgnoreCase);
    }
}
