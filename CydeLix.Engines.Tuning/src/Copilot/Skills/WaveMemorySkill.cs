/*
 * Builds plain-language answers about commit charge and the Windows memory-manager features.
 * AnswerAsync sends the "mem.agent" intent to Agent and every other intent to Commit. Each of
 * those fills a fresh Draft with a lead, paragraphs, optional actions or a table, a source and
 * follow-up questions. Commit reads commit status, page-file, snapshot and process facts to say
 * how near the commit limit is, adding a forecast when one exists. Agent reads feature states and
 * runs regexes on the normalized question to choose which feature to lead with and which toggle to
 * offer. Both return early with a short answer when their main facts are missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CydeLix.Engines.Tuning.Copilot.Knowledge;

namespace CydeLix.Engines.Tuning.Copilot.Skills
{
    /// <summary>
    /// Answers questions about commit-limit exhaustion, the page file, and the
    /// memory-management features (memory compression, page combining, prefetching, SysMain).
    /// </summary>
    public sealed class WaveMemorySkill : SkillBase
    {
        /// <summary>
        /// Only these two intent ids are claimed, and the dispatch below relies on that: any id
        /// other than "mem.agent" is answered as a commit question.
        /// </summary>
        public override bool Handles(string intentId) => intentId is "mem.commit" or "mem.agent";

        public override Task<Draft> AnswerAsync(SkillRequest req, CancellationToken ct)
        {
            var d = new Draft();
            if (req.Ask.IntentId == "mem.agent") Agent(req, d);
            else Commit(req, d);
            // The work is synchronous, so the finished draft is wrapped in a completed task and
            // the cancellation token is never checked.
            return Task.FromResult(d);
        }

        /// <summary>
        /// Builds the route "memory?tab=" plus the tab, so Link("Memory page", "overview") links to
        /// memory?tab=overview.
        /// </summary>
        static string Link(string label, string tab) => RouteLink(label, "memory?tab=" + tab);

        /// <summary>
        /// Rates of 1 MiB a minute or more print in MB, e.g. 3,145,728 gives "3 MB a minute".
        /// Smaller rates print in KB with a floor of 1, so 512,000 gives "500 KB" and 200 gives "1
        /// KB".
        /// </summary>
        static string Rate(double bytesPerMin) => bytesPerMin >= 1024 * 1024
            ? $"{bytesPerMin / (1024 * 1024):0.#} MB a minute"
            : $"{Math.Max(1, bytesPerMin / 1024):0} KB a minute";

        /// <summary>
        /// Below 90 minutes the value is rounded, with a floor of 1 minute. From 90 up to 2160 (36
        /// hours) it shows hours, so 120 gives "about 2 hours". At 2160 or more it shows days, so
        /// 3000 gives "about 2.1 days".
        /// </summary>
        static string Minutes(double min) => min >= 90
            ? (min >= 60 * 36 ? $"about {min / 1440:0.#} days" : $"about {min / 60:0.#} hours")
            : $"about {Math.Max(1, Math.Round(min)):0} minutes";

        // ---- mem.commit ------------------------------------------------------

        static void Commit(SkillRequest req, Draft d)
        {
            var facts = req.Facts;
            var cs = facts.MemStatus;
            var pf = facts.MemPageFile;
            // Without a usable detailed status, the coarser snapshot figures can still give a
            // percentage but no forecast. For example, 12 GB committed of a 24 GB limit gives 50%.
            if (cs == null || cs.CommitLimitBytes <= 0)
            {
                var m = facts.Snapshot?.Memory;
                if (m != null && m.CommitLimitBytes > 0)
                {
                    var p = 100d * m.CommitBytes / m.CommitLimitBytes;
                    d.Lead($"**Commit is {Fmt.B(m.CommitBytes)} of a {Fmt.B(m.CommitLimitBytes)} limit ({Fmt.Pct(p)}).** " +
                           "The detailed memory view did not load, so I cannot forecast it.");
                }
                else d.Lead("I could not read the commit figures just now, so I cannot say how close to the limit this PC is.");
                d.P(Topics.Find("commit-charge")?.Direct ?? "Commit charge is memory Windows has promised to programs, measured against RAM plus the page file.", 55);
                d.P("The " + Link("Memory page", "overview") + " shows it once it can read the PC.", 25);
                d.Follow("Why is my RAM full?", "How big should my page file be?", "Is my page file too small?");
                // Returning here keeps the code below from reading the missing status.
                return;
            }

            var pct = cs.CommitPercent;
            // Bands by percentage: 95 and up, 85 to below 95, 70 to below 85, and below 70. For
            // example, 88% reads "getting close to the limit".
            var band = pct >= 95 ? "almost at the limit" : pct >= 85 ? "getting close to the limit" : pct >= 70 ? "comfortable" : "far from the limit";
            var norm = req.Normalized();
            // A question counts as yes/no if the ask is flagged that way or the text holds a word
            // such as "will" or "am i", e.g. "will i run out".
            var wantYesNo = req.Ask.IsYesNo || Regex.IsMatch(norm, @"\b(?:will|would|could|am i|are we|going to)\b");

            var f = cs.CommitForecast;
            string answer;
            // Branch order matters. A forecast time wins and answers "Yes" even below 85%.
            // Otherwise, below 85% answers "Not at the moment" and anything higher answers "It
            // could happen". The pattern match guarantees f is non-null, which is why f! is used.
            if (wantYesNo && f?.MinutesToLimit is double eta)
                answer = $"**Yes, at the current rate you would reach the limit in {Minutes(eta)}.** Commit is {Fmt.B(cs.CommitBytes)} of {Fmt.B(cs.CommitLimitBytes)} ({Fmt.Pct(pct)}) and grows about {Rate(f!.SlopeBytesPerMin)}.";
            else if (wantYesNo && pct < 85) answer = $"**Not at the moment:** commit is {Fmt.B(cs.CommitBytes)} of a {Fmt.B(cs.CommitLimitBytes)} limit ({Fmt.Pct(pct)}), {band}.";
            else if (wantYesNo) answer = $"**It could happen:** commit is {Fmt.B(cs.CommitBytes)} of a {Fmt.B(cs.CommitLimitBytes)} limit ({Fmt.Pct(pct)}), {band}.";
            else answer = $"**Commit charge is {Fmt.B(cs.CommitBytes)} of a {Fmt.B(cs.CommitLimitBytes)} limit ({Fmt.Pct(pct)}), {band}.**" +
                (f?.MinutesToLimit is double left ? $" At the current rate it would reach the limit in {Minutes(left)}, growing about {Rate(f!.SlopeBytesPerMin)}." : "");
            // The second argument is a shorter form of the same lead.
            d.Lead(answer, $"**{Fmt.B(cs.CommitBytes)} of {Fmt.B(cs.CommitLimitBytes)} is committed ({Fmt.Pct(pct)}):** {band}.");

            // Three cases: a forecast without a time (the slope sign picks growing or falling
            // wording), no forecast at all, or a forecast with a time.
            if (f != null && f.MinutesToLimit == null)
                d.P(f.SlopeBytesPerMin > 0
                    ? $"Commit is growing about {Rate(f.SlopeBytesPerMin)}, but not fast enough to reach the limit within a day. That is a straight-line estimate from the last half hour, not a promise."
                    : $"Commit is falling about {Rate(Math.Abs(f.SlopeBytesPerMin))}, so the headroom is growing.", 62);
            else if (f == null) d.P("There is no steady trend to forecast from yet; commit has been moving up and down, so I will not guess a time.", 50);
            else d.P("That time is a straight-line estimate from the last half hour of samples; closing the program that grows resets it.", 55);

            // The page-file clause is left out when the page file is unknown or has no allocated
            // bytes.
            d.P($"The limit is RAM ({Fmt.B(cs.TotalBytes)}) plus the page file{(pf == null || pf.AllocatedBytes <= 0 ? "" : $" ({Fmt.B(pf.AllocatedBytes)} now, {(pf.AutomaticManaged ? "system-managed, so it can grow" : "a fixed size")})")}; " +
                $"the highest commit since start was {Fmt.B(cs.CommitPeakBytes)}.", 60);
            // With zero total RAM the free share is 0, which avoids a division by zero. For
            // example, 90% commit with 8 GB free of 32 GB is 25% free, so the note about free RAM
            // is added.
            var freePct = cs.TotalBytes > 0 ? 100d * cs.AvailableBytes / cs.TotalBytes : 0;
            if (pct >= 85 && freePct >= 20)
                d.P($"Note that {Fmt.B(cs.AvailableBytes)} of RAM is still free: commit counts promises, not use, so it can run out while RAM is free.", 68);

            // The biggest holder, and the page-file action.
            var w = facts.MemProcesses?.Where(p => !p.IsProtected).OrderByDescending(p => p.PrivateBytes).FirstOrDefault();
            // Protected processes are skipped and the largest private-bytes holder is named, but
            // only at 85% or more. Missing process facts leave w null.
            if (pct >= 85 && w != null) d.P($"The biggest holder is **{w.Name}** with {Fmt.B(w.PrivateBytes)}.", 58);
            // Offered only for a fixed-size page file at 85% or more. The last argument is null
            // when already elevated and true otherwise.
            if (pf != null && !pf.AutomaticManaged && pct >= 85)
                d.Action("Let Windows manage the page file (restart needed)", "memory.setPageFile", new { automatic = true }, RiskTier.Medium, req.IsElevated ? null : true);

            d.P(Topics.Find("commit-charge")?.Direct ?? "", 40);
            d.P("The live figures and the forecast are on the " + Link("Memory page", "overview") + ".", 25);
            d.Source("Support guide: Commit charge and the commit limit");
            d.Follow("How big should my page file be?", "Why is my RAM full?", "Do I have a memory leak?");
        }

        // ---- mem.agent -------------------------------------------------------

        static string Onoff(bool? v) => v == null ? "not reported" : v.Value ? "on" : "off";

        static void Agent(SkillRequest req, Draft d)
        {
            var facts = req.Facts;
            var a = facts.MemAgent;
            var norm = req.Normalized();
            if (a == null)
            {
                d.Lead("I could not read the memory manager features just now.");
                d.P(Topics.Find("memory-compression-sysmain")?.Direct ?? "Keep memory compression and SysMain on.", 55);
                d.P("The " + Link("Memory page", "overview") + " shows their state once it can read them.", 25);
                d.Follow("What is standby memory?", "Why is my RAM full?", "Should I clear the standby list?");
                return;
            }

            // Only "running", "stopped" and "disabled" are kept as words; any other status,
            // including a missing one, reads "not reported".
            var sys = a.SysMain?.Status ?? "unknown";
            var sysWord = sys == "running" ? "running" : sys == "stopped" ? "stopped" : sys == "disabled" ? "disabled" : "not reported";
            // Which feature the question is about.
            var aboutSys = Regex.IsMatch(norm, @"\b(?:sysmain|superfetch)\b");
            var aboutPrefetch = Regex.IsMatch(norm, @"\b(?:prefetch|prefetching|prelaunch)\b");
            var aboutCombining = Regex.IsMatch(norm, @"\bcombining\b");

            // When the features are not available, the lead covers only what is readable. The
            // SysMain clause is dropped only when no SysMain status was read at all.
            if (!a.Available)
            {
                d.Lead(!aboutSys
                    ? $"**Memory compression is {Onoff(a.MemoryCompression)}.**{(sys == "unknown" ? "" : $" SysMain is {sysWord}.")} Windows shows page combining and prefetching only to administrators."
                    : $"**SysMain is {sysWord}.**{(a.MemoryCompression == null ? "" : $" Memory compression is {Onoff(a.MemoryCompression)}.")} Windows shows the other memory features only to administrators.");
                // A reason that mentions administrators is skipped because the lead already says
                // so. Any other reason is cut to its first sentence, up to 160 characters.
                if (!string.IsNullOrWhiteSpace(a.Reason) && !a.Reason.Contains("administrator", StringComparison.OrdinalIgnoreCase))
                    d.P(Fmt.FirstSentence(a.Reason, 160), 50);
                if (!req.IsElevated) d.Action("Reopen CydeLix as administrator", "app.restartElevated", new { }, RiskTier.Safe);
            }
            else
            {
                // Lead priority: a SysMain question first, then page combining, then prefetching,
                // otherwise a summary of all features.
                d.Lead(!aboutSys
                    ? (!aboutCombining
                        ? (!aboutPrefetch
                           ? $"**Memory compression is {Onoff(a.MemoryCompression)}**, page combining {Onoff(a.PageCombining)}, launch prefetching {Onoff(a.ApplicationLaunchPrefetching)}, and SysMain is {sysWord}."
                           : $"**Application launch prefetching is {Onoff(a.ApplicationLaunchPrefetching)}** and pre-launch is {Onoff(a.ApplicationPreLaunch)}; SysMain is {sysWord}.")
                        : $"**Page combining is {Onoff(a.PageCombining)}**; memory compression is {Onoff(a.MemoryCompression)}.")
                    : $"**SysMain is {sysWord}**; application launch prefetching is {Onoff(a.ApplicationLaunchPrefetching)}.");
                // The table always lists all five rows, whatever the question asked about.
                d.Tbl(new[] { "Feature", "State" }, new List<IReadOnlyList<string>>
                {
                    new[]{ "Memory compression", Onoff(a.MemoryCompression)},
                    new[]{ "Page combining", Onoff(a.PageCombining)},
                    new[]{ "Application launch prefetching", Onoff(a.ApplicationLaunchPrefetching)},
                    new[]{ "Application pre-launch", Onoff(a.ApplicationPreLaunch)},
                    new[]{ "SysMain service", sysWord},
                }, 62);
            }
            var status = facts.MemStatus;
            // The compression-store size is added whenever it is positive, whether or not the
            // features are available.
            if (status?.CompressedBytes is long cz && cz > 0) d.P($"The compression store holds {Fmt.B(cz)} right now.", 45);

            var wantOff = Regex.IsMatch(norm, @"\b(?:turn off|disable|switch off|stop)\b");
            var wantOn = Regex.IsMatch(norm, @"\b(?:turn on|enable|switch on|start)\b");
            // A toggle is offered only when the feature states are available.
            if ((wantOff || wantOn) && a.Available)
            {
                // Feature choice: "compression" first, then combining, then prefetching. A
                // question with the word "prelaunch" picks pre-launch, so "disable prelaunch" maps
                // to applicationPreLaunch. With none of these, which stays null.
                var which = Regex.IsMatch(norm, @"\bcompression\b") ? "memoryCompression"
                          : aboutCombining ? "pageCombining"
                          : aboutPrefetch && Regex.IsMatch(norm, @"\bprelaunch\b") ? "applicationPreLaunch"
                          : aboutPrefetch ? "applicationLaunchPrefetching" : null;
                // The default arm also covers a null which, but the name is used only when a
                // feature was matched.
                var name = which switch { "memoryCompression" => "memory compression", "pageCombining" => "page combining", "applicationPreLaunch" => "application pre-launch", _ => "launch prefetching" };
                // When no feature matched but the question names SysMain, the answer points to the
                // Services page instead of offering an action.
                if (which != null)
                {
                    var tier = RiskTier.Medium;
                    // Like the page-file action, the last argument is null when already elevated
                    // and true otherwise.
                    d.Action($"Turn {name} {(wantOff ? "off" : "on")} (restart needed)", "memory.setAgent", new { feature = which, enabled = wantOn }, tier, req.IsElevated ? null : true);
                }
                else if (aboutSys) d.P("SysMain is a Windows service; change it on the " + RouteLink("Services page", "services") + ".", 55);
            }

            // The topic's direct text is added again near the end, or an empty string if the topic
            // is not found.
            d.P(Topics.Find("memory-compression-sysmain")?.Direct ?? "", 45);
            d.P("The memory manager features are on the " + Link("Memory page", "overview") + ".", 25);
            d.Source("Support guide: Memory compression, page combining and SysMain");
            d.Follow("What is standby memory?", "Why is my RAM full?", "Should I clear the standby list?");
        }
    }
}
