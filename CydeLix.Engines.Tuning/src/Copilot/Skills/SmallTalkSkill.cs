/*
 * Answers casual chat intents such as thanks, acknowledgements, questions about the assistant,
 * jokes, goodbyes, memory questions, "how are you" and greetings, by filling a Draft with lead
 * alternatives, paragraphs, suggested follow-ups and sometimes an action. AnswerAsync reads the
 * normalized question, the optional chat context and, for "how are you", the live facts snapshot.
 * It then switches on the intent id, and inside some cases it uses ordered regex checks to pick a
 * sub-answer. A variant number made from the turn count and the question length rotates which
 * phrasing comes first, so a repeated question in a later turn gets a different opening.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CydeLix.Engines.Tuning.Copilot.Understanding;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

/// <summary>
/// Conversational niceties. Purely template driven by design, but the variants are chosen from the
/// turn number and the question's length, so the copilot does not greet with the exact same phrase every time.
/// </summary>
public sealed class SmallTalkSkill : SkillBase
{
    /// <summary>
    /// Matches by ordinal prefix, so every intent id beginning with "smalltalk." comes here,
    /// including ones with no case of their own; those fall through to the greeting in the default
    /// branch.
    /// </summary>
    public override bool Handles(string intentId) => intentId.StartsWith("smalltalk.", StringComparison.Ordinal);

    /// <summary>
    /// Rotated by the joke case. Two consecutive entries, wrapping at the end, are offered as lead
    /// alternatives.
    /// </summary>
    private static readonly string[] Jokes = new[]
    {
        "Why did the hard drive go to therapy? Too much fragmentation in its life.",
        "I asked my SSD how it was doing. It said fine, but I could tell it was wearing thin.",
        "A byte walks into a bar and orders a drink. The bartender asks, are you sure? The byte says, yes, I have plenty of room, I am mostly empty.",
        "Why are hard drives bad at keeping secrets? Everything they know ends up in the cache.",
    };

    /// <summary>
    /// Runs synchronously. Each case writes leads, paragraphs and follow-ups into one Draft, and
    /// every case ends with a break, so exactly one branch contributes.
    /// </summary>
    public override Task<Draft> AnswerAsync(SkillRequest req, CancellationToken ct)
    {
        var d = new Draft();
        // Later steps index these examples at 0, 1 and 2, so this relies on at least three entries
        // coming back for any page.
        var examples = AppHelpSkill.Examples(req.PageName);
        var q = req.Normalized();
        // For example, turn 2 and the question "thanks" (length 6) give variant 8. With a
        // four-item list, 8 % 4 = 0, so the leads are items 0, 1 and 2. A null context counts as
        // turn 0.
        int variant = (req.Context?.Turn ?? 0) + q.Length;      // deterministic per question, changes as the chat grows
        bool alreadyChecked = req.Context?.CheckupRan == true;
        // The howAreYou case turns this back on because its answer quotes live numbers.
        d.SuppressSources = true;             // small talk never cites the support guide

        switch (req.Ask.IntentId)
        {
            case "smalltalk.thanks":
            {
                // Lowercase patterns with the default case-sensitive Regex.IsMatch only match
                // lowercase text in q. A decline flagged earlier in the context counts even when
                // the current wording carries no such phrase.
                bool declining = req.Context?.LastDeclined == true
                    || Regex.IsMatch(q, @"\b(?:anyway|too much|never ?mind|another (?:day|time)|not today|give up|enough for (?:today|now)|leave it)\b");
                var lead = declining
                    ? new[] { "Take your time.", "No problem at all.", "Of course." }
                    : new[] { "You are welcome.", "Any time.", "Glad it helped.", "Happy to help." };
                // Offers three rotated alternatives starting at variant. With variant 8 and the
                // three-item declining list, that gives indices 2, 0 and 1.
                d.Lead(new[] { lead[variant % lead.Length], lead[(variant + 1) % lead.Length], lead[(variant + 2) % lead.Length] });

                // "another day" appears in both the decline and the defer pattern. Declining is
                // tested first below, so that phrase never reaches the pending-action message.
                bool deferring = Regex.IsMatch(q, @"\b(?:tomorrow|later|next time|another day|next week|tonight)\b");
                var pending = req.Context?.PrimaryAction;
                // Precedence is decline, then defer with a pending action, then the default reply.
                // A deferral with no pending action (null) gets the default reply.
                if (declining)
                {
                    d.P("Nothing on your PC has changed, and I will be here whenever you want to pick it up.", priority: 45);
                }
                else if (deferring && pending != null)
                {
                    d.P($"**{pending.Label}** will be here when you come back; nothing runs until you tap it.", priority: 45);
                }
                else
                {
                    d.P(alreadyChecked
                        ? "If anything else comes up, I am here."
                        : "If anything else comes up, I am here; the checkup is a good next step if you have not run one today.", priority: 40);
                }
                // When no checkup has run yet, "Run a checkup" takes the first follow-up slot in
                // place of the third example.
                d.Follow(alreadyChecked
                    ? new[] { examples[0], examples[1], examples[2] }
                    : new[] { "Run a checkup", examples[0], examples[1] });
                break;
            }
            case "smalltalk.ack":
            {
                var lead = new[] { "Got it.", "Noted.", "Right.", "Understood." };
                d.Lead(new[] { lead[variant % lead.Length], lead[(variant + 1) % lead.Length], lead[(variant + 2) % lead.Length] });
                d.P("Ask whenever you are ready for the next thing.", priority: 30);
                // Same rotation as the thanks case, over four acknowledgements. The third
                // follow-up becomes the checkup prompt only when none has run.
                d.Follow(new[] { examples[0], examples[1], alreadyChecked ? examples[2] : "Run a checkup" });
                break;
            }
            // Order of checks matters: internet, then version, then named assistants, then human
            // or bot, then a generic self-description. A question matching several, such as one
            // naming an assistant and asking about going online, gets the earliest one.
            case "smalltalk.whoAreYou":
            {
                // These intents also catch questions the user phrased slightly differently (the
                // classifier is permissive), so take the part ABOUT the copilot, not the who/what form.
                if (Regex.IsMatch(q, @"\b(?:connected to the internet|connect to the internet|online|use the internet|internet connection|go online)\b"))
                {
                    d.Lead(new[] { "**I do not need the internet to answer you.** I am software built into CydeLix, running on this PC.",
                                   "No internet needed on my side: I answer from CydeLix's own data on this PC." });
                    // mustKeep and priority 90 mark this paragraph as the one to preserve. The
                    // same text is repeated verbatim in the areYouAi case.
                    d.P("CydeLix makes one kind of network request: an update check against the CydeLix website (a small signed version file, no identifiers, no telemetry), and it downloads an update only when one exists. You can turn it off in Settings → Updates. Nothing about your PC is ever sent.", priority: 90, mustKeep: true);
                    d.Follow(new[] { "Are you sending my data anywhere?", "What can you do?", "Run a checkup" });
                    break;
                }
                // Reads the version of the assembly that contains CopilotService. When it is null,
                // the engine part is left out of both leads.
                var v = typeof(CopilotService).Assembly.GetName().Version;
                if (q.Contains("version") || q.Contains("build number") || q.Contains("which build"))
                {
                    d.Lead(new[]
                    {
                        $"I am the copilot built into CydeLix{(v is null ? "" : $" (engine {v.Major}.{v.Minor}.{v.Build})")}; the app's own version is on the {RouteLink("Settings page", "settings")} under About.",
                        $"Jalvarex, the assistant inside CydeLix{(v is null ? "" : $", engine {v.Major}.{v.Minor}.{v.Build}")}. The app version and update channel live in Settings, About.",
                    });
                    d.P("I run locally: a rule engine plus a built-in support guide, and optionally a local model you point me at.", priority: 60);
                    d.Follow(new[] { "What can you do?", "Are you sending my data anywhere?", "Run a checkup" });
                    break;
                }
                if (Regex.IsMatch(q, @"\b(?:chatgpt|gpt|claude|gemini|bard|openai|copilot|bing|siri|alexa)\b"))
                {
                    d.Lead(new[] { "**No, I am not ChatGPT** or any other cloud model: I am Jalvarex, the assistant built into CydeLix, and I run entirely on this PC.",
                                   "Not ChatGPT: I am Jalvarex, software inside CydeLix, with no cloud behind me." });
                    d.P("Out of the box I am a rule engine over the app's own scans and live monitor plus a built-in support guide; a local model (Ollama or LM Studio) can write the words if you connect one. Either way the answer is made on this PC.", priority: 60);
                    d.Follow(new[] { "What can you do?", "Are you sending my data anywhere?", "Run a checkup" });
                    break;
                }
                if (Regex.IsMatch(q, @"\b(?:human|person|real|alive|bot|robot)\b"))
                {
                    // True for "are you a bot" but false for "are you a real bot", because a
                    // human, person or real word sends it to the "not a person" wording.
                    bool botQuestion = Regex.IsMatch(q, @"\b(?:bot|robot)\b") && !Regex.IsMatch(q, @"\b(?:human|person|real)\b");
                    d.Lead(new[] { botQuestion ? "**Yes, in the sense that I am software**: I am Jalvarex, the assistant built into CydeLix, not a person and not a cloud service."
                                               : "**No, I am not a person.** I am Jalvarex, software built into CydeLix; there is no one typing on the other end.",
                                   "I am software, not a person: Jalvarex, the assistant inside CydeLix." });
                    d.P("I read this PC's live monitor, scans and history, explain what I see in plain words, and offer actions you confirm.", priority: 60);
                    d.Follow(new[] { "What can you do?", "Are you sending my data anywhere?", "Run a checkup" });
                    break;
                }
                d.Lead(new[]
                {
                    "I am Jalvarex, the assistant built into CydeLix.",
                    "Jalvarex here, the copilot inside CydeLix.",
                });
                d.P("I read this PC's live monitor, scans and history, explain what I see in plain words, and offer actions you confirm. I run locally: a rule engine plus a built-in support guide, and optionally a local model you point me at.", priority: 70);
                d.Follow(new[] { "What can you do?", "Are you sending my data anywhere?", "Run a checkup" });
                break;
            }
            case "smalltalk.areYouAi":
            {
                // Same internet check and text as in whoAreYou, so an AI question about being
                // online gets the network answer first.
                if (Regex.IsMatch(q, @"\b(?:connected to the internet|connect to the internet|online|use the internet|internet connection|go online)\b"))
                {
                    d.Lead(new[] { "**I do not need the internet to answer you.** I am software built into CydeLix, running on this PC.",
                                   "No internet needed on my side: I answer from CydeLix's own data on this PC." });
                    d.P("CydeLix makes one kind of network request: an update check against the CydeLix website (a small signed version file, no identifiers, no telemetry), and it downloads an update only when one exists. You can turn it off in Settings → Updates. Nothing about your PC is ever sent.", priority: 90, mustKeep: true);
                    d.Follow(new[] { "Are you sending my data anywhere?", "What can you do?", "Run a checkup" });
                    break;
                }
                // Unlike whoAreYou, this pattern matches "real person" but not "real" alone.
                // Questions that also name a model or a named assistant skip this branch so the
                // next checks can answer them.
                if (Regex.IsMatch(q, @"\b(?:human|person|real person|alive|living|conscious|sentient)\b")
                    && !Regex.IsMatch(q, @"\b(?:llm|language model|chatgpt|gpt|claude|gemini)\b"))
                {
                    d.Lead(new[] { "**No, I am not a person.** I am Jalvarex, a helper built into CydeLix: I read this PC's own numbers and explain them in plain words.",
                                   "I am software, not a person: Jalvarex, the helper inside CydeLix." });
                    d.P("I never guess numbers; everything I say comes from this PC's scans and live monitor.", priority: 60);
                    d.Follow(new[] { "What can you do?", "Are you sending my data anywhere?", "Run a checkup" });
                    break;
                }

                // Checked before the generic AI pattern. Because of that, "is this gpt or some
                // other ai" gets the named-model reply, not the "Partly" reply.
                if (Regex.IsMatch(q, @"\b(?:chatgpt|gpt|claude|gemini|bard|openai|bing)\b"))
                {
                    d.Lead(new[] { "**No, I am not ChatGPT** or any cloud model: I am Jalvarex, a rule engine inside CydeLix, running entirely on this PC.",
                                   "Not ChatGPT: everything I say comes from this PC's own data." });
                    d.P("If you connect a local model (Ollama or LM Studio), it writes the words while the facts and actions still come from the app.", priority: 60);
                    d.Follow(new[] { "What can you do?", "How do I use a local model?", "Run a checkup" });
                    break;
                }
                // This branch writes everything into its leads and adds no paragraph.
                if (Regex.IsMatch(q, @"\b(?:llm|language model|model|ai|artificial|neural|machine learning)\b"))
                {
                    d.Lead(new[] { "**Partly.** Out of the box I am a rule engine, not a language model: I answer from CydeLix's own scans, live monitor and a built-in support guide, so I never guess numbers. If you connect a local model (Ollama or LM Studio), it writes the words while the facts and actions still come from the app.",
                                   "Half and half: a rule engine over this PC's data by default, with an optional local model for the wording." });
                    d.Follow(new[] { "What can you do?", "Are you sending my data anywhere?", "How do I use a local model?" });
                    break;
                }
                // Fallback for AI questions that matched none of the patterns above.
                d.Lead(new[] { "**Yes, in the sense that I am software**: a local assistant built into CydeLix, not a person and not a cloud service.",
                               "I am software running on this PC, not a person and not a cloud service." });
                d.P("Out of the box I use a rule engine over CydeLix's own data and a built-in support guide, so I never guess numbers. If you connect a local model (Ollama or LM Studio), it writes the words while the facts and actions still come from the app.", priority: 70);
                d.Follow(new[] { "What can you do?", "Are you sending my data anywhere?", "How do I use a local model?" });
                break;
            }
            case "smalltalk.joke":
            {
                // With four jokes and variant 8, i is 0, so jokes 0 and 1 are offered. Variant 11
                // gives joke 3 and wraps to joke 0.
                int i = variant % Jokes.Length;
                d.Lead(new[] { Jokes[i], Jokes[(i + 1) % Jokes.Length] });
                d.P("Back to business whenever you like.", priority: 30);
                d.Follow(new[] { "Tell me another one", "Run a checkup", examples[0] });
                break;
            }
            case "smalltalk.bye":
            {
                // There is no trailing word boundary, so forms like "thanked" or "thankful" also
                // count as thanks. Only the first lead alternative changes with it.
                bool thanked = Regex.IsMatch(q, @"\b(?:thank|thanks|thx|cheers|appreciate)");
                d.Lead(new[]
                {
                    thanked ? "You are welcome. Nothing was changed today unless you pressed a button and confirmed it, and this chat stays here if you want to pick it up later." : "Bye for now. This chat stays here if you want to pick it up later.",
                    "See you; the conversation is saved locally in case you come back to it.",
                });
                d.Follow(new[] { "Run a checkup", examples[0] });
                break;
            }
            case "smalltalk.memory":
            {
                // Holds at most three items: drive, process and topic. The Take(3) below therefore
                // never drops any of them.
                var remembered = new System.Collections.Generic.List<string>();
                if (req.Context?.LastDrive != null) remembered.Add($"the {req.Context.LastDrive}: drive");
                if (req.Context?.LastProcess != null) remembered.Add(req.Context.LastProcess);
                if (req.Context?.LastIntentId != null)
                {
                    var topic = Intents.Find(req.Context.LastIntentId);
                    // An intent id that Intents.Find cannot resolve is skipped silently, so the
                    // topic just does not appear in the list.
                    if (topic != null) remembered.Add($"your last topic ({topic.ClarifyLabel.ToLowerInvariant()})");
                }
                // These are plain substring checks, so words that merely contain them also count.
                // For example, "unclear" contains "clear".
                bool isForget = q.Contains("forget") || q.Contains("clear") || q.Contains("delete") || q.Contains("erase") || q.Contains("wipe");
                // A learning or profile question replaces the usual lead, but the forget paragraph
                // below can still be added alongside it.
                if (q.Contains("learn") || q.Contains("profile") || q.Contains("train"))
                {
                    d.Lead(new[]
                    {
                        "No. I do not learn from your questions or build a profile of you; within one chat I only keep the last drive, process and topic in mind so follow-ups make sense.",
                        "Nothing is learned or trained on: I only hold the thread of this chat (last drive, process and topic) so \"it\" and \"that one\" work.",
                    });
                }
                else
                {
                    // Variant is at most 1 only for turn 0 or 1 with a question of zero or one
                    // character, combined. In practice, almost every question gets the version
                    // that lists what is currently remembered, or "nothing specific yet" when the
                    // list is empty.
                    d.Lead(new[]
                    {
                        variant > 1
                            ? $"Yes, within this chat: I keep the last drive, process and topic in mind so \"it\" and \"that one\" make sense; right now that is {(remembered.Count > 0 ? string.Join(", ", remembered.Take(3)) : "nothing specific yet")}."
                            : "Within a chat, yes: I keep the last drive, process and topic in mind so \"it\" and \"that one\" make sense.",
                        "I remember the thread of this conversation, not you as a person: the last drive, process and topic, so follow-up questions work.",
                    });
                }
                d.P("Chats are saved on this PC only (Settings, Remember chats, on by default) and can be deleted one by one or all at once; nothing is learned about you and nothing is shared between PCs or sent anywhere.", priority: 60);
                if (isForget) d.P($"To forget this conversation, delete it from the sessions list on the {RouteLink("Copilot page", "copilot")}, or use Clear all chats in the copilot settings drawer.", priority: 65);
                d.Follow(new[] { "Are you sending my data anywhere?", "What can you do?", "Run a checkup" });
                break;
            }
            case "smalltalk.howAreYou":
            {
                // Answer like a person: state how things are going on the PC, note anything that
                // needs attention, and only then ask whether the user needs something.
                var snap = req.Facts.Snapshot;
                var issues = new System.Collections.Generic.List<string>();
                var mem = snap?.Memory;
                // The TotalBytes > 0 guard avoids dividing by zero. For example, 14 GB used of 16
                // GB is 87.5%, which is above 85 and so counts as an issue.
                if (mem is not null && mem.TotalBytes > 0 && 100.0 * mem.UsedBytes / mem.TotalBytes > 85) issues.Add($"memory at {Fmt.Pct(100.0 * mem.UsedBytes / mem.TotalBytes)}");
                // Only the hottest sensor is considered. A missing temps array is treated as
                // empty, leaving hot null and reporting no temperature issue.
                var hot = (snap?.Temps ?? Array.Empty<FactTemp>()).OrderByDescending(t => t.Celsius).FirstOrDefault();
                if (hot is not null && hot.Celsius >= 85) issues.Add($"the {hot.Sensor} at {Fmt.Temp(hot.Celsius)}");
                // The property pattern both checks for a non-null CPU reading above 85 percent and
                // binds it to c for the message.
                if (snap?.Cpu is { TotalPercent: > 85 } c) issues.Add($"CPU at {Fmt.Pct(c.TotalPercent)}");
                var sys = req.Facts.SystemDrive;
                // Flags the system drive when less than 8% is free. For example, 30 GB free of 500
                // GB is 6%, which is reported with its letter and the free size.
                if (sys is not null && sys.TotalBytes > 0 && 100.0 * sys.FreeBytes / sys.TotalBytes < 8) issues.Add($"{sys.Letter}: down to {Fmt.B(sys.FreeBytes)} free");

                d.SuppressSources = false;
                if (issues.Count > 0)
                {
                    d.Lead(new[]
                    {
                        $"Doing fine, the PC less so: {SafetySkill.JoinAnd(issues)}. Want the checkup?",
                        $"I am fine; the PC has {Fmt.Count(issues.Count, "thing")} I would look at: {SafetySkill.JoinAnd(issues)}.",
                    });
                }
                else
                {
                    // Without a CPU reading the lead stays generic. Memory is added to the CPU
                    // figure only when its total is known and positive.
                    d.Lead(new[]
                    {
                        snap?.Cpu is null ? "Doing well. Ready when you are."
                                          : $"Doing well, and so is the PC from where I sit: CPU at {Fmt.Pct(snap.Cpu.TotalPercent)}"
                                            + (mem is not null && mem.TotalBytes > 0 ? $", memory {Fmt.Pct(100.0 * mem.UsedBytes / mem.TotalBytes)} used" : "") + ".",
                        "All good on my side. What can I look at for you?",
                    });
                }
                // The checkup action is attached only when something was flagged. The follow-up
                // suggestion is offered either way.
                if (issues.Count > 0) d.Action("Run a checkup", "copilot.checkup");
                d.Follow(new[] { "Run a checkup", examples[0], examples[1] });
                break;
            }
            default:
            {
                // Only the fourth greeting depends on the turn: it says "Hello again" once the
                // turn is above zero.
                var greetings = new[]
                {
                    "Hello. Ask me anything about this PC: space, speed, what is safe to clean, or what a process does.",
                    "Hi there. I can explain what is going on with this PC and hand you one-click fixes.",
                    "Hey. What would you like to know about this PC?",
                    (req.Context?.Turn ?? 0) > 0 ? "Hello again. Space, speed, startup, safety: pick one and I will look." : "Hello. Space, speed, startup, safety: pick one and I will look.",
                };
                // Rotation works as in the thanks case, over four greetings. For example, variant
                // 5 picks greetings 1, 2 and 3.
                d.Lead(new[] { greetings[variant % greetings.Length], greetings[(variant + 1) % greetings.Length], greetings[(variant + 2) % greetings.Length] });
                // The checkup action is added only when the context does not report a completed
                // checkup; a null context counts as not checked.
                if (!alreadyChecked) d.Action("Run a checkup", "copilot.checkup");
                d.Follow(new[] { examples[0], examples[1], examples[2] });
                break;
            }
        }
        // Nothing here is awaited, so the finished draft is wrapped in an already-completed task.
        return Task.FromResult(d);
    }
}
