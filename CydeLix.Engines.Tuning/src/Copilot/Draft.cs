/*
 * Collects the parts of a reply through chainable calls that return the same instance, so a
 * command can append leads, prioritised content blocks, actions, cards, chips and sources in
 * sequence. Lead, P, List and Steps drop null or whitespace text and pass the rest through
 * Composer.Plain before storing it. Each block carries a priority, and most also carry a must-keep
 * flag. Actions, follow-ups and sources are deduplicated when they are added, while quick replies
 * and cards are appended as given.
 */
namespace CydeLix.Engines.Tuning.Copilot;

using System;
using System.Collections.Generic;
using System.Linq;
using CydeLix.Core.Rpc;

/// <summary>
/// Mutable builder a command fills in.
/// </summary>
public sealed class Draft
{
    /// <summary>
    /// Counter for generated action ids, shared by Action and Add, so ids run act-1, act-2 and so
    /// on in the order they are created.
    /// </summary>
    int _n;

    public string? ResolvedDrive { get; set; }
    public string? ResolvedProcess { get; set; }
    public bool Detail { get; set; }
    public string? Heading { get; set; }
    public bool SuppressNotes { get; set; }
    public bool SuppressSources { get; set; }
    public string? ExecutedMethod { get; set; }

    /// <summary>Leading insight lines.</summary>
    public List<string> Leads { get; } = new();

    public List<Block> Blocks { get; } = new();
    public List<SuggestedAction> Actions { get; } = new();
    public List<string> FollowUps { get; } = new();
    public List<QuickReply> QuickReplies { get; } = new();
    public List<string> Sources { get; } = new();
    public List<DiagnosticCard> Diagnostics { get; } = new();

    /// <summary>Items for a <c>List</c> UI slot.</summary>
    public List<string> ListItems { get; } = new();

    public List<string> SourceFilter { get; } = new();

    public Draft Lead(params string[] variants)
    {
        Leads.AddRange(variants.Where(v => !string.IsNullOrWhiteSpace(v)).Select(Composer.Plain));
        return this;
    }

    public Draft P(string text, int priority = 50, bool mustKeep = false)
    {
        if (!string.IsNullOrWhiteSpace(text)) { Blocks.Add(new Paragraph(Composer.Plain(text), priority, mustKeep)); }
        return this;
    }

    /// <param name="maxItems">At most this many items are shown.</param>
    /// <param name="maxChars">Each item is cut to this many characters.</param>
    public Draft List(IEnumerable<string> items, int priority = 60, int minItems = 2, string? heading = null, bool mustKeep = false,
        int? maxItems = null, int? maxChars = null)
    {
        // Blank items are filtered out before Take, so they never count toward maxItems; for
        // example, maxItems 3 over five items with one blank keeps the first three non-blank ones.
        var clean = items.Where(i => !string.IsNullOrWhiteSpace(i)).Select(Composer.Plain)
            .Select(i => maxChars is { } m ? Cut(i, m) : i)
            .Take(maxItems ?? int.MaxValue).ToList();
        // minItems is clamped to the item count, so a single item with the default of 2 yields 1;
        // if every item was blank, no block is added.
        if (clean.Count > 0) { Blocks.Add(new Bullets(clean, priority, false, Math.Min(minItems, clean.Count), mustKeep) { Title = heading }); }
        return this;
    }

    public Draft Steps(IEnumerable<string> items, int priority = 60, string? heading = null, bool mustKeep = false)
    {
        var clean = items.Where(i => !string.IsNullOrWhiteSpace(i)).Select(Composer.Plain).ToList();
        // A single step becomes a paragraph prefixed with the heading minus its trailing colons,
        // so heading "Try:" and item "Reboot" give "Try: Reboot". Two or more steps become Bullets
        // with the third argument true where List passes false, and minItems capped at 3.
        if (clean.Count == 1) { Blocks.Add(new Paragraph((heading == null ? "" : heading.TrimEnd(':') + ": ") + clean[0], priority, mustKeep)); }
        else if (clean.Count > 0) { Blocks.Add(new Bullets(clean, priority, true, Math.Min(3, clean.Count), mustKeep) { Title = heading }); }
        return this;
    }

