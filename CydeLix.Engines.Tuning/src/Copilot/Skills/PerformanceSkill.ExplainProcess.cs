/*
 * Builds a chat reply that explains one named process and says whether it may be ended, writing
 * everything into a Draft through calls such as Lead, P, Quick, Action and Follow. The process
 * name comes from the request's entities, or from the previous turn's context when the user used a
 * pronoun. That name is then matched against the live process facts, the process knowledge base
 * and the support topics. When live processes match, their usage is summed into one line, and a
 * set of flags (VM host, self, host window, remote access, protected, editor, shell) chooses the
 * verdict wording. Several branches return early with their own follow-ups. When nothing is
 * running under that name, a shorter answer comes from the knowledge entry or from a generic
 * fallback.
 */
using System.Text.RegularExpressions;
using CydeLix.Engines.Tuning.Copilot.Knowledge;
using CydeLix.Engines.Tuning.Copilot.Understanding;
using CydeLix.Engines.Tuning.Gaming;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

public sealed partial class PerformanceSkill : SkillBase
{
    private void ExplainProcess(SkillRequest req, Draft d, bool killQuestion)
    {
        // The facts snapshot supplies the live processes, the startup items and the clock used for
        // "started ... ago" text.
        var f = req.Facts;
        var rawName = req.E.FirstProcess;
        // A pronoun such as "it" reuses the last process from the conversation context. With no
        // context the name stays null, and the no-name branch below runs.
        if (rawName == null && req.E.HasPronoun) rawName = req.Context?.LastProcess;
        if (rawName == null)
        {
            // No process named: offer the busiest running ones, grouped, as tappable chips instead of a bare prompt.
            var candidates = GroupByName(f.Processes ?? Array.Empty<FactProcess>()).OrderByDescending(g => g.Cpu).Take(3)
                .Select(g => g.Biggest).ToList();
            // This is the only path without a process name. It prompts for one and, if possible,
            // offers the up to three busiest name groups by summed CPU.
            d.Lead(killQuestion ? "Tell me which one and I will give you a straight yes or no." : "Tell me which process you mean, for example \"what is svchost.exe\" or \"why is chrome running\".",
                "Which process? Name it (or say \"the first one\" after a list) and I will explain it.");
            // With an empty or null process list, no chips are offered and only the prompt and
            // follow-ups remain.
            if (candidates.Count > 0)
            {
                d.P("Busiest right now: " + string.Join(", ", candidates.Select(p => "**" + p.Name + "**")) + ".", 60);
                // The offered names are recorded as the draft's list items, next to the chips
                // built on the following line.
                d.ListItems.AddRange(candidates.Select(p => p.Name));
                // Each chip's label is the process name. Its prompt is a close question for kill
                // questions and a "what is X.exe" question otherwise.
                foreach (var c in candidates.Take(3)) d.Quick(c.Name, killQuestion ? "can I close " + c.Name + "?" : "what is " + ExeName(c.Name) + "?");
            }
            d.Follow("What is using my CPU?", "What is using my memory?");
            return;
        }

        // Every later comparison (live match, knowledge lookup, topic id, last list position) uses
        // this normalized form, so that different spellings of one process meet.
        var name = Gaming.ProcessGuard.Normalize(rawName);
        var procs = FindProcesses(f, name);
        var entry = ProcessKnowledge.Find(name);
        // One VM-host hit is enough, from either the asked name or any matching live process.
        var vmHost = IsVmHost(name) || procs.Any(p => IsVmHost(p.Name));
        // Any one source marks the process as off-limits: the process guard, the knowledge entry's
        // Protected flag, or a system process among the matches.
        var unsafePrimary = Gaming.ProcessGuard.IsProtected(name) || entry?.Protected == true
                            || procs.Any(p => p.IsSystem);
        // Prefers the live process name over the normalized request name. Several branches later
        // overwrite this with first.Name.
        d.ResolvedProcess = procs.FirstOrDefault()?.Name ?? name;
        var shown = ExeName(procs.FirstOrDefault()?.Name ?? name);

        var normalized = SkillRequestExtensions.Normalized(req);
        // Long topic material is added only when the ask is an explanation or a check, or when the
        // user wants detail.
        var wantTopic = req.Ask.Mode is AskMode.Explain or AskMode.Check || req.Ask.WantsDetail;
        // Topic ids do not always equal the lowercase name. For example, "SearchIndexer"
        // lowercases to "searchindexer", but its topic id is "search-indexer", so such names are
        // mapped explicitly. Any VM host maps to the "wsl-docker" topic.
        var topic = Topics.All.FirstOrDefault(t =>
            t.Id == name.ToLowerInvariant()
            || (name.Equals("MsMpEng", StringComparison.OrdinalIgnoreCase) && t.Id == "msmpeng")
            || (name.Equals("SearchIndexer", StringComparison.OrdinalIgnoreCase) && t.Id == "search-indexer")
            || (name.Equals("WmiPrvSE", StringComparison.OrdinalIgnoreCase) && t.Id == "wmi-provider-host")
            || (name.Equals("CompatTelRunner", StringComparison.OrdinalIgnoreCase) && t.Id == "compattelrunner")
            || (vmHost && t.Id == "wsl-docker"));

        // The live branch: at least one running process matched the name.
        if (procs.Count > 0)
        {
            var first = procs[0];
            // Sums run over every matching process. For example, three instances at 2%, 3% and 5%
            // CPU report 10%. A null GPU value counts as zero.
            var cpu = procs.Sum(p => p.CpuPercent);
            var mem = procs.Sum(p => p.MemoryBytes);
            var gpu = procs.Sum(p => p.GpuPercent ?? 0);
            // Fallback order: the knowledge entry's text, then the process's own Explanation if it
            // is not blank, otherwise its Description, and finally an empty string.
            var what = entry?.What ?? (string.IsNullOrWhiteSpace(first.Explanation) ? first.Description : first.Explanation) ?? "";
            // A role is kept only when the process's own explanation exists and differs from the
            // knowledge text. It then adds information instead of repeating it.
            var role = !string.IsNullOrWhiteSpace(first.Explanation) && entry?.What != null && first.Explanation != entry.What ? first.Explanation : null;
            // The GPU part appears only when summed GPU is above zero. "Currently paused" appears
            // if any single instance is suspended.
            var used = $"**{Fmt.Pct(cpu)} CPU** and **{Fmt.B(mem)} RAM**{(gpu > 0 ? $", {Fmt.Pct(gpu)} GPU" : "")}{(procs.Any(p => p.IsSuspended) ? ", currently paused" : "")}";

            // VM hosts get their own answer and return early, before the verdict, startup and chip
            // logic below.
            if (vmHost)
            {
                d.Lead(
                    killQuestion ? $"**Not from Task Manager.** {shown} is the memory of the WSL 2 / Docker virtual machine; ending it crashes whatever runs inside. Run `wsl --shutdown` (or quit Docker Desktop) instead and it releases the {Fmt.B(mem)} within seconds."
                                 : $"**{shown}** is the WSL 2 / Docker virtual machine holding **{Fmt.B(mem)}** right now: the VM keeps memory it once used until it is shut down, so the number only comes down when WSL or Docker stops.",
                    $"{shown} is the Linux VM behind WSL 2 or Docker, holding {Fmt.B(mem)}; `wsl --shutdown` releases it, Task Manager should not.");
                // This usage line comes after the lead, so the lead can stay focused on the memory
                // figure alone.
                d.P($"Right now it uses {used}.", 80);
                d.P("To keep it in check: create %USERPROFILE%\\.wslconfig with `[wsl2]` and `memory=8GB` (then `wsl --shutdown` once), and quit Docker Desktop when you are not developing.", 70);
                // Topic steps appear here only when both a topic matched and the ask wants detail.
                // Marking the draft as detailed goes with them.
                if (wantTopic && topic != null) { d.Steps(topic.Steps, 85); d.P("**When to worry:** " + topic.WhenToWorry, 70); d.Detail = true; }
                d.Source("Support guide: WSL and Docker memory");
                d.Follow("How do I shrink the WSL virtual disk?", "What is eating my RAM?", "Is my PC healthy?");
                return;
            }

            // These flags drive the verdict text, the startup offer and the close chips further
            // down.
            var ed = IsEditor(first);
            var shell = ProcessKnowledge.IsShell(first.Name);
            var hostWindow = IsHostWindow(first.Name);
            var remote = IsRemoteAccess(first.Name);
            var self = IsSelf(first);
            // The order of checks matters. Self beats host window, which beats remote, which beats
            // protected. So a protected remote-access process gets the remote wording, and a
            // protected shell gets the command-window wording.
            var offLimits = self ? "this app itself, so leave it"
                : hostWindow ? "the window this chat is drawn in, so leave it"
                : remote ? "a remote-access session, so leave it while anyone is connected"
                : unsafePrimary ? shell ? "a command window someone is using, so leave it" : "a Windows component, so leave it"
                : ed ? "fine to close once your work is saved" : "safe to close when you are not using it";
            // Shows the first sentence of the role (up to 90 characters) in parentheses after the
            // name. It is skipped for the host window, whose wording is fixed.
            var clause = role != null && !hostWindow
                ? $" ({Fmt.FirstSentence(role, 90).TrimEnd('.')})" : "";

            // "Will I lose anything" is a safe-to-close question in a different voice.
            var losing = Regex.IsMatch(normalized, @"\b(?:lose|loose|losing|lost|unsaved|my work|my stuff|my data|save)\b");
            // The "is it safe/ok/normal" alternatives only count when they end the message. "Is it
            // ok" matches, while "is it ok to close it" does not.
            var suspicion = Regex.IsMatch(normalized, @"\b(?:virus|malware|spyware|trojan|suspicious|legit|legitimate|should it be there|is (?:it|that|this) (?:even )?(?:safe|ok|okay|fine|normal)(?: to have)?\s*$)\b");
            // A suspicion question always counts as unknown too, so several later checks separate
            // the two with !suspicion or suspicion.
            var unknown = suspicion || Regex.IsMatch(normalized, @"\b(?:never heard|do not remember|dont remember|did not install|didnt install|do i need it|what is this thing|no idea what)\b");

            // Task Manager's Memory column is private bytes; a user quoting a different figure gets that explained.
            var tmClaim = Regex.IsMatch(normalized, @"\btask manager\b|\b(?:says|shows|showed|said|reports) (?:it is |its |it )?(?:like )?\d|\bnot \d|\bbut (?:you|jalvarex|it) (?:say|said|show|shows|showed)|\b(?:different|wrong|off|higher|lower|more than|less than) (?:number|numbers|figure|than)\b");
            // Detects questions about whether the process appeared in a previously shown ranking.
            var membership = Regex.IsMatch(normalized, @"\b(?:on|in) (?:that|the|your|this) (?:list|top|ranking)\b|\bnot (?:even )?(?:on|in|listed)\b|\bmissing\b");
            var chart = req.Context?.LastListItems ?? Array.Empty<string>();
            // Gives the position of the asked name in the last list the user saw, comparing
            // normalized names. It is -1 when the name is absent or there was no list.
            var chartIndex = chart.ToList().FindIndex(x => Gaming.ProcessGuard.Normalize(x).Equals(name, StringComparison.OrdinalIgnoreCase));
            if (membership && chartIndex >= 0)
            {
                // Positions are shown 1-based. Index 0 reads "at the top", and index 2 reads "in
                // position 3".
                d.P($"**It is on the list**, {(chartIndex == 0 ? "at the top" : $"in position {chartIndex + 1}")}: {shown} shows as one line with its {procs.Count} processes added together ({Fmt.B(mem)}), the way Task Manager's Apps group does; the row for a single tab would be far smaller.", 96, mustKeep: true);
            }
            else if (membership && chart.Count > 0 && !tmClaim)
            {
                // Only used when a list exists, the name is not on it, and the user is not
                // disputing a number, which gets its own note later.
                d.P($"It was not in the top {chart.Count} because its total ({Fmt.B(mem)}) is below theirs; \"tell me more\" after a list shows the longer version.", 96, mustKeep: true);
            }

            // Since what already prefers entry?.What, this resolves to the trimmed what text, or
            // an empty string.
            var summary = (entry?.What ?? (string.IsNullOrWhiteSpace(what) ? "" : what)).Trim();
            // The app's own process and remote-access tools without knowledge text override the
            // summary, so the lead never shows an empty description for them.
            if (self) summary = "CydeLix itself: this app, the one you are talking to.";
            else if (remote && (entry == null || string.IsNullOrWhiteSpace(entry.What))) summary = RemoteAccessBlurb(first);
            var company = first.Company?.Trim();
            // The publisher is appended only when the summary does not already mention it. For
            // example, for a company "Example Corp." the check looks for "Example" in the summary.
            var namesCompany = company is { Length: > 0 } && summary.Contains(company.Split(' ')[0].TrimEnd(',', '.'), StringComparison.OrdinalIgnoreCase);
            var publisher = company is { Length: > 0 } && !namesCompany ? ", published by " + company.TrimEnd('.') : "";
            var trusted = false;
            var accepted = false;
            // A missing or empty path leaves both accepted and trusted false.
            if (first.Path is { Length: > 0 } firstPath)
            {
                // accepted is true only when the path lies outside the Windows, Program Files,
                // AppData and ProgramData folders.
                accepted = !firstPath.Contains(@"\Windows\", StringComparison.OrdinalIgnoreCase)
                           && !firstPath.Contains(@"\Program Files", StringComparison.OrdinalIgnoreCase)
                           && !firstPath.Contains(@"\AppData\", StringComparison.OrdinalIgnoreCase)
                           && !firstPath.Contains(@"\ProgramData\", StringComparison.OrdinalIgnoreCase);
                // trusted requires a path inside one of those folders plus either a company name
                // or a knowledge entry.
                trusted = !accepted && (company is { Length: > 0 } || entry != null);
            }
            var inProgramFiles = first.Path?.Contains("Program Files", StringComparison.OrdinalIgnoreCase) ?? false;
            // This phrase exists only when trusted is true. Later text checks ask for null before
            // using it.
            var ask = trusted
                ? "signed by " + (company is { Length: > 0 } ? company.TrimEnd('.') : "its publisher") + " and installed under " + (inProgramFiles ? "Program Files" : "the usual app folders")
                : null;
            // Detects when the summary already vouches for the process, so the "looks legitimate"
            // remark is not repeated.
            var cat = Regex.IsMatch(summary, @"\b(?:not malware|legitimate|part of windows)\b", RegexOptions.IgnoreCase);
            // cls is true only for ordinary processes with none of the keep-alive flags. It gates
            // the startup offer, the unknown-process notes and the close chips.
            var cls = !unsafePrimary && !self && !hostWindow && !remote && !shell;

            // Handles a judgement follow-up such as "is that still true". Both the resolution
            // route and the mode must match, and the branch returns early without the verdict or
            // chips.
            if (req.Ask.ResolvedVia == "judgment" && req.Ask.Mode == AskMode.Judgement)
            {
                var remoteContext = Regex.IsMatch(normalized, @"\b(?:remoted|remote desktop|remote session|remotely|remoting|rdp|anydesk|teamviewer|rustdesk|parsec|chrome remote|logged in from|connected from|over vpn|via vpn)\b");
                // Picks the busiest other remote-access process, excluding the asked one. It can
                // be null when no such process runs.
                var remoteHost = (f.Processes ?? Array.Empty<FactProcess>())
                    .Where(p => IsRemoteAccess(p.Name) && !Gaming.ProcessGuard.Normalize(p.Name).Equals(name, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(p => p.CpuPercent).FirstOrDefault();
                // Processes in this set must stay running. For them, the note that closing does
                // not affect the remote session is left out.
                var keepAlive = self || hostWindow || unsafePrimary || shell;
                if (remote)
                {
                    d.Lead($"**No, not now.** {shown} is the process carrying a remote session to this PC{(remoteContext ? ", which is the one you are sitting in" : "")}: ending it drops that connection, so leave it until you are back at the keyboard.",
                        $"{shown} is the remote session itself; ending it disconnects you.");
                }
                else if (remoteContext)
                {
                    var hostNote = remoteHost == null
                        ? " The remote session itself runs through its own host process, and that is the one to leave alone."
                        : $" Your connection runs through **{ExeName(remoteHost.Name)}**{(remoteHost.Description is { Length: > 0 } hostDescription ? " (" + hostDescription.TrimEnd('.') + ")" : "")}, and that is the one to leave alone: ending it disconnects you.";
                    d.Lead($"**Yes, still safe, and the advice does not change.** {shown} is {offLimits}{(keepAlive ? "" : "; closing it does not touch the remote session")}." + hostNote,
                        $"Yes: {shown} is {offLimits}, and the remote session is a separate process{(remoteHost != null ? " (" + ExeName(remoteHost.Name) + ")" : "")} that I would not end.");
                }
                else
                {
                    d.Lead($"**Yes, nothing changes.** {shown} is {offLimits}.", $"The advice stands: {shown} is {offLimits}.");
                }
                // The location part is added only when a path is known. It is shortened to 70
                // characters.
                d.P("Right now: " + used + (first.Path is { Length: > 0 } ? " · Location: " + ShortPath(first.Path, 70) : "") + ".", 70);
                // Shown only when the user mentions a remote session, another remote host is
                // running, and the asked process is not itself the remote carrier.
                if (remoteHost != null && remoteContext && !remote)
                    d.P($"{ExeName(remoteHost.Name)} is at {Fmt.Pct(remoteHost.CpuPercent)} CPU and {Fmt.B(remoteHost.MemoryBytes)} RAM: that is the cost of the screen being streamed, and it exits by itself when the session ends.", 55);
                d.ResolvedProcess = first.Name;
                d.SuppressSources = true;
                d.Follow("What is using my CPU?", "What is using my memory?", "Is my PC healthy?");
                return;
            }

            // Kill questions are answered in the same order of checks as offLimits: self, host
            // window, remote, protected, editor, then ordinary.
            if (killQuestion)
            {
                if (self)
                {
                    d.Lead($"**No, leave {shown} running: that is this app.** Ending it closes this chat; use the window's close button when you are done.",
                        $"{shown} is CydeLix itself; closing it ends this conversation.");
                }
                else if (hostWindow)
                {
                    d.Lead($"**No, leave {shown} running.** It is the Edge WebView2 runtime: the embedded browser that draws windows for Teams, Widgets and CydeLix itself, so ending it closes this chat and other apps' windows with it.",
                        $"{shown} draws this window and others; ending it takes them down.");
                }
                else if (remote)
                {
                    d.Lead($"**Not while a remote session is in use.** {shown} is {Fmt.FirstSentence(summary, 150).TrimEnd('.')}: ending it drops whoever is connected through it, possibly you. Close the remote session from the other end first, and it exits by itself.",
                        $"{shown} carries a remote-access session; ending it disconnects that session.");
                }
                else if (unsafePrimary)
                {
                    d.Lead($"**No, leave {shown} running.** {Fmt.FirstSentence(summary, 160)}",
                        $"{shown} is {offLimits}. {Fmt.FirstSentence(summary, 160)}");
                }
                else if (ed)
                {
                    // An editor gets a conditional yes. Wording about unsaved work is chosen when
                    // the user asked about losing anything.
                    d.Lead(losing
                            ? $"**Only after you save.** {shown} is {Fmt.FirstSentence(summary, 140).TrimEnd('.')}: ending it from here force-stops it, so anything unsaved inside it is lost. Save, then close it from its own window; if nothing is open in it, closing it is fine and it simply stops until you open it again."
                            : $"**Yes, once your work is saved.** {shown} is {Fmt.FirstSentence(summary, 140).TrimEnd('.')}: close it from its own window after saving; the End button here force-stops it and loses unsaved changes. Pause is the gentler choice if you just want the memory back for a while.",
                        $"{shown} can go once you have saved: it is {Fmt.FirstSentence(summary, 120).TrimEnd('.')}, and a force-stop from here loses unsaved work.");
                }
                else
                {
                    // Ordinary processes get a plain yes. Browsers add a note that open tabs close
                    // with them.
                    d.Lead(losing
                            ? $"**Nothing is lost.** {shown} is {Fmt.FirstSentence(summary, 140).TrimEnd('.')}; it keeps no unsaved work, so closing it just stops it until you open it again{(IsBrowser(first.Name) ? " (your open tabs close with it)" : "")}."
                            : $"**Yes, {shown} is safe to close** when you are not using it{(IsBrowser(first.Name) ? "; your open tabs close with it" : "; it simply stops until you open it again")}.",
                        $"Closing {shown} is fine; it just stops until you open it again{(IsBrowser(first.Name) ? ", and your open tabs close with it" : "")}.");
                }
                // The full summary is added as a paragraph only where the lead has not already
                // quoted it. Self and host-window answers still receive it.
                if (!unsafePrimary && !ed && !remote && summary.Length > 0) d.P(summary, 60);
            }
            else if (suspicion && (trusted || unsafePrimary || self || hostWindow))
            {
                // This virus answer is reached only when the process is trusted or must stay
                // running. Other suspicious questions fall through to the general lead and the
                // scan advice later.
                var whoIs = self ? "CydeLix itself, the app you are talking to"
                    : hostWindow ? "Microsoft Edge WebView2, a Windows component that Teams, Widgets and CydeLix itself use to draw their windows; it is signed by Microsoft"
                    : summary.TrimEnd('.') + (ask != null && !cat && !unsafePrimary ? "; it looks legitimate: " + ask : "");
                d.Lead($"**No, {shown} is not a virus.** It is {whoIs}.", $"Not a virus: {shown} is {whoIs}.");
            }
            else
            {
                // Reads, for example, "**name.exe** (role) is running as 12 processes, published
                // by Example Corp.". Count and publisher appear only when present.
                var running = $"**{shown}**{clause} is running{(procs.Count > 1 ? $" as {procs.Count} processes" : "")}{publisher}";
                // A summary that already contains ": " is joined with a period instead, which
                // avoids two colons in one sentence.
                d.Lead((summary.Contains(": ", StringComparison.Ordinal) ? $"{running}. {summary}" : $"{running}: {summary}").Trim(),
                    $"{summary} That is **{shown}**{clause}, {offLimits}.");
            }

            // Uses the user's own wording for the process when it matched, so startup names can be
            // compared with what was typed.
            var rawMention = req.E.Processes.FirstOrDefault(p => Gaming.ProcessGuard.Normalize(p.Name).Equals(name, StringComparison.OrdinalIgnoreCase))?.Raw ?? name;
            // Startup entries are not looked up for kill questions. An entry must be enabled and
            // toggleable, and must match by name, by command, or by the first word of N's result,
            // which must be at least five characters long to count.
            var startup = killQuestion ? null : (f.Startup ?? Array.Empty<FactStartupItem>()).FirstOrDefault(i => i.Enabled && i.CanToggle
                && (i.Name.Contains(rawMention, StringComparison.OrdinalIgnoreCase)
                    || (i.Command?.Contains(N(first.Name), StringComparison.OrdinalIgnoreCase) ?? false)
                    || (i.Name.Contains(N(first.Name).Split(' ')[0], StringComparison.OrdinalIgnoreCase) && N(first.Name).Split(' ')[0].Length >= 5)));
            // For ordinary processes that launch at sign-in, the earlier lead is thrown away and
            // replaced with a startup-focused answer. The disable action is promoted, and the
            // method returns.
            if (startup != null && cls)
            {
                d.Leads.Clear();
                d.Lead($"**{startup.Name}** is {Fmt.FirstSentence(summary, 200).TrimEnd('.')}." + (ask != null ? $" It looks legitimate: {ask}." : "")
                           + $" It starts itself with Windows ({startup.Impact} impact) but does not need to: the button below stops that, nothing is uninstalled, and {(startup.Name.Contains("Creative Cloud", StringComparison.OrdinalIgnoreCase) ? "Photoshop and the other Adobe apps still open normally and start it themselves when they need it" : "the program still opens normally when you use it")}.",
                    $"{startup.Name}: {Fmt.FirstSentence(summary, 160).TrimEnd('.')}. It is on the startup list ({startup.Impact} impact); stopping that is reversible and uninstalls nothing.");
                d.P($"Right now: {used} · Location: {ShortPath(first.Path ?? "", 70)}.", 70);
                // Disabling is sent as a low-risk action with enabled set to false. NeedsAdmin
                // decides whether elevation is requested.
                d.Promote(d.Action($"Disable {startup.Name} at startup", "startup.setEnabled",
                    new { id = startup.Id, enabled = false }, RiskTier.Low, NeedsAdmin(startup, req)));
                d.ResolvedProcess = first.Name;
                d.Follow("Which startup items should I disable?", "What starts with Windows?", "Is my PC healthy?");
                return;
            }

            // The usage, the role and the location are joined with " · " into a single paragraph.
            var explainParts = new List<string> { "Right now: " + used };
            if (role != null && killQuestion && !hostWindow) explainParts.Add("Role: " + Fmt.FirstSentence(role, 90).TrimEnd('.'));
            // A protected process running from outside the usual system and app folders gets a
            // scan suggestion next to its location.
            if (first.Path is { Length: > 0 } location) explainParts.Add("Location: " + ShortPath(location, 70) + (accepted && unsafePrimary ? " (unusual for a Windows component; worth a Defender scan)" : ""));
            d.P(string.Join(" · ", explainParts) + ".", 85);
            // Added when the user quotes a Task Manager figure or says the shown number is
            // different.
            if (tmClaim)
            {
                d.P($"About the number: I show private memory, what {shown} holds for itself, which is the figure in Task Manager's Memory column (Processes tab). The Details tab's Working set and PowerShell's WS add shared pages and cached files on top, so they run higher for the same process; the private figure is what closing it would give back.", 92, mustKeep: true);
            }
            // An unknown, ordinary process gets either the trusted note or the scan advice. The
            // uninstall tip is skipped when the summary already vouches for the process.
            if (unknown && cls && !suspicion)
            {
                d.P(trusted ? $"It looks legitimate: {ask}, not malware.{(cat ? "" : " If nobody in your home uses it, uninstall it from Settings, Apps, Installed apps rather than ending it here.")}"
                    : "I cannot vouch for it from here: no publisher and an unusual location. A Defender scan (Windows Security, Scan options) settles it.", 82, mustKeep: true);
            }
            else if (unknown && cls && suspicion && !trusted)
            {
                d.P("I cannot vouch for it from here: no publisher and an unusual location. A Defender scan (Windows Security, Scan options) settles it.", 82, mustKeep: true);
            }
            else if (suspicion && cls && trusted && !cat && !Regex.IsMatch(summary, @"\bnot (?:malware|a virus)\b", RegexOptions.IgnoreCase) && !unknown)
            {
                d.P($"It looks legitimate: {ask}.", 70);
            }
            // Knowledge advice is skipped for remote access. For editors it is also skipped when
            // it starts with "Save", since the editor lead already says that.
            if (entry?.Advice is { Length: > 0 } dev && !(ed && dev.StartsWith("Save", StringComparison.OrdinalIgnoreCase)) && !remote) d.P(dev, 50);
            if (remote) d.P("It is running because someone (possibly you) is connected to this PC remotely; it exits on its own when that session ends.", 72);

            // Kill questions already carry their verdict in the lead, so this line is only for
            // explanation questions. Its order of checks matches offLimits.
            if (!killQuestion) d.P(self ? "Verdict: **leave it running**; it is this app." : hostWindow ? "Verdict: **leave it running**; CydeLix's own window uses it, and so do other apps." : remote ? "Verdict: **leave it while anyone is connected**; ending it drops the remote session." : unsafePrimary ? (shell ? "Verdict: **leave it**; it is a command window, and something (maybe you) is typing in it." : "Verdict: **leave it running**; it is a Windows component or something CydeLix protects, and ending it can crash the session.") : ed ? "Verdict: **fine to close once saved**; ending it from here force-stops it and loses unsaved work, so use its own window." : "Verdict: **safe to close** when you are not using it" + (IsBrowser(first.Name) ? " (your open tabs close with it)" : "") + ".", 80);

            // Collects up to three other processes the user named, excluding the one being
            // explained. A short alias of six characters or fewer that appears inside the company
            // name, such as "abc" under "Abc Tools", is dropped, since it likely refers to the
            // publisher.
            var others = req.E.Processes
                .Where(p => p.Via is "exe" or "alias" or "live" or "live-fuzzy" or "phrase")
                .Where(p => p.Via != "alias" || p.Raw.Length > 6 || !(first.Company is { Length: > 0 } pc) || !pc.Contains(p.Raw, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(n => !Gaming.ProcessGuard.Normalize(n).Equals(name, StringComparison.OrdinalIgnoreCase)).Take(3).ToList();
            if (others.Count > 0)
            {
                var all = f.Processes ?? Array.Empty<FactProcess>();
                // Each extra name gets one sentence. It says either "not running", or its instance
                // count, summed memory, CPU and the first clause of its knowledge text.
                d.P("You also asked about: " + string.Join(" ", others.Select(n =>
                {
                    var on = Gaming.ProcessGuard.Normalize(n);
                    var pp = all.Where(p => Gaming.ProcessGuard.Normalize(p.Name).Equals(on, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (pp.Count == 0) return $"**{ExeName(n)}**: not running right now.";
                    var ek = ProcessKnowledge.Find(on);
                    return $"**{ExeName(pp[0].Name)}**: {(pp.Count > 1 ? $"{pp.Count} processes, " : "")}{Fmt.B(pp.Sum(p => p.MemoryBytes))} and {Fmt.Pct(pp.Sum(p => p.CpuPercent))} CPU" +
                           (ek?.What is { Length: > 0 } w ? "; " + Fmt.FirstClause(w, 160).TrimEnd('.') : "") + ".";
                })), 84, mustKeep: true);
            }

            // With a matched topic, the draft gets the topic's explanation, steps, warning signs
            // and source.
            if (wantTopic && topic != null)
            {
                d.Detail = true;
                d.P(topic.Explanation, 75);
                d.Steps(topic.Steps, 85);
                d.P("**When to worry:** " + topic.WhenToWorry, 70);
                d.Source("Support guide: " + topic.Title);
            }
            else if (wantTopic)
            {
                d.Detail = true;
                d.List(procs.Take(5).Select(p => $"pid {p.Pid} — {Fmt.Pct(p.CpuPercent)} CPU, {Fmt.B(p.MemoryBytes)} RAM, {Fmt.Rate(p.IoBytesPerSec)} disk" +
                                                 (p.StartedUtc is { } t ? $", started {Fmt.Ago(t, f.NowUtc)}" : "") +
                                                 (p.Threads > 0 ? $", {p.Threads} threads" : "")), 60, minItems: 1, heading: null, false);
                d.P(unsafePrimary
                    ? "That is everything I hold on it: what it is, what it costs right now and where it runs from. The Processes page shows its threads, handles and the services it hosts."
                    : "That is everything I hold on it: what it is, what it costs right now and where it runs from. The Processes page shows its threads, handles and start time live.", 50);
            }

            // Close chips are offered only for processes that may be ended, and only on a kill
            // question or for an ordinary process.
            if (!unsafePrimary && !remote && !hostWindow && !self && (killQuestion || cls))
            {
                // The largest instance by memory becomes the chip target. First() cannot fail here
                // because procs is non-empty in this branch.
                var chipTarget = procs.OrderByDescending(x => x.MemoryBytes).First();
                if (IsBrowser(chipTarget.Name) && procs.Count > 1)
                    d.P("Ending one browser process closes one tab or extension, not the browser; the button below closes the whole thing.", 55);
                // The full process list is passed when available, otherwise just the matches. A
                // combined memory label appears only for multiple instances.
                AddProcessChips(d, chipTarget, (IReadOnlyList<FactProcess>)f.Processes ?? procs, procs.Count > 1 ? Fmt.B(mem) : null, true);
                // A close question about ONE process should still surface obvious weight the user
                // didn't mention. The wording has to mean "close", or a neutral "what takes the most
                // memory other than X" sentence triggers a list nobody asked for.
                if (killQuestion && Regex.IsMatch(normalized, @"\bwhat (?:is|s) (?:safe|ok|okay) to (?:close|kill|end|stop|quit)\b|\bwhat (?:can|could|should) i (?:close|kill|end|stop|quit)\b|\bwhat (?:else|other|others)\b.*\b(?:close|kill|end|stop|quit)\b"))
                {
                    // Lists up to four other name groups of at least 100 MiB (104,857,600 bytes),
                    // largest first. Protected processes, VM hosts, the app itself and the asked
                    // process are left out.
                    var others2 = GroupByName(f.Processes ?? Array.Empty<FactProcess>())
                        .Where(g => !Protected(g.Biggest) && !IsVmHost(g.Name) && !IsSelf(g.Biggest)
                                    && !g.Name.Equals(first.Name, StringComparison.OrdinalIgnoreCase) && g.Memory >= 100 * 1024 * 1024)
                        .OrderByDescending(g => g.Memory).Take(4).ToList();
                    if (others2.Count > 0)
                    {
                        d.List(others2.Select(g => $"**{g.Name}**{(g.Count > 1 ? $" ({g.Count} processes)" : "")} — {Fmt.B(g.Memory)}{(IsEditor(g.Biggest) ? ", save your work first" : IsBrowser(g.Name) ? ", closes its tabs" : "")}"), 83, minItems: 1,
                               heading: "Also safe to close when you are not using them:", true);
                    }
                    // This reminder is added even when no other candidates qualified.
                    d.P("Leave anything marked as a Windows component; ending those gains nothing and can log you out.", 40);
                }
            }
        }
        else if (entry?.What != null)
        {
            // Nothing is running under this name, but the knowledge base describes it.
            d.Lead(killQuestion ? $"**{shown}** is not running right now. {entry.What}" : $"**{shown}** is not running at the moment. {entry.What}",
                $"{entry.What} ({shown} is not running right now.)");
            // With no live processes, unsafePrimary here can only come from the process guard or
            // the knowledge entry's Protected flag.
            d.P(vmHost ? "When it runs, do not end it from Task Manager: `wsl --shutdown` (or quitting Docker Desktop) releases its memory cleanly."
                       : unsafePrimary ? "When it runs, leave it: it is part of Windows and ending it causes more trouble than it saves."
                       : ProcessKnowledge.IsEditor(name) ? "When it is running, save your work and close it from its own window; a force-stop loses unsaved changes."
                       : "When it is running, closing it is fine; it stops until you open it again.", 70);
            if (entry.Advice is { Length: > 0 } edv) d.P(edv, 50);
            // With nothing live to list, a detailed ask only gets a pointer to the Processes page.
            if (wantTopic) { d.P("Since it is not running there is nothing live to show; the " + RouteLink("Processes page", "processes") + " lists it with its publisher, path and cost the moment it starts, and the Startup page shows whether it launches at sign-in.", 45); d.Detail = true; }
            if (wantTopic && topic != null) { d.P(topic.Explanation, 75); d.Steps(topic.Steps, 85); d.Detail = true; }
        }
        else
        {
            // This is the fallback when the name is neither running nor known.
            d.Lead($"**{shown}** is not running right now and I have no notes on it.",
                $"I don't recognise **{shown}**, and it is not in the live process list.");
            d.P("When it runs, the " + RouteLink("Processes page", "processes") + " shows its publisher, path and what it is doing; a publisher you recognise and a path under Program Files or Windows are good signs. A random name running from Temp or AppData\\Roaming deserves a Defender scan.", 70);
        }
        if (unsafePrimary || vmHost) d.Follow("What is using my CPU?", "What is using my memory?", "Is my PC healthy?");
        else d.Follow("Can I close " + (procs.FirstOrDefault()?.Name ?? name) + "?", "What is using my CPU?", "Is my PC healthy?");
    }
}
