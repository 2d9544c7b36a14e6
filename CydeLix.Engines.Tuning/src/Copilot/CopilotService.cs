using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Tuning.Copilot.Skills;
using CydeLix.Engines.Tuning.Copilot.Understanding;

namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>
/// Orchestrates one turn of the copilot: understand → collect facts → compose → (optionally) let
/// the local model reword it → stream → persist.
///
/// Every answer is grounded in data this PC actually has: the machine snapshot, running processes,
/// storage space, RAM, startup, the cleaner, duplicates, thermals. Nothing is generated from thin air.
/// </summary>
public sealed class CopilotService : IDisposable
{
    private readonly AppServices _services;
    private readonly CopilotSettingsStore _settings;
    private readonly FactsCollector _facts;
    private readonly LocalLlmClient _llm;
    private readonly SessionStore _sessions;
    private readonly NoticeStore _notices;

    /// <summary>
    /// The language pipeline that turns a question into asks: intents, entities and runner-up candidates.
    /// </summary>
    private readonly Understander _understander;
    private readonly Composer _composer;
    /// <summary>The ordered skill chain (specialists first, the fallback last).</summary>
    private readonly IReadOnlyList<SkillBase> _skills;
    private readonly Func<int, CancellationToken, Task> _delay;
    private readonly Func<DateTime> _clock;

    private readonly ConcurrentDictionary<string, InFlight> _inFlight = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, SessionContext> _contexts = new(StringComparer.Ordinal);

    /// <summary>
    /// What the understander made of each question, keyed by the answer's message id. It lets
    /// diagnostics show what Jalvarex understood next to an answer after the fact. The store is
    /// cleared once it holds more than 200 entries, and an unknown id simply gets nothing.
    /// </summary>
    private readonly ConcurrentDictionary<string, Understood> _understood = new(StringComparer.Ordinal);

    /// <summary>Suggestions the service offers that are safe to run with no confirmation at all.</summary>
    public static readonly HashSet<string> ReadOnlyMethods = new(StringComparer.Ordinal)
    {
        "cleaner.analyze",
        "storage.scan",
        "duplicates.scan",
        "recommendations.refresh",
        "gaming.detectGames",
        "copilot.checkup",
    };

    public CopilotService(
        AppServices services,
        FactsCollector facts,
        LocalLlmClient? llm = null,
        Func<int, CancellationToken, Task>? streamDelay = null,
        Func<DateTime>? clock = null)
    {
        _services = services;
        _facts = facts;
        _settings = new CopilotSettingsStore(services.Paths.Root);
        _llm = llm ?? new LocalLlmClient(null);
        _delay = streamDelay!;
        _clock = clock ?? (static () => DateTime.UtcNow);
        _sessions = new SessionStore(
            services.Paths.Root,
            persist: () => _settings.Current.RememberSessions,
            clock: _clock);
        _notices = new NoticeStore(services.Paths.Root, _clock);
        _understander = new Understander(new Lexicon(), null);
        _composer = new Composer(m => services.Router.Has(m));
        // Order matters: the first handler whose Handles(...) names the resolved intent answers,
        // and the last one (the fallback) answers whatever is left, so keep it last.
        _skills =
        [
            new StorageSkill(),
            new CleanerSkill(),
            new DuplicatesSkill(),
            new PerformanceSkill(),
            new WaveMemorySkill(),
            new MemorySkill(),
            new WaveDriversSkill(),
            new DriversSkill(),
            new ThermalSkill(),
            // AppState and Startup sit before the topic skills so "is Steam running?" and
            // "what starts when Windows boots?" are answered from live state.
            new AppStateSkill(),
            new StartupSkill(),
            new GamingSkill(),
            new SafetySkill(),
            new AppHelpSkill(),
            new CheckupSkill(),
            new KnowledgeSkill(),
            new SmallTalkSkill(),
            new MetaSkill(),
            new ClarifySkill(),
            new FallbackSkill(),
        ];
    }

    public CopilotSettingsStore Settings => _settings;
    public SessionStore Sessions => _sessions;
    public NoticeStore Notices => _notices;

    /// <summary>
    /// The understander the live copilot runs on, exposed so tests and diagnostics can understand
    /// a question exactly the way the copilot does.
    /// </summary>
    public Understander Understander => _understander;

    /// <summary>The live state the copilot reads first-hand (memory, startup, drivers, active scans).</summary>
    public FactsCollector Facts => _facts;

    /// <summary>Questions whose stream has not finished yet (the settings screen shows how many).</summary>
    public int InFlightCount => _inFlight.Count;

    /// <summary>What Jalvarex understood when it answered this message, or null once the bounded store has let go.</summary>
    public Understood? UnderstoodFor(string messageId) =>
        _understood.TryGetValue(messageId, out var u) ? u : null;

    public async Task<CopilotSettings> GetSettingsAsync(CancellationToken ct)
    {
        var s = _settings.Current;
        var detected = await _llm.DetectAsync(s.LocalEndpoint, ct).ConfigureAwait(false);
        // Ready only when enabled, the model option is on, an endpoint is set, and that endpoint
        // was detected (compared without regard to case). An enabled but undetected endpoint
        // reports Offline.
        var status = !s.Enabled || !s.UseLocalLlm || string.IsNullOrWhiteSpace(s.LocalEndpoint)
            ? CopilotStatus.Disabled
            : detected.Any(d => d.Endpoint.Equals(s.LocalEndpoint, StringComparison.OrdinalIgnoreCase))
                ? CopilotStatus.Ready
                : CopilotStatus.Offline;

        return s with { Status = status, Detected = detected };
    }