    /// <param name="trimTo">Each cell is cut to this many characters.</param>
    public Draft Tbl(IReadOnlyList<string> header, IReadOnlyList<IReadOnlyList<string>> rows, int priority = 55, int? trimTo = null)
    {
        // Only row cells are cut, and header cells keep their length; for example, trimTo 10 on a
        // 15-character cell keeps its first 9 characters, with trailing spaces trimmed, plus "…".
        // With no rows, the table is not added, header included.
        if (trimTo is { } t)
            rows = rows.Select(r => (IReadOnlyList<string>)r.Select(c => Cut(c, t)).ToList()).ToList();
        if (rows.Count > 0) { Blocks.Add(new Table(header, rows, priority)); }
        return this;
    }

    /// <summary>Text longer than <paramref name="max"/> cut to fit, ending in "…".</summary>
    private static string Cut(string text, int max) => text.Length > max ? text[..Math.Max(1, max - 1)].TrimEnd() + "…" : text;

    public Draft Follow(params string[] qs)
    {
        foreach (var q in qs)
        {
            // Duplicates are judged by exact string equality against every question already held,
            // including those from earlier calls, and the order of first appearance is kept.
            if (!string.IsNullOrWhiteSpace(q) && !FollowUps.Contains(q)) { FollowUps.Add(q); }
        }
        return this;
    }

    /// <summary>A one-tap chip that sends the given text.</summary>
    public Draft Quick(string label, string send)
    {
        QuickReplies.Add(new QuickReply(label, send));
        return this;
    }

    public Draft Source(string label)
    {
        // Unlike Follow, there is no blank check here, so an empty label is stored once.
        if (!Sources.Contains(label)) { Sources.Add(label); }
        return this;
    }

    public Draft Card(string id, string title, DiagnosticStatus status, string value, string detail, SuggestedAction? action = null)
    {
        // Cards are not deduplicated, so repeated ids are all kept.
        Diagnostics.Add(new DiagnosticCard { Id = id, Title = title, Status = status, Value = value, Detail = detail, Action = action });
        return this;
    }

    /// <summary>
    /// Adds an action (deduplicated by method+params) and returns it so the command can promote/close it.
    /// </summary>
    public SuggestedAction Action(string label, string method, object? @params = null, RiskTier risk = RiskTier.Safe, bool? needsAdmin = null)
    {
        // Duplicates are found by comparing the serialized params text for the same method. On a
        // match, the existing action is returned unchanged, and the new label, risk and needsAdmin
        // are ignored.
        var p = RpcJson.Serialize(@params);
        var existing = Actions.FirstOrDefault(a => a.RpcMethod == method && RpcJson.Serialize(a.Params) == p);
        if (existing != null) { return existing; }

        // Null params are stored as an empty object.
        var a = new SuggestedAction
        {
            Id = $"act-{++_n}",
            Label = label,
            RpcMethod = method,
            Params = @params ?? new { },
            Risk = risk,
            RequiresElevation = needsAdmin,
        };
        Actions.Add(a);
        return a;
    }

    /// <summary>Adds a command-provided follow-up action, preserving its exact id when supplied.</summary>
    public void Add(SuggestedAction a)
    {
        // Actions without an RPC method are skipped without notice.
        if (a == null || string.IsNullOrWhiteSpace(a.RpcMethod)) { return; }
        var p = RpcJson.Serialize(a.Params);
        if (Actions.Any(x => x.RpcMethod == a.RpcMethod && RpcJson.Serialize(x.Params) == p)) { return; }
        // A blank id is replaced with the next generated one. The stored item is a copy made by
        // with, so it is not the caller's instance.
        Actions.Add(a with { Id = string.IsNullOrWhiteSpace(a.Id) ? $"act-{++_n}" : a.Id });
    }

    /// <summary>Moves one specific action to the primary slot.</summary>
    public void Promote(SuggestedAction a)
    {
        // Remove uses the type's equality and removes only the first match; if the action is
        // absent, it is still inserted at index 0, so the list grows by one.
        Actions.Remove(a);
        Actions.Insert(0, a);
    }
}
