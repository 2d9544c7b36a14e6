/*
 * Builds a Report from a finished JobResult plus before and after snapshots. Build makes the title
 * from a kind label (or profile name) and a short outcome summary. ExtractActions reads the action
 * lines and notes from result.Data, using its "actions" array, or its "steps" array when "actions"
 * is not an array. When nothing usable was published, Build adds one action made from the result's
 * own counters. Notes are newline-joined text built up through Append.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CydeLix.Core.Files;
using CydeLix.Core.Jobs;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Insights.Reports;

/// <summary>
/// Turns a finished job into a Report: copy, action lines, and any details the job itself
/// published under result.Data. Jobs do not have to publish anything; the bytes and item
/// counts on the job result are always there.
/// </summary>
public static class ReportBuilder
{
    /// <summary>Job kinds that appear in a report.</summary>
    public static readonly IReadOnlySet<JobKind> ReportedKinds = new HashSet<JobKind>
    {
        JobKind.Clean, JobKind.Duplicates, JobKind.Archive, JobKind.Debloat, JobKind.Revert,
        JobKind.Optimize, JobKind.Profile, JobKind.QuarantinePurge, JobKind.AutoBeast,
    };

    /// <summary>
    /// Kinds without an arm, and any kind added to the enum later, fall back to "Job".
    /// </summary>
    public static string KindLabel(JobKind kind) => kind switch
    {
        JobKind.Clean => "Cleaner",
        JobKind.Duplicates => "Duplicates",
        JobKind.Archive => "Archive",
        JobKind.Debloat => "Debloat",
        JobKind.Revert => "Revert",
        JobKind.RestorePoint => "Restore point",
        JobKind.Optimize => "Optimize",
        JobKind.Profile => "Profile",
        JobKind.QuarantineRestore => "Vault restore",
        JobKind.QuarantinePurge => "Vault purge",
        JobKind.AutoBeast => "AutoBeast",
        _ => "Job",
    };

    /// <summary>
    /// Used only for the single fallback action that Build adds when result.Data yields no action
    /// lines.
    /// </summary>
    private static string DefaultActionLabel(JobKind kind) => kind switch
    {
        JobKind.Clean => "Files cleaned",
        JobKind.Duplicates => "Duplicates removed",
        JobKind.Archive => "Files archived",
        JobKind.Debloat => "Debloat items applied",
        JobKind.Revert => "Items reverted",
        JobKind.Optimize => "Volumes optimized",
        JobKind.Profile => "Profile steps",
        JobKind.QuarantinePurge => "Vault entries purged",
        JobKind.QuarantineRestore => "Vault entries restored",
        JobKind.RestorePoint => "Restore point",
        JobKind.AutoBeast => "Bloat sources remediated",
        _ => "Items processed",
    };

    /// <summary>
    /// The prefix "rep-" plus "yyyyMMdd-HHmmss" plus "-" is 20 characters, and the Guid in N format
    /// adds 32 hex digits. Cutting at 31 keeps the full timestamp and the first 11 hex digits.
    /// </summary>
    public static string NewId(DateTime utc)
        => $"rep-{utc:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..31];

    /// <summary>
    /// profileName is read only for Profile jobs. A non-null id replaces the generated one.
    /// </summary>
    public static Report Build(
        JobResult result,
        ReportSnapshot before,
        ReportSnapshot after,
        DateTime createdUtc,
        string? profileName = null,
        string? id = null)
    {
        string title, outcome;
        // For example, a Profile job with profileName "Gaming" that succeeded on 3 items and
        // reclaimed no bytes gets the title "Profile · Gaming — 3 items".
        if (result.Kind == JobKind.Profile && !string.IsNullOrEmpty(profileName))
        {
            title = "Profile · " + profileName;
        }
        else
        {
            title = KindLabel(result.Kind);
        }
        outcome = Outcome(result);
        title = title + " — " + outcome;

        var extracted = ExtractActions(result);
        var actions = extracted.actions;
        var notes = extracted.notes;
        // Guarantees at least one action row, so the report's action table is never empty.
        if (actions.Count == 0)
        {
            actions.Add(new ReportAction
            {
                Label = DefaultActionLabel(result.Kind),
                Count = result.Succeeded,
                Bytes = result.BytesReclaimed,
                Outcome = OverallOutcome(result),
            });
        }
        // Action counts published by the job take priority. If they sum to zero, ItemCount below
        // falls back to result.Succeeded.
        long itemCount = actions.Sum(a => a.Count);
        // Appended after the extracted notes, so the cancellation line always comes last.
        if (result.Cancelled)
        {
            notes = Append(notes, "The job was cancelled before it finished.");
        }

        return new Report
        {
            Id = id ?? NewId(createdUtc),
            CreatedUtc = createdUtc,
            Title = title,
            Kind = KindString(result.Kind),
            BytesReclaimed = result.BytesReclaimed,
            ItemCount = itemCount > 0 ? itemCount : result.Succeeded,
            DurationMs = result.ElapsedMs,
            Before = before,
            After = after,
            Actions = actions,
            Errors = result.Errors,
            Notes = notes,
        };
    }

    public static string KindString(JobKind kind)
        => JsonNamingPolicy.CamelCase.ConvertName(kind.ToString());

    /// <summary>
    /// Checks run in order of precedence: cancelled, then bytes, then clean success, then mixed,
    /// then failure. For example, Succeeded=3, Failed=1 and 0 bytes gives "3 done, 1 failed". Zero
    /// successes and zero failures gives "nothing to do".
    /// </summary>
    private static string Outcome(JobResult r)
    {
        if (r.Cancelled)
        {
            return "cancelled";
        }
        if (r.BytesReclaimed > 0)
        {
            return ByteSize.Format(r.BytesReclaimed) + " reclaimed";
        }
        if (r.Succeeded > 0 && r.Failed == 0)
        {
            return r.Succeeded == 1 ? "1 item" : $"{r.Succeeded} items";
        }
        if (r.Succeeded > 0)
        {
            return $"{r.Succeeded} done, {r.Failed} failed";
        }
        return r.Failed > 0 ? "failed" : "nothing to do";
    }

    /// <summary>
    /// With Failed at 0 the result is Success, even if nothing succeeded.
    /// </summary>
    private static ActionOutcome OverallOutcome(JobResult r)
    {
        if (r.Failed == 0)
        {
            return ActionOutcome.Success;
        }
        return r.Succeeded > 0 ? ActionOutcome.Partial : ActionOutcome.Failed;
    }

    /// <summary>
    /// Returns an empty list and null notes when Data is null or is not a JSON object.
    /// </summary>
    private static (List<ReportAction> actions, string? notes) ExtractActions(JobResult result)
    {
        var actions = new List<ReportAction>();
        string? notes = null;
        if (result.Data == null)
        {
            return (actions, notes);
        }

        // Any exception is swallowed. Actions and notes collected before the exception are still
        // returned.
        try
        {
            // Data may already be a JsonElement. Any other object is converted through
            // RpcJson.ToElement first.
            JsonElement el = result.Data is JsonElement e ? e : RpcJson.ToElement(result.Data);
            if (el.ValueKind != JsonValueKind.Object)
            {
                return (actions, notes);
            }

            if (JsonUtil.GetElement(el, "actions") is { ValueKind: JsonValueKind.Array } arr)
            {
                foreach (JsonElement a in arr.EnumerateArray())
                {
                    if (a.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    // Missing fields default to the label "Action", a count and bytes of 0, and an
                    // outcome of Success.
                    actions.Add(new ReportAction
                    {
                        Label = JsonUtil.GetString(a, "label") ?? "Action",
                        Count = JsonUtil.GetLong(a, "count") ?? 0,
                        Bytes = JsonUtil.GetLong(a, "bytes") ?? 0,
                        Outcome = ParseOutcome(JsonUtil.GetString(a, "outcome")),
                    });
                }
            }
            else if (JsonUtil.GetElement(el, "steps") is { ValueKind: JsonValueKind.Array } steps)
            {
                var skipped = new List<string>();
                foreach (JsonElement s in steps.EnumerateArray())
                {
                    if (s.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    // A step without an outcome counts as a success. A step marked "skipped"
                    // becomes part of one combined "Skipped" note and does not become an action
                    // row.
                    string outcome = JsonUtil.GetString(s, "outcome") ?? "success";
                    // The label falls back to the step's id, then to "Step".
                    string label = JsonUtil.GetString(s, "label") ?? JsonUtil.GetString(s, "id") ?? "Step";
                    string? message = JsonUtil.GetString(s, "message");
                    if (outcome == "skipped")
                    {
                        skipped.Add(string.IsNullOrEmpty(message) ? label : label + " — " + message);
                        continue;
                    }
                    actions.Add(new ReportAction
                    {
                        Label = label,
                        Count = JsonUtil.GetLong(s, "count") ?? 0,
                        Bytes = JsonUtil.GetLong(s, "bytes") ?? 0,
                        Outcome = ParseOutcome(outcome),
                    });
                    // Whatever a step chose to disclose becomes report notes.
                    if (JsonUtil.GetElement(s, "items") is { ValueKind: JsonValueKind.Array } items
                        && items.GetArrayLength() > 0)
                    {
                        // Non-string entries are dropped, and at most the first 25 strings are
                        // kept.
                        var lines = items.EnumerateArray()
                            .Where(i => i.ValueKind == JsonValueKind.String)
                            .Select(i => i.GetString()!)
                            .Take(25)
                            .ToList();
                        // Adds one note line per step that has items, for example "Label: a; b;
                        // c".
                        notes = Append(notes, label + ": " + string.Join("; ", lines));
                    }
                }
                if (skipped.Count > 0)
                {
                    notes = Append(notes, "Skipped: " + string.Join("; ", skipped));
                }
            }
        }
        catch
        {
            // A job that published something odd still gets a clean final report.
        }
        return (actions, notes);
    }

    /// <summary>
    /// Matching ignores case. Null, empty or unknown values count as Success, so "FAILURE" maps to
    /// Failed and "done" maps to Success.
    /// </summary>
    private static ActionOutcome ParseOutcome(string? s) => (s ?? "").ToLowerInvariant() switch
    {
        "partial" => ActionOutcome.Partial,
        "failed" or "failure" or "error" => ActionOutcome.Failed,
        _ => ActionOutcome.Success,
    };

    /// <summary>
    /// Lines are joined with "\n". ReportHtml.Render later splits on that character to make one
    /// list item per line.
    /// </summary>
    private static string Append(string? notes, string line) => string.IsNullOrEmpty(notes) ? line : notes + "\n" + line;
}