    public async Task<CopilotSettings> SetSettingsAsync(CopilotSettingsPatch patch, CancellationToken ct)
    {
        if (patch is null) throw RpcException.InvalidParams("Nothing to change.");
        var before = _settings.Current;

        var after = _settings.Apply(patch);
        // Turning remembering off removes saved chats from disk. Turning it on writes the
        // in-memory chats out. An unchanged setting does neither.
        if (before.RememberSessions && !after.RememberSessions) _sessions.Unpersist();
        else if (!before.RememberSessions && after.RememberSessions) _sessions.Flush();

        _services.Audit.Append(
            action: "copilot.settings.set",
            target: null,
            outcome: AuditOutcome.Success,
            bytes: null,
            detail: $"enabled {before.Enabled}→{after.Enabled}, localLlm {before.UseLocalLlm}→{after.UseLocalLlm}, endpoint {after.LocalEndpoint ?? "none"}, model {after.Model ?? "default"}, streaming {after.Streaming}, remember {after.RememberSessions}");

        return await GetSettingsAsync(ct).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<DetectedLlm>> DetectAsync(CancellationToken ct) =>
        _llm.DetectAsync(_settings.Current.LocalEndpoint, ct);

    public IReadOnlyList<CopilotSession> ListSessions() => _sessions.List();

    public CopilotSessionGetResult GetSession(CopilotIdRequest? p)
    {
        if (p is null || string.IsNullOrWhiteSpace(p.Id)) throw RpcException.InvalidParams("A chat id is required.");
        return _sessions.Get(p.Id) ?? throw RpcException.NotFound("Chat " + p.Id);
    }

    public CopilotSession NewSession(CopilotNewSessionRequest? p)
    {
        return _sessions.Create(p?.Title);
    }

    public void DeleteSession(CopilotIdRequest? p)
    {
        if (p is null || string.IsNullOrWhiteSpace(p.Id)) throw RpcException.InvalidParams("A chat id is required.");
        // The running answer is stopped and its context dropped before the chat is removed, so no
        // stream writes into a deleted chat.
        StopCore(p.Id);
        _contexts.TryRemove(p.Id, out var _);
        if (!_sessions.Delete(p.Id)) throw RpcException.NotFound("Chat " + p.Id);
    }

    public CopilotSession RenameSession(CopilotRenameRequest? p)
    {
        if (p is null || string.IsNullOrWhiteSpace(p.Id)) throw RpcException.InvalidParams("A chat id is required.");
        if (string.IsNullOrWhiteSpace(p.Title)) throw RpcException.InvalidParams("A title is required.");
        return _sessions.Rename(p.Id, p.Title);
    }

    public void Feedback(CopilotFeedbackRequest? p)
    {
        if (p is null || string.IsNullOrWhiteSpace(p.MessageId)) throw RpcException.InvalidParams("A message id is required.");
        // Feedback is stored on the message itself.
        if (_sessions.Update(p.MessageId, m => m with { Feedback = p.Feedback }) is null)
            throw RpcException.NotFound("Message " + p.MessageId);
    }

    /// <summary>Accepts a notice from anywhere in the app: a background watcher, a screen, or another RPC method.</summary>
    public CopilotNotice PostNotice(CopilotPostNoticeRequest request)
    {
        var notice = _notices.Post(request, out var changed);
        if (changed) _services.Router.Emit("copilot.notice", notice);
        return notice;
    }

    public CopilotNoticeList ListNotices() => _notices.List();

    public CopilotNoticeList MarkNoticesRead(CopilotNoticeIdsRequest request)
    {
        _notices.MarkRead(request);
        return _notices.List();
    }

    public CopilotNoticeList DismissNotices(CopilotNoticeIdsRequest request)
    {
        _notices.Dismiss(request);
        return _notices.List();
    }

    /// <summary>
    /// Suggestion chips for the question box, never a dead end.
    ///
    /// Three things decide what this returns, in order:
    /// 1. In a chat that already has answers: the follow-ups of the last answer.
    /// 2. What the live monitor shows right now: the busiest process, memory running high.
    /// 3. Examples for the current page, and always "Run a checkup".
    /// </summary>
    public CopilotSuggestions Suggestions(CopilotSuggestionsRequest? p)
    {
        var page = p?.Page;
        var phrases = new List<string>();
        string? why = null;

        // 1. Follow-ups from the last answer in this chat.
        var sessionId = p?.SessionId;
        // Follow-ups are used only after this service has answered at least once in the chat. A
        // chat loaded from disk with no context yet skips this step.
        if (sessionId is { Length: > 0 } && _contexts.TryGetValue(sessionId, out var ctx) && ctx.Turn > 0)
        {
            var recent = _sessions.Recent(sessionId, 2);
            var last = recent.LastOrDefault(m => m.Role == CopilotRole.Assistant);
            if (last?.FollowUps is { Count: > 0 } fus)
            {
                phrases.AddRange(fus);
                why = "Following up on this chat";
            }
        }

        // 2. What is busy right now.
        var snapshot = _facts.Peek<FactSnapshot>("monitor.snapshot");
        var processes = _facts.Peek<FactProcess[]>("monitor.processes", new { sort = "cpu", limit = 60, includeSystem = false });
        // A busy process must be above 10% CPU. Only the busiest one becomes a chip.
        var hog = processes?.OrderByDescending(x => x.CpuPercent).FirstOrDefault(x => x.CpuPercent > 10);
        if (hog is not null && phrases.Count < 3)
        {
            phrases.Add("What is " + hog.Name + " doing?");
            why ??= hog.Name + " is busy right now";
        }

        // memory is running high
        var mem = snapshot?.Memory;
        // Memory counts as high above 88% used. For example 7.2 GB used of 8 GB is 90%. A zero
        // total is skipped to avoid dividing by zero.
        if (mem is not null && mem.TotalBytes > 0 && 100.0 * mem.UsedBytes / mem.TotalBytes > 88 && phrases.Count < 4)
        {
            phrases.Add("What is eating my RAM?");
            why ??= "Memory is running high";
        }

        // 3. Page examples and the checkup, so the list is never empty.
        foreach (var e in AppHelpSkill.Examples(page))
        {
            // Page examples stop at five phrases, then "Run a checkup" is added if missing, and
            // the list is cut to six.
            if (phrases.Count >= 5) break;
            if (!phrases.Contains(e))
            {
                phrases.Add(e);
            }
        }
        if (!phrases.Contains("Run a checkup"))
        {
            phrases.Add("Run a checkup");
        }

        why ??= page is { Length: > 0 } ? $"Based on the {page} page" : "Good places to start";
        return new CopilotSuggestions(phrases.Take(6).ToList(), why);
    }

    public Task<CopilotAskHandle> AskAsync(CopilotAskRequest request, CancellationToken ct)
    {
        if (!_settings.Current.Enabled)
        {
            throw RpcException.Unsupported("Jalvarex is turned off. Enable it under Settings → Copilot to ask questions.");
        }

        var q = (request?.Question ?? "").Trim();
        if (q.Length == 0)
        {
            throw RpcException.InvalidParams("Ask a question, for example \"why is my C: drive filling up?\".");
        }
        
        // Long questions are silently cut to 2000 chars rather than refused.
        if (q.Length > 2000)
        {
            q = q[..2000];
        }

        return Task.FromResult(Start(request?.SessionId, q, request?.Context, isCheckup: false));
    }

    /// <summary>Runs the read-only checkup as a question in a chat.</summary>
    public Task<CopilotAskHandle> CheckupAsync(CopilotSessionRef? request, CancellationToken ct)
    {
        if (!_settings.Current.Enabled)
        {
            throw RpcException.Unsupported("Jalvarex is turned off. Enable it under Settings → Copilot to run a checkup.");
        }

        return Task.FromResult(Start(request?.SessionId, "Run a checkup", context: null, isCheckup: true));
    }

    private CopilotAskHandle Start(string? sessionId, string question, CopilotContext? context, bool isCheckup)
    {
        if (sessionId is { Length: > 0 } && !_sessions.Exists(sessionId))
        {
            throw RpcException.NotFound("Chat " + sessionId);
        }
        // No chat id: this question starts a new chat.
        var session = sessionId is { Length: > 0 } ? _sessions.Get(sessionId)!.Session : _sessions.Create(null);

        var now = _clock();
        var userMsg = new CopilotMessage
        {
            Id = "msg-" + Guid.NewGuid().ToString("N")[..12],
            SessionId = session.Id,
            Role = CopilotRole.User,
            Content = question,
            CreatedUtc = now,
        };

        var assistantId = "msg-" + Guid.NewGuid().ToString("N")[..12];
        // Linked to app shutdown so every turn also stops when the host shuts down. Stop cancels
        // only this chat's source.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_services.Shutdown);
        var inFlight = new InFlight { MessageId = assistantId, Cts = cts };
        // One question per chat at a time. TryAdd is the gate, so two asks racing on the same chat
        // cannot both start. The loser disposes its own token source because nothing else will.
        if (!_inFlight.TryAdd(session.Id, inFlight))
        {
            cts.Dispose();
            throw RpcException.Busy("Jalvarex is still answering in this chat. Stop it or wait a moment.");
        }

        // The user message is saved only after the slot is claimed, so a Busy refusal leaves no
        // orphan question in the chat.
        _sessions.Append(userMsg);
        // Task is assigned after the entry is visible in _inFlight. Until then StopCore and
        // WaitAsync see Task.CompletedTask, the InFlight default, and do not wait.
        inFlight.Task = Task.Run(() => ProduceAsync(session.Id, assistantId, question, context, isCheckup, cts.Token));
        return new CopilotAskHandle(session.Id, assistantId);
    }

    public async Task StopAsync(CopilotSessionRef? request, CancellationToken ct)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.SessionId))
        {
            throw RpcException.InvalidParams("A chat id is required.");
        }

        var pending = StopCore(request.SessionId);
        if (pending is not null)
        {
            // Waits at most 2 seconds for the turn to save its partial answer. A timeout or a
            // cancel is swallowed, because the stop was already requested.
            try { await pending.WaitAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); }
            catch (Exception)
            {
                /* already stopped */
            }
        }
    }

    private Task? StopCore(string sessionId)
    {
        if (!_inFlight.TryGetValue(sessionId, out var inFlight)) return null;
        // The source may already be disposed by a finishing turn, and that is ignored.
        try { inFlight.Cts.Cancel(); } catch { /* already disposed */ }
        return inFlight.Task;
    }

    /// <summary>Waits until a question's answer has been finished and saved. For the host and tests.</summary>
    public async Task WaitAsync(string sessionId, TimeSpan timeout)
    {
        if (_inFlight.TryGetValue(sessionId, out var inFlight))
        {
            // A timeout only ends the wait. The answer keeps running.
            try { await inFlight.Task.WaitAsync(timeout).ConfigureAwait(false); }
            catch (TimeoutException)
            {
                /* the host logs slow handlers */
            }
        }
    }

    private SessionContext ContextFor(string sessionId) =>
        _contexts.GetOrAdd(sessionId, static id => new SessionContext(id));

    /// <summary>
    /// Produces the answer for one question, off the RPC dispatcher thread, and streams it to the session.
    /// </summary>
    private async Task ProduceAsync(
        string sessionId,
        string messageId,
        string question,
        CopilotContext? context,
        bool isCheckup,
        CancellationToken ct)
    {
        var router = _services.Router;
        var emitted = new StringBuilder();
        var ctx = ContextFor(sessionId);
        var settings = _settings.Current;

        CopilotMessage? final = null;
        try
        {
            // A checkup is a fixed question; everything else goes through the understander.
            var understood = isCheckup
                ? new Understood(
                    [
                        new Ask
                        {
                            IntentId = "checkup.run",
                            Intent = Intents.Find("checkup.run"),
                            Entities = new Entities(),
                            Text = question,
                            Normalized = "run a checkup",
                            Confidence = 1,
                            Margin = 1,
                        },
                    ],
                    "run a checkup",
                    "run a checkup")
                : _understander.Understand(question, ctx);

            var asks = understood.Asks.ToList();

            // These asks are the ones a process name could change: fallback, clarify, and the two
            // process-specific performance intents.
            static bool RewritesFacts(Ask a) =>
                a.IsFallback || a.IntentId == "clarify" ||
                (a.Intent?.Family == "performance" && a.IntentId is "perf.explainProcess" or "perf.killSafe");
            // Process questions need the names of what is running. When none are known yet, read the
            // process list once and understand the question again with those names.
            if (_facts.LiveProcessNames.Count == 0 &&
                !asks.Any(a => a.Entities.Processes.Count > 0) &&
                asks.Any(RewritesFacts))
            {
                try
                {
                    await _facts.CollectAsync(new FactRequest(FactNeeds.Processes, null, null, null, null, null), ct).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    /* answered without live process names */
                }

                if (_facts.LiveProcessNames.Count > 0)
                {
                    _understander.Lexicon.SetLiveProcesses(_facts.LiveProcessNames);
                    var refined = _understander.Understand(question, ctx);
                    if (refined.Asks.Any(a => a.Entities.Processes.Count > 0))
                    {
                        understood = refined;
                        asks = understood.Asks.ToList();
                    }
                }
            }
            // The understood store is bounded by clearing it whole once it exceeds 200. So
            // UnderstoodFor can return null even for a recent answer right after a clear.
            if (_understood.Count > 200) _understood.Clear();

            // The same complaint about the topic just answered asks for more depth, not the same answer.
            var pre = understood.Pre;
            // A repeated complaint about the topic answered last turn is turned into a deeper ask.
            // It becomes Why when the corrected text starts with "why" after optional fillers,
            // such as "ok, hmm why". Otherwise it becomes More, and both want detail.
            if (pre is { Complaint: true } && asks.Count == 1 && asks[0].IntentId == ctx.LastIntentId &&
                asks[0].Mode == AskMode.Normal && !asks[0].IsFallback && !asks[0].IsClarify && !asks[0].IsYesNo &&
                asks[0].Intent?.Family is "storage" or "performance" or "cleaner" or "startup" or "gaming" or "duplicates")
            {
                asks[0] = asks[0] with
                {
                    Mode = Regex.IsMatch(understood.Corrected, @"^\s*(?:(?:but|and|so|ok|okay|hmm|um|uh|wait|jalvarex|hey)[,\s]+)*why\b")
                        ? AskMode.Why
                        : AskMode.More,
                    WantsDetail = true,
                };
            }

            // Resolve follow-ups against the last turn: "tell me more", "the second one", "yes".
            string? pressLabel = null;
            for (var i = 0; i < asks.Count; i++)
            {
                var ask = asks[i];
                // "meta.more" is answered as the last intent again. It is skipped when there was
                // no last intent, and then it falls through to its own skill.
                if (ask.IntentId == "meta.more" && ctx.LastIntentId is { } lastIntent && Intents.Find(lastIntent) is { } lastDef)
                {
                    var mode = ask.Mode == AskMode.Normal ? AskMode.More : ask.Mode;
                    var wantsDetail = mode == AskMode.More || ctx.LastMode is AskMode.More or AskMode.Why;
                    var entities = ctx.LastEntities ?? new Entities();
                    var intent = lastDef;
                    if (ask.Entities.Ordinal is int ordinal && ctx.LastListItems.Count > 0)
                    {
                        // An ordinal of -1 means the last item, so "the last one" of 5 items gives
                        // index 4. Otherwise ordinals are 1-based, so "the second one" gives index
                        // 1. An ordinal out of range keeps the last intent and entities.
                        var index = ordinal == -1 ? ctx.LastListItems.Count - 1 : ordinal - 1;
                        if (index >= 0 && index < ctx.LastListItems.Count)
                        {
                            var item = ctx.LastListItems[index];
                            if (lastIntent == "checkup.run" && CheckupSkill.IntentFor(item) is { } itemIntentId && Intents.Find(itemIntentId) is { } itemDef)
                            {
                                intent = itemDef;
                                entities = new Entities();
                                mode = AskMode.Normal;
                            }
                            else if (lastDef.Family is "performance" or "startup" && item.Length <= 60 && !item.Contains(' ') &&
                                     Intents.Find("perf.explainProcess") is { } explain)
                            {
                                intent = explain;
                                entities = entities with { Processes = [new ProcessRef(item, item, "ordinal")] };
                                mode = AskMode.Normal;
                            }
                            else if (item.Contains(' '))
                            {
                                // A multi-word item is understood on its own with no chat context.
                                // It replaces the intent only if it lands on a real, non-chat
                                // topic.
                                var primary = _understander.Understand(item, null).Primary;
                                if (!primary.IsFallback && !primary.IsClarify && primary.Intent is not null &&
                                    primary.Intent.Family is not ("smalltalk" or "meta"))
                                {
                                    intent = primary.Intent;
                                    entities = primary.Entities;
                                    mode = AskMode.Normal;
                                }
                            }
                        }
                    }

                    asks[i] = ask with
                    {
                        IntentId = intent.Id,
                        Intent = intent,
                        Entities = entities,
                        WantsDetail = wantsDetail,
                        IsFollowUp = true,
                        ResolvedVia = ask.Entities.Ordinal.HasValue ? "ordinal" : mode.ToString().ToLowerInvariant(),
                        Mode = mode,
                    };
                    continue;
                }

                if (ask.IntentId == "meta.confirm")
                {
                    // "Yes" to an offered checkup becomes the checkup itself, answered inline
                    // rather than started through the router.
                    if (ctx.PrimaryAction is { RpcMethod: "copilot.checkup" })
                    {
                        asks[i] = new Ask
                        {
                            IntentId = "checkup.run",
                            Intent = Intents.Find("checkup.run"),
                            Entities = new Entities(),
                            Text = question,
                            Normalized = "run a checkup",
                            Confidence = 1,
                            Margin = 1,
                            IsFollowUp = true,
                            ResolvedVia = "confirm",
                        };
                        continue;
                    }

                    // Only methods in ReadOnlyMethods that the router actually serves are run on a
                    // bare "yes". Anything else stays an ordinary confirm answer.
                    if (ctx.PrimaryAction is { } offered && ReadOnlyMethods.Contains(offered.RpcMethod) && router.Has(offered.RpcMethod))
                    {
                        pressLabel = await RunReadOnlyAsync(offered, ct).ConfigureAwait(false);
                    }
                }
            }

            // Taught again after the process re-read and after collection, so later questions in
            // any chat can match running process names.
            _understander.Lexicon.SetLiveProcesses(_facts.LiveProcessNames);
            _understood[messageId] = understood with { Asks = asks };

            // Collect the union of everything the conversation needs, once.
            var needs = asks.Aggregate(FactNeeds.None, static (acc, a) => acc | a.Needs);
            // An explicit drive wins. A pronoun like "it" falls back to the drive of the last
            // turn, and otherwise there is no drive.
            var drive = asks.Select(a => a.Entities.FirstDriveLetter).FirstOrDefault(l => l != null) ??
                    (asks.Any(a => a.Entities.HasPronoun) 
                        ? ctx.LastDrive 
                        : null);
            var folder = asks.SelectMany(a => a.Entities.Folders).FirstOrDefault() ?? (asks.Any(a => a.IntentId == "storage.folderContents") ? ctx.LastFolder : null);
            
            // Days is at least 1. A window of 6 hours becomes 1, and 3.9 days becomes 3.
            var window = asks.Select(a => a.Entities.Window).FirstOrDefault(static w => w.HasValue);

            var facts = await _facts.CollectAsync(
                new FactRequest(
                    Needs: needs,
                    ScanId: context?.ScanId,
                    AnalysisId: context?.AnalysisId,
                    FolderPath: folder is null ? null : SkillBase.FolderPath(folder),
                    DriveLetter: drive,
                    OlderThanDays: window is null ? null : (int)Math.Max(1, window.Value.TotalDays)),
                ct).ConfigureAwait(false);

            // Now the answers are in, the lexicon can be taught the names of the things actually
            // running here, so "What is Chrome doing?" lands on the next question.
            _understander.Lexicon.SetLiveProcesses(_facts.LiveProcessNames);

            var drafts = new List<(Ask Ask, Draft Draft)>();
            foreach (var a in asks)
            {
                // The first skill that claims the intent answers. An unclaimed intent goes to the
                // last skill, the fallback.
                var skill = _skills.FirstOrDefault(s => s.Handles(a.IntentId)) ?? _skills[^1];
                var draft = await skill.AnswerAsync(new SkillRequest(a, facts, ctx, context, Platform.IsElevated), ct).ConfigureAwait(false);
                // A confirmed read-only action was started: say how that went instead of the skill's answer.
                if (pressLabel is not null && a.IntentId == "meta.confirm")
                {
                    draft = new Draft();
                    draft.Lead(pressLabel);
                    // When the user stressed that nothing may be removed, state it plainly.
                    if (Regex.IsMatch(a.Normalized, @"\b(?:do not|dont|never) (?:remove|delete|erase|clean|touch|change|wipe) (?:anything|something|any files|files|stuff|nothing)\b"))
                    {
                        draft.P("And nothing is removed: it only reads and counts, so your files stay exactly where they are until you confirm a separate step.", 90, mustKeep: true);
                    }
                    draft.P("Ask again in a minute and I will use the fresh numbers.", 50);
                    // The first offered action was the one just run. Up to three of the rest are
                    // offered again.
                    foreach (var action in ctx.LastActions.Skip(1).Take(3)) draft.Add(action);
                    draft.Follow("Is my PC healthy?", "What can I clean safely?");
                }
                drafts.Add((a, draft));
            }

            var composed = _composer.Compose(drafts, facts, ctx, Platform.IsElevated);
            
            var repeated = false;
            // Asking for more, why, or a repeat that would yield the same answer gets an honest
            // "nothing more" instead of the same text.
            if (asks.Count == 1 && asks[0].Mode is AskMode.More or AskMode.Why or AskMode.Repeat) 
            {
                if (ctx.LastContent is { Length: > 0 } last && SameAnswer(last, composed.Content)) 
                {
                    var draft = new Draft();
                    var topic = asks[0].Entities.FirstProcess ?? (asks[0].Intent is { } topicIntent ? Composer.TopicWord(topicIntent) : null) ?? (asks[0].Entities.FirstDriveLetter is { } l ? "drive " + l + ":" : null) ?? "that";
                    draft.Lead("That is everything I have on " + topic + "; the numbers above are the whole picture from this PC's data, and I would only be repeating myself.", "Nothing deeper to add; that answer already holds everything I can read about it.");
                    draft.P("If you want a different angle, ask for the guide (\"what should I do about it?\"), the numbers behind it (\"how do you know that?\"), or the next topic.", 50);
        
                    foreach (var action in ctx.LastActions.Take(2)) draft.Add(action);
                    draft.Follow("What should I do about it?", "How do you know that?", "Is my PC healthy?");
                    draft.SuppressSources = true;
                    
                    composed = _composer.Compose([(asks[0], draft)], facts, ctx, Platform.IsElevated);
                    repeated = true;
                }
            }

            // A complaint that would only get the last answer again: say so and offer the reads that
            // would give new numbers.
            if (!repeated && asks.Count == 1 && understood.Pre is { Complaint: true } &&
                asks[0].IntentId is not ("safety.refuseUnsafe" or "help.doesActionDelete" or "cleaner.scope" or "help.glossary" or "safety.privacy" or "safety.isJalvarexSafe") &&
                !asks[0].IsFallback)
            {
                if (ctx.LastContent is { Length: > 0 } last2 && SameAnswer(last2, composed.Content))
                {
                    var draft = new Draft();
                    draft.Lead(
                        "I can't see that from the data I have, and repeating the last answer would not help.",
                        "That is the one thing I have no reading for yet.");
                    draft.P("A storage scan (read-only) or a fresh junk analysis gives me the numbers; ask again afterwards and I will answer that part directly.", 60);
                    // The system drive's id is used when present, else its letter with a colon.
                    // When nothing about the system drive is known, it falls back to "C:".
                    draft.Action("Scan C: now", "storage.scan", new { roots = new[] { facts.SystemDrive is { } d ? (string.IsNullOrWhiteSpace(d.Id) ? d.Letter + ":" : d.Id) : "C:" } });
                    if (facts.Clean is null) draft.Action("Analyze junk with the cleaner", "cleaner.analyze", new { });
                    draft.Follow("Show me the biggest files", "What can I clean safely?", "Is my PC healthy?");
                    draft.SuppressSources = true;
                    composed = _composer.Compose([(asks[0], draft)], facts, ctx, Platform.IsElevated);
                }
            }

            // Drop follow-ups that would only ask again what was just answered.
            var answeredNow = new HashSet<string>(asks.Select(static x => x.IntentId), StringComparer.Ordinal);
            // A follow-up that understands to an intent just answered is dropped. Fallback and
            // clarify are kept. A follow-up that throws while being understood is kept.
            var cleanedFollowUps = composed.FollowUps.Where(fu =>
            {
                try
                {
                    var fuIntent = _understander.Understand(fu, null).Primary.IntentId;
                    return !answeredNow.Contains(fuIntent) || fuIntent is ("fallback" or "clarify");
                }
                catch { return true; }
            }).ToList();
            if (cleanedFollowUps.Count != composed.FollowUps.Count) composed = composed with { FollowUps = cleanedFollowUps };
            // A chip the user just pressed: the promise changes its wording, and that same action must
            // not also be offered in the list (it is the button they pressed one line above).
            if (understood.Pre is { PressedChip: true } && ctx.PrimaryAction is { } pressed)
            {
                var opener = ReadOnlyMethods.Contains(pressed.RpcMethod)
                    ? "Good: **" + pressed.Label + "** is running, and I will use its numbers as soon as it finishes."
                    : "Good: **" + pressed.Label + "** is under way.";
                var kept = composed.Actions.Where(a => a.RpcMethod != pressed.RpcMethod).ToList();
                composed = composed with
                {
                    Content = opener + (composed.Content.StartsWith("###", StringComparison.Ordinal) ? "\n\n" : " ") + composed.Content,
                    Actions = kept,
                };
            }
            
            // A question that mentions someone else's computer: say whose numbers these are.
            if (Regex.IsMatch(understood.Corrected, @"\b(?:this (?:machine|pc|computer|laptop) or|or (?:my |her |his )?(?:mom|dad|mum|wife|husband|son|daughter|parents|grandma|grandpa|friend)(?:s|'s)?(?: (?:laptop|pc|computer|machine))?\b|(?:mom|dad|mum|wife|husband|parents|grandma|grandpa|friend)(?:s|'s) (?:laptop|pc|computer|machine)|which (?:pc|machine|computer) (?:is this|are these|do you mean)|from this (?:machine|pc|computer) or)\b", RegexOptions.IgnoreCase)
                && asks[0].IntentId is not ("safety.privacy" or "safety.refuseUnsafe")
                && !composed.IsClarify)
            {
                composed = composed with { Content = "These are this PC's numbers, the machine CydeLix is running on; I cannot see any other computer." + (composed.Content.StartsWith("###", StringComparison.Ordinal) ? "\n\n" : " ") + composed.Content };
            }

            // Lead with what the wording of the question says about the user's mood or intent.
            // A question nobody understood gets no complaint or negation preface.
            var pv = understood.Pre;
            // Uses asks[0] without a count check, so the understander is relied on to return at
            // least one ask.
            if (pv is not null && asks[0].IsFallback)
            {
                pv = pv with { Complaint = false, NegatedTopic = false };
            }
            // "I didn't ask for the checkup" after an offered button: nothing ran, so say that.
            if (pv is { NegatedTopic: true } &&
                Regex.IsMatch(question, @"\b(?:did not|didn't|didnt|never) (?:ask|asked) (?:you )?for (?:the |a |any |that )?(?:checkup|check up|check-up|scan|analysis|clean|cleanup)\b", RegexOptions.IgnoreCase) &&
                ctx.LastIntentId != "checkup.run" &&
                !isCheckup)
            {
                pv = pv with { NegatedTopic = false };
                composed = composed with { Content = "Sorry for the confusion: nothing ran, that was only a button on offer." + (composed.Content.StartsWith("###", StringComparison.Ordinal) ? "\n\n" : " ") + composed.Content };
            }
            var preface = pv?.Preface();
            
            if (preface is { Length: > 0 } && !asks[0].IntentId.StartsWith("smalltalk.", StringComparison.Ordinal) && !composed.IsClarify)
            {
                composed = composed with { Content = preface + (composed.Content.StartsWith("###", StringComparison.Ordinal) ? "\n\n" : " ") + composed.Content };
            }
            else if (pv?.Preface() is { Length: > 0 } && asks[0].IntentId.StartsWith("smalltalk.", StringComparison.Ordinal) && pv.Greeting is { Length: > 0 } && !composed.IsClarify)
            {
                composed = composed with { Content = pv.Greeting + " " + composed.Content };
            }

            // The same answer to a differently worded question: say why it did not change.
            if (asks.Count == 1 && !isCheckup)
            {
                // The same text is noted only for a long answer over 120 chars, an ordinary ask,
                // and a question worded differently from the last one. This is a case-insensitive
                // check on the trimmed text.
                if (ctx.LastContent is { Length: > 120 } last &&
                    string.Equals(last.Trim(), composed.Content.Trim(), StringComparison.Ordinal) &&
                    !string.Equals(ctx.LastQuestion?.Trim(), question.Trim(), StringComparison.OrdinalIgnoreCase) &&
                    asks[0].Mode == AskMode.Normal && !asks[0].IsFallback)
                {
                    composed = composed with { Content = "Same advice as a moment ago, because the numbers have not changed; if I have missed a detail in your question, say it plainly and I will answer that part.\n\n" + composed.Content };
                }
            }
            
            // The context is updated only after all prefaces, so the checks above compare against
            // the previous turn.
            foreach (var a in asks) 
            {
                ctx.RememberQuestion(question, a);
            }
            
            var clarifyOptionIds = asks.Where(x => x.IsClarify).SelectMany(static x => x.ClarifyOptions.Take(4)).Select(static x => x.Intent.Id).ToList();

            var engine = CopilotEngine.Rules;
            string? engineModel = null;
            var shown = composed.Content;
            var actions = composed.Actions;
            var viaModel = false;

            // The model is never used for a checkup or a clarify, which keep their fixed
            // rule-based shape.
            if (settings.UseLocalLlm && !string.IsNullOrWhiteSpace(settings.LocalEndpoint) &&
                !isCheckup && !composed.IsClarify)
            {
                var turns = new List<(string, string)>
                {
                    ("system", LocalLlmClient.BuildSystemPrompt(LocalLlmClient.BuildDigest(facts, asks[0]), actions)),
                };
                // Up to six earlier turns, excluding this answer and empty messages, each capped
                // at 1200 chars so the prompt stays bounded.
                foreach (var m in _sessions.Recent(sessionId, 7).Where(m => m.Id != messageId && m.Content.Length > 0).TakeLast(6))
                {
                    turns.Add((m.Role == CopilotRole.User ? "user" : "assistant",
                        m.Content.Length > 1200 ? m.Content[..1200] : m.Content));
                }

                // The question itself must be the last turn.
                if (turns.Count is 1 || turns[^1].Item1 != "user") turns.Add(("user", question));

                var reply = await _llm.CompleteAsync(
                    settings.LocalEndpoint,
                    settings.Model,
                    turns,
                    actions,
                    delta =>
                    {
                        emitted.Append(delta);
                        router.Emit("copilot.delta", new { sessionId, messageId, delta });
                    },
                    ct).ConfigureAwait(false);
                // A null reply means the model failed. The rules answer is then streamed below,
                // after any partial model text is dropped from what gets saved.
                if (reply is not null)
                {
                    viaModel = true;
                    engine = CopilotEngine.LocalLlm;
                    engineModel = reply.Model ?? settings.Model;
                    shown = Composer.Persona(reply.Text);
                    // The model's actions replace the rules' actions only when it returned some.
                    // An empty list keeps the composed ones.
                    if (reply.Actions.Count > 0)
                    {
                        actions = reply.Actions;
                    }
                }
                
                else if (emitted.Length > 0)
                {
                    // The model started streaming and then failed: drop what it sent, the rules
                    // answer replaces it.
                    emitted.Clear();
                }
                
            }

            // Without the model, send the rules answer.
            if (!viaModel)
            {
                if (settings.Streaming)
                {
                    // The streaming delay may be null when none was injected, and that is passed
                    // on as is.
                    await Streamer.StreamAsync(shown, messageId, delta =>
                    {
                        emitted.Append(delta);
                        router.Emit("copilot.delta", new { sessionId, messageId, delta });
                    }, delay: _delay, ct: ct).ConfigureAwait(false);
                }
                else
                {
                    emitted.Append(shown);
                    router.Emit("copilot.delta", new { sessionId, messageId, delta = shown });
                }
            }

            // A cancel that is not an app shutdown counts as a user stop. The saved text is then
            // only what was actually streamed, not the full answer. On shutdown the full answer is
            // kept.
            var interrupted = ct.IsCancellationRequested && !_services.Shutdown.IsCancellationRequested;
            final = new CopilotMessage
            {
                Id = messageId,
                SessionId = sessionId,
                Role = CopilotRole.Assistant,
                Content = interrupted ? emitted.ToString() : shown,
                CreatedUtc = _clock(),
                Engine = engine,
                Model = engineModel,
                Actions = actions,
                Sources = [
                        ..composed.Sources, 
                        ..(viaModel ? new[] { "Local model" + (string.IsNullOrWhiteSpace(engineModel) ? "" : " (" + engineModel + ")") } : Array.Empty<string>())
                ],
                FollowUps = composed.FollowUps,
                QuickReplies = composed.QuickReplies.Count > 0 ? composed.QuickReplies : null,
                Diagnostics = composed.Diagnostics.Count > 0 ? composed.Diagnostics : null,
                Interrupted = interrupted ? true : null,
            };
            ctx.RememberAnswer(final, composed.ListItems, composed.IsClarify, composed.ResolvedDrive, composed.ResolvedProcess, clarifyOptionIds);

            Log.Info($"Jalvarex: {question.Length} chars → {string.Join("+", asks.Select(a => a.IntentId))} ({engine}{(interrupted ? ", interrupted" : "")}), {facts.Sources.Count} sources");
        }
        
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            final = new CopilotMessage
            {
                Id = messageId,
                SessionId = sessionId,
                Role = CopilotRole.Assistant,
                Content = emitted.ToString(),
                CreatedUtc = _clock(),
                Engine = CopilotEngine.Rules,
                Interrupted = true,
            };
        }
        
        catch (Exception ex)
        {
            Log.Error("Jalvarex could not answer", ex);
            router.Emit("copilot.error", new { sessionId, messageId, message = "Something went wrong while answering. Try again in a moment." });
        }
        
        finally
        {
            if (final is not null)
            {
                // A save failure is logged but "done" is still emitted, so the UI finishes the
                // turn even if the chat file was not written.
                try
                {
                    _sessions.Append(final);
                }
                catch (Exception ex)
                {
                    Log.Warn("Jalvarex message could not be saved: " + ex.Message);
                }
                
                router.Emit("copilot.done", new { sessionId, messageId, message = final });
            }
            // Only the turn that still owns this chat's in-flight slot removes it and disposes its
            // token source. The slot is keyed by chat and claimed with TryAdd in Start, so a newer
            // turn's entry is never removed here by an older one.
            if (_inFlight.TryGetValue(sessionId, out var current) && current.MessageId == messageId)
            {
                _inFlight.TryRemove(sessionId, out var _);
                current.Cts.Dispose();
            }
        }
    }
    
    /// <summary>
    /// Starts a read-only scan or analysis the user confirmed, through the same RPC method the UI
    /// uses, and returns a line saying how that went.
    /// </summary>
    private async Task<string?> RunReadOnlyAsync(SuggestedAction action, CancellationToken ct)
    {
        try
        {
            // The checkup is answered by Jalvarex itself, not served by the router.
            if (action.RpcMethod == "copilot.checkup") return null;

            await _services.Router.InvokeAsync(
                    action.RpcMethod,
                    RpcJson.ToElement(action.Params),
                    ct)
                .ConfigureAwait(false);
            
            _services.Audit.Append(
                action: action.RpcMethod,
                target: action.Label,
                outcome: AuditOutcome.Success,
                bytes: null,
                detail: "started from Jalvarex after a confirmation",
                actor: AuditActor.Copilot);
            
            return "Done: **" + action.Label + "** is running now.";
        }
        catch (RpcException ex)
        {
            // A refusal (another scan already running, or a scan needing its confirm flag) is not a
            // crash: it is the same gate the app's own buttons hit, and Jalvarex should say that.
            return "I tried to start **" + action.Label + "** but it was refused: " + ex.Message;
        }
        catch (Exception ex)
        {
            Log.Warn($"Jalvarex read-only action {action.RpcMethod} failed: " + ex.Message);
            return "I could not start **" + action.Label + "** right now: " + ex.Message;
        }
    }

    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    /// <summary>
    /// Whether two answers say the same thing: identical text, or the same body under a different first line.
    /// </summary>
    private static bool SameAnswer(string previous, string next)
    {
        static string Body(string t)
        {
            var lines = t.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            // The first line is the opening, which may change between asks while the advice under it does not.
            return string.Join('\n', lines.Skip(1));
        }
        // Exact equality is checked first. It catches short answers that the 80-char body rule
        // would miss.
        if (previous.Trim() == next.Trim()) return true;
        var pb = Body(previous);
        var nb = Body(next);
        return pb.Length > 80 && pb == nb;
    }

    public void Dispose()
    {
        // Only cancels running turns. Each turn disposes its own source as it ends.
        foreach (var inFlight in _inFlight.Values)
        {
            try { inFlight.Cts.Cancel(); } catch { /* shutting down */ }
        }
    }

    private sealed class InFlight
    {
        public required string MessageId { get; init; }
        public required CancellationTokenSource Cts { get; init; }
        public Task Task { get; set; } = Task.CompletedTask;
    }
}
