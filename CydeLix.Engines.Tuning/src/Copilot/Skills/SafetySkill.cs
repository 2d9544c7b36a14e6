using CydeLix.Engines.Tuning.Copilot.Understanding;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

/// <summary>
/// "Can I undo that?", "what is in the vault?", "do I have a restore point?", "what did you
/// change?", "is this safe?": answered from the safety engine's own records (undo journal, vault,
/// restore points, audit log). Also home to the small text helpers the other skills share.
/// </summary>
public sealed class SafetySkill : SkillBase
{
    /// <summary>
    /// Any id with the ordinal, case-sensitive prefix "safety." is claimed here, so an unknown
    /// safety id still reaches the IsSafe answer through the default branch below.
    /// </summary>
    public override bool Handles(string intentId) => intentId.StartsWith("safety.", StringComparison.Ordinal);

    public override Task<Draft> AnswerAsync(SkillRequest req, CancellationToken ct)
    {
        var d = new Draft();
        switch (req.Ask.IntentId)
        {
            case "safety.restorePoints": RestorePoints(req, d); break;
            case "safety.vault": Vault(req, d); break;
            case "safety.undo": Undo(req, d); break;
            case "safety.whatChanged": WhatChanged(req, d); break;
            case "safety.privacy": PrivacyAnswer(d); break;
            case "safety.refuseUnsafe": Refuse(d); break;
            // Every safety id not listed above, including an unexpected one, gets the general "is
            // it safe" answer.
            default: IsSafe(req, d); break;
        }
        return Task.FromResult(d);
    }

    private static void RestorePoints(SkillRequest req, Draft d)
    {
        var rp = req.Facts.RestorePoints;
        d.Source("Restore points");
        if (rp is null)
        {
            d.Lead("I could not read the restore point status just now.");
            return;
        }
        // The reason is appended only when it has text.
        if (!rp.Enabled)
            d.Lead("**System Protection is off**, so Windows keeps no restore points on this PC." + (rp.Reason is { Length: > 0 } r ? " " + r : ""));
        else if (rp.LastCreatedUtc is { } last)
            d.Lead($"System Protection is on; the newest restore point was made **{Fmt.Ago(last, req.Now)}**.");
        else
            d.Lead("System Protection is on, but no restore point has been made yet.");
        d.P("A restore point snapshots system files, drivers and settings (not your documents), so a bad driver or setting can be rolled back from Windows Recovery.", 50);
        // The action is flagged as needing admin only when the request is not elevated. When
        // creation is not possible, the admin hint follows the restore point facts' own elevation
        // flag.
        if (rp.CanCreate)
            d.Action("Create a restore point now", "safety.createRestorePoint", new { }, RiskTier.Low, req.IsElevated ? null : true);
        else if (!rp.IsElevated)
            d.P("Creating one needs administrator rights.", 40);
    }

    private static void Vault(SkillRequest req, Draft d)
    {
        var q = req.Facts.Quarantine;
        d.Source("Vault");
        if (q is null) { d.Lead("I could not read the vault just now."); return; }
        if (q.Count == 0)
        {
            d.Lead("**The vault is empty.** Nothing cleaned is waiting there to be restored.");
            return;
        }
        d.Lead($"The vault holds **{Fmt.Count(q.Count, "item")}** taking **{Fmt.B(q.TotalBytes)}**.");
        d.P("Files the cleaner removes are moved there first and kept for 30 days, so any of them can be put back where it was; after that they are deleted for good.", 60);
        // A null item list shows nothing. Otherwise the five largest are shown, biggest first.
        var items = (q.Items ?? []).OrderByDescending(i => i.SizeBytes).Take(5)
            .Select(i => $"{Fmt.Shorten(i.OriginalPath)}: {Fmt.B(i.SizeBytes)}, expires {Fmt.In(i.ExpiresUtc, req.Now)}");
        d.List(items, priority: 50, heading: "Largest items:");
        d.Follow("How do I undo the last clean?");
    }

