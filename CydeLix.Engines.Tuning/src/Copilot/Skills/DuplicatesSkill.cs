
/*
 * Answers questions about duplicate files by turning a duplicates intent into a Draft made of a
 * lead, paragraphs, offered actions and follow-up questions. Handles claims every intent id that
 * starts with "duplicates.", and AnswerAsync sends three exact ids to their own builders and any
 * other such id to Find. Each builder reads the duplicate facts in req.Facts and adapts to them:
 * with no groups it offers a scan, and with groups it offers to resolve them. Resolve actions are
 * tagged RiskTier.Medium and scan actions RiskTier.Safe, so any undoable change is marked apart
 * from read-only work.
 */
namespace CydeLix.Engines.Tuning.Copilot.Skills;

/// <summary>
/// Duplicate scans: explaining what they are and how detection works, the keep-rule
/// advice, and finding near-duplicate photos.
/// </summary>
public sealed class DuplicatesSkill : SkillBase
{
    /// <inheritdoc />
    public override bool Handles(string intentId) => intentId.StartsWith("duplicates.", StringComparison.Ordinal);

    /// <inheritdoc />
    public override Task<Draft> AnswerAsync(SkillRequest req, CancellationToken ct)
    {
        // The draft is filled in place by the chosen builder and returned as an already-completed
        // task, since nothing here awaits.
        Draft d = new();
        // Matching is exact and ordinal, so a differently cased or unlisted "duplicates." id falls
        // to the default and gets the Find answer.
        switch (req.Ask.IntentId)
        {
            case "duplicates.explain":
                Explain(req, d);
                break;
            case "duplicates.keepStrategy":
                KeepStrategy(req, d);
                break;
            case "duplicates.nearPhotos":
                NearPhotos(req, d);
                break;
            default:
                Find(req, d);
                break;
        }
        return Task.FromResult(d);
    }

    private void Find(SkillRequest req, Draft d)
    {
        CopilotFacts f = req.Facts;
        FactDuplicates? dup = f.Duplicates;
        // Three states are told apart here: no facts, or zero groups with no completion time,
        // counts as never scanned; zero groups with a completion time counts as a scan that came
        // back empty; anything else has groups to report.
        if (dup is null || (dup.TotalGroups == 0 && dup.CompletedUtc is null))
        {
            d.Lead(
                "No duplicate scan has run yet, so I can't say; the scan is quick and read-only.",
                "I don't know yet: nothing has been scanned for duplicates on this PC.");
            d.P("The finder groups files by size, then hashes them (a fast partial hash, then a full one) and can " +
                "spot near-identical photos too. Pictures, Downloads and Documents are where copies pile up.", 60);
            AddDuplicateScan(d, scanFirst: true);
        }
        else if (dup.TotalGroups == 0)
        {
            d.Lead(
                $"The last duplicate scan ({(dup.CompletedUtc is { } when ? Fmt.Ago(when, f.NowUtc) : "recent")}) found **no duplicates**.",
                "Nothing doubled up: the last duplicate scan came back empty.");
            d.P("If you want a closer look, a scan with near-duplicate images enabled also catches resized and re-saved photos.", 50);
            // The rescan payload sets minBytes to 65536 (64 KB) and turns on near-image matching,
            // the same options the other scan actions here use.
            d.Action("Scan again with near-duplicate images", "duplicates.scan",
                new { roots = UserFolders(), options = new { minBytes = 65536, includeNearImages = true } }, RiskTier.Safe);
        }
        else
        {
            // When CompletedUtc is null the scan-age suffix is simply dropped and the sentence
            // still ends with the wasted size.
            d.Lead(
                $"Yes: **{Fmt.N(dup.TotalGroups)} groups** of identical files ({Fmt.N(dup.TotalFiles)} files) waste " +
                $"**{Fmt.B(dup.WastedBytes)}**{(dup.CompletedUtc is { } when ? $" (scan from {Fmt.Ago(when, f.NowUtc)})" : "")}.",
                $"**{Fmt.B(dup.WastedBytes)}** is tied up in duplicates: {Fmt.N(dup.TotalGroups)} groups, {Fmt.N(dup.TotalFiles)} files.");
            d.P("Resolving keeps one copy per group (newest by default) and quarantines the rest, so nothing is lost " +
                "if you change your mind within 30 days.", 60);
            // Passing dup.ScanId ties the resolve to the scan these numbers came from, with keep
            // "newest" and quarantine on, matching the paragraph above.
            d.Action($"Resolve duplicates, keep newest ({Fmt.B(dup.WastedBytes)} quarantined)", "duplicates.resolve",
                new { scanId = dup.ScanId, keep = "newest", quarantine = true }, RiskTier.Medium);
            // A fresh scan when asked outright, or when the last one is more than a day old.
            if (req.Ask.IsImperative ||
                (dup.CompletedUtc is { } done && f.NowUtc - done > TimeSpan.FromDays(1)))
            {
                // For example, a scan that finished 30 hours before NowUtc is more than one day
                // old and gets this offer; a scan with no CompletedUtc gets it only when the
                // request is imperative.
                d.Action("Scan again for duplicates (fresh results)", "duplicates.scan",
                    new { roots = UserFolders(), options = new { minBytes = 65536, includeNearImages = true } }, RiskTier.Safe);
            }
            d.P($"Review the groups first on the {RouteLink("Duplicates page", "duplicates")} if you would rather pick by hand.", 40);
        }
        // Every Find answer ends with the same three follow-ups, whichever state was reported.
        d.Follow("Which duplicate copy should I keep?", "Find photos that look almost the same", "What can I clean safely?");
    }

    private void Explain(SkillRequest req, Draft d)
    {
        d.Lead(
            "It compares contents, never names: two files are duplicates when every byte matches.",
            "Duplicate detection works on file contents, so renamed copies are still caught.");
        d.Steps(new[]
        {
            "Group by size: files of different sizes cannot be identical, which rules out almost everything instantly.",
            "Partial hash: the first and last 64 KB of each candidate are hashed; mismatches drop out.",
            "Full hash: the survivors are hashed end to end (BLAKE3-style fast hashing), and equal hashes mean identical content.",
            "Near-duplicate images (optional): a perceptual hash finds photos that look the same even when resized, re-saved or slightly edited.",
        }, 80);
        d.P("Nothing is deleted during a scan. Resolving afterwards keeps one copy per group and quarantines the rest for 30 days.", 60);
        FactDuplicates? dup = req.Facts.Duplicates;
        // Live numbers are quoted only when groups exist; otherwise the answer ends by offering a
        // scan, as Find does for a PC never scanned.
        if (dup is not null && dup.TotalGroups > 0)
        {
            d.P($"The last scan on this PC found {Fmt.N(dup.TotalGroups)} groups wasting {Fmt.B(dup.WastedBytes)}.", 70);
        }
        else
        {
            AddDuplicateScan(d, scanFirst: true);
        }
        d.Source("Support guide: duplicate detection");
        d.Follow("Do I have duplicate files?", "Which duplicate copy should I keep?", "Find photos that look almost the same");
    }

    private void KeepStrategy(SkillRequest req, Draft d)
    {
        CopilotFacts f = req.Facts;
        d.Lead(
            "Keep the copy you would look for first, and let the rule do the rest: **newest** is the safe default.",
            "Newest is the default keep rule; the others suit specific situations.");
        // The 80 and 3 arguments are passed through as they stand; the five entries give the keep
        // rules in order, with "Custom" handing the choice to the Duplicates page.
        d.List(new[]
        {
            "**Newest** — the most recently modified copy stays; good for documents you keep editing.",
            "**Oldest** — the original stays; good for photos, where the first import is the master.",
            "**Shortest path** — the copy closest to the root stays (Pictures\\photo.jpg over Pictures\\backup\\old\\photo.jpg).",
            "**Longest path** — the deeper, more organised copy stays.",
            "**Custom** — you tick the copies to remove on the Duplicates page.",
        }, 80, 3);
        d.P("Whatever the rule, the removed copies go to the vault for 30 days, so a wrong pick is fixable.", 55);
        FactDuplicates? dup = f.Duplicates;
        // Resolve actions are offered only when there are groups and a ScanId to resolve against.
        if (dup is not null && dup.TotalGroups > 0)
        {
            d.P($"You have {Fmt.N(dup.TotalGroups)} groups ({Fmt.B(dup.WastedBytes)}) waiting.", 70);
            // The two resolve actions differ only in the keep value, so the user chooses between
            // newest and oldest while both still quarantine.
            d.Action("Resolve duplicates, keep newest", "duplicates.resolve",
                new { scanId = dup.ScanId, keep = "newest", quarantine = true }, RiskTier.Medium);
            d.Action("Resolve duplicates, keep oldest (originals)", "duplicates.resolve",
                new { scanId = dup.ScanId, keep = "oldest", quarantine = true }, RiskTier.Medium);
        }
        else
        {
            // Unlike Find and Explain, this branch calls the shared scan helper with scanFirst set
            // to false.
            AddDuplicateScan(d, scanFirst: false);
        }
        d.Source("Support guide: duplicate keep rules");
        d.Follow("Do I have duplicate files?", "What is in the vault?", "Can I undo that?");
    }

    private void NearPhotos(SkillRequest req, Draft d)
    {
        CopilotFacts f = req.Facts;
        d.Lead(
            "Yes, the duplicate finder can match photos that look the same, not only byte-identical ones.",
            "Near-duplicate photos are a scan option: it compares how images look, not their bytes.");
        d.P("With near-duplicate images enabled, every picture gets a perceptual hash (a fingerprint of its appearance). " +
            "Resized, re-saved, lightly edited and burst-shot photos land in the same group with a similarity score, " +
            "and you choose which to keep.", 70);
        d.P("It costs extra scan time on large photo libraries and it never touches anything by itself.", 40);
        FactDuplicates? dup = f.Duplicates;
        // Existing groups only change the wording here; the near-photo scan action below is
        // offered whether or not a scan has run.
        if (dup is not null && dup.TotalGroups > 0)
        {
            d.P($"The last scan found {Fmt.N(dup.TotalGroups)} groups; run it again with the image option to add near matches.", 60);
        }
        // The Pictures path may come back null, so the roots below fall back to the first entry of
        // UserFolders().
        string? pictures = FolderPath("Pictures");
        // Only one root is scanned here, with the same 64 KB minimum and near-image option as the
        // broader scans in Find.
        d.Action("Scan Pictures for near-duplicate photos", "duplicates.scan",
            new { roots = new[] { pictures ?? UserFolders()[0] }, options = new { minBytes = 65536, includeNearImages = true } }, RiskTier.Safe);
        d.Source("Support guide: near-duplicate photos");
        d.Follow("Which duplicate copy should I keep?", "Do I have duplicate files?", "What is taking space in my Pictures folder?");
    }
}