    private static void Undo(SkillRequest req, Draft d)
    {
        // Only entries that are reversible and not yet reverted are offered. Newest first, so
        // open[0] is the latest change.
        var open = (req.Facts.Undo ?? []).Where(u => u.Reversible && !u.Reverted).OrderByDescending(u => u.CreatedUtc).ToList();
        d.Source("Undo journal");
        if (open.Count == 0)
        {
            d.Lead("There is nothing to undo: every change CydeLix made has already been reversed, or none was made.");
            return;
        }
        var last = open[0];
        d.Lead($"The most recent change you can undo is **{UndoTitle(last)}**, made {Fmt.Ago(last.CreatedUtc, req.Now)}.");
        // At most four more are listed, so five changes are shown in total including the lead.
        if (open.Count > 1)
            d.List(open.Skip(1).Take(4).Select(u => $"{UndoTitle(u)} ({Fmt.Ago(u.CreatedUtc, req.Now)})"), priority: 50, heading: "Also reversible:");
        // The action carries only the newest entry's id, so one press reverses exactly the change
        // named in the lead.
        d.Action("Undo: " + UndoTitle(last), "safety.undo.apply", new { id = last.Id }, RiskTier.Low);
    }

    private static void WhatChanged(SkillRequest req, Draft d)
    {
        // The list is the six newest, so the lead's change is also the first list line.
        var changes = (req.Facts.Audit ?? []).OrderByDescending(a => a.Utc).Take(6).ToList();
        d.Source("Audit log");
        if (changes.Count == 0)
        {
            d.Lead("CydeLix has not changed anything on this PC yet; the audit log is empty.");
            return;
        }
        d.Lead($"The latest recorded change was **{changes[0].Action}** {Fmt.Ago(changes[0].Utc, req.Now)}.");
        // The target is shortened to 40 characters and left out entirely when it is empty.
        d.List(changes.Select(a => $"{a.Action}{(a.Target is { Length: > 0 } t ? " on " + Fmt.Shorten(t, 40) : "")}: {a.Outcome}, {Fmt.Ago(a.Utc, req.Now)}"),
            priority: 60, heading: "Recent changes:");
        d.Action("Export the audit log", "safety.exportAudit", new { format = "csv" }, RiskTier.Safe);
    }

    private static void IsSafe(SkillRequest req, Draft d)
    {
        d.Lead("**Yes.** Nothing changes on this PC until you press a button, and almost everything can be reversed.");
        d.List(new[]
        {
            "Cleaned files go to the vault for 30 days before they are deleted.",
            "Settings changes (startup items, services, boosts) are journaled and can be undone from Safety.",
            "Larger changes offer a restore point first.",
            "System folders, security software and the registry are off limits.",
        }, priority: 60);
        d.P(Privacy.Sentence, 40);
    }

    private static void PrivacyAnswer(Draft d)
    {
        d.Lead("**Nothing about your PC leaves it.** I answer from what this app reads locally.");
        // Here the privacy sentence is marked must-keep, unlike the priority-40 copy in IsSafe.
        d.P(Privacy.Sentence, 70, mustKeep: true);
    }

    private static void Refuse(Draft d)
    {
        d.Lead("**That one is off limits.** Windows system files, the registry and your security protection are never touched from here: removing or disabling them can leave the PC unbootable or unprotected.");
        d.P("If something in that area is misbehaving, I can check the drivers, the startup list or the disk instead.", 50);
        d.Follow("Is my PC healthy?", "What can I clean safely?");
    }

    /// <summary>"a", "a and b", "a, b and c".</summary>
    public static string JoinAnd(IEnumerable<string> items)
    {
        // Blank entries are dropped before counting, so ["a", " ", "b"] gives "a and b". No input
        // gives "", and there is no comma before "and".
        var list = items.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        return list.Count switch
        {
            0 => "",
            1 => list[0],
            _ => string.Join(", ", list.Take(list.Count - 1)) + " and " + list[^1],
        };
    }

    /// <summary>The cleaner category names an audit target lists (comma-separated category ids).</summary>
    public static List<string> CategoryNames(CopilotFacts f, string target) =>
        target.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(id => (f.Categories ?? []).FirstOrDefault(c => c.Id.Equals(id, StringComparison.OrdinalIgnoreCase))?.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n!.ToLowerInvariant())
            .Distinct()
            .ToList();

    /// <summary>How an undo entry is named to a person: its description, or its kind when it has none.</summary>
    public static string UndoTitle(FactUndo u) =>
        !string.IsNullOrWhiteSpace(u.Description) ? u.Description.Trim() : (u.Kind.Length > 0 ? u.Kind + " change" : "change");
}
