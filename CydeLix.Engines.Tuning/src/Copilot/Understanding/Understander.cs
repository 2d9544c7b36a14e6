/*
 * Turns one chat message plus the session context into one or more asks, each with an intent,
 * entities and flags such as yes/no, imperative, follow-up and answer mode. Understand
 * preprocesses the text, splits it on semicolons and spell-corrects each part. It then runs a
 * fixed ladder of early returns: protected or destructive requests, elevation and source
 * questions, farewells and thanks, and, once the session has a turn, context-bound cancels,
 * confirmations, denials and follow-ups. Only after that does SplitAsks cut the message into at
 * most three fragments, which Resolve scores and binds to pronouns, lists or the previous task.
 * The loop then merges or drops fragments that answer the same question. The session context is
 * only read, so the order of the checks decides which reading wins.
 */
using System.Text.RegularExpressions;

namespace CydeLix.Engines.Tuning.Copilot.Understanding;

/// <summary>
/// The full pipeline: normalise -> spell-correct -> split (semicolons, question
/// marks, then-clauses) -> extract entities -> score -> resolve pronouns /
/// conversational follow-ups -> bind confirmations / denials -> fall back if
/// nothing matched.
/// <para>
/// Pronoun and follow-up resolution is what stops "how to remove X? I don't want
/// to remove it" ending up offering X's removal and then removing it when someone
/// answers "yes".
/// </para>
/// </summary>
public sealed class Understander
{
    /// <summary>
    /// Shared options for almost every pattern below. Matching ignores case and uses the invariant
    /// culture, so "Yes", "YES" and "yes" behave alike on any locale; only ThermalPartFollowUp adds
    /// compilation on top.
    /// </summary>
    private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// The vocabulary used for spell-correcting tokens in Prepare and, through the extractor built
    /// from it, for recognising entities, so both steps work from the same instance.
    /// </summary>
    private readonly Lexicon _lexicon;
    /// <summary>
    /// Built in the constructor over the same lexicon; every entity lookup in this class goes
    /// through it.
    /// </summary>
    private readonly EntityExtractor _entities;
    /// <summary>
    /// Decides the winning intent for a string plus its entities. It is called many times per
    /// message: on the whole text, on each fragment, on "more about" probes and on trial splits in
    /// SplitAsks.
    /// </summary>
    private readonly IntentScorer _scorer;

    /// <summary>
    /// Both arguments are optional. A null lexicon falls back to Lexicon.Default and a null scorer
    /// to a fresh IntentScorer. The entity extractor is always created here, so it cannot be
    /// swapped apart from the lexicon.
    /// </summary>
    public Understander(Lexicon? lexicon = null, IntentScorer? scorer = null)
    {
        _lexicon = lexicon ?? Lexicon.Default;
        _entities = new EntityExtractor(_lexicon);
        _scorer = scorer ?? new IntentScorer();
    }

    /// <summary>The scorer this pipeline decides with (shared so others work off one model).</summary>
    public IntentScorer Scorer => _scorer;

    /// <summary>
    /// Exposes the same lexicon instance the extractor was built with.
    /// </summary>
    public Lexicon Lexicon => _lexicon;

    /// <summary>
    /// True when <paramref name="fragment"/> is phrased as a genuine yes/no question
    /// ("is this ok?", "does it matter?", "should I worry?", "will it break?", "can I
    /// delete this?"). An imperative ("nuke it", "clean up", "show me top processes")
    /// is false: the user is giving an order, so a yes means "go ahead", not "no".
    /// </summary>
    public static bool IsYesNoQuestion(string fragment)
    {
        // Blank or null input is never a question.
        if (string.IsNullOrWhiteSpace(fragment)) return false;
        // Checked before the yes/no patterns, so a wh-word or a "show/tell/list" lead wins even
        // when the tail reads like a yes/no. Example: "what is safe to delete" starts with "what"
        // and returns false, although YesNoTail would see "is safe".
        if (NotYesNo.IsMatch(fragment)) return false;
        if (YesNoLead.IsMatch(fragment) || YesNoTail.IsMatch(fragment) || Judgment.IsMatch(fragment)) return true;
        return false;
    }

    /// <summary>
    /// True for an imperative — "clear", "switch off", "find them", "export the list", "run
    /// clean". A command, not a question: a yes after it means "go ahead". Yes/no questions
    /// and informational asks are excluded.
    /// </summary>
    public static bool IsImperativeSentence(string fragment)
        => !string.IsNullOrWhiteSpace(fragment)
           && !NotYesNo.IsMatch(fragment) && !YesNoLead.IsMatch(fragment)
           && ImperativeAsk.IsMatch(fragment);

    /// <summary>
    /// Normalises one part, tokenises it, lets the lexicon replace misspelt tokens and rejoins them
    /// with single spaces. The corrections list records each From/To swap so callers can surface
    /// them. A part that tokenises to nothing yields an empty Corrected string, which Understand
    /// filters out.
    /// </summary>
    private (string Normalized, string Corrected, List<(string From, string To)> Corrections) Prepare(string sentence)
    {
        var normalized = Normalizer.Normalize(sentence);
        // Correction runs on the token array, and it is the rejoined corrected tokens, not the
        // normalised string, that every pattern later in the pipeline reads.
        var (tokens, corrections) = _lexicon.CorrectAll(Normalizer.Tokenize(normalized));
        return (normalized, string.Join(' ', tokens), corrections);
    }

    /// <summary>
    /// Returns a single Understood holding the asks plus the joined normalised and corrected text.
    /// Each early check returns exactly one ask, so a later check never sees a message that an
    /// earlier one claimed. The preprocessing result is attached to every return; some branches
    /// copy it with Greeted, Declined, Complaint or NegatedTopic set to false.
    /// </summary>
    public Understood Understand(string question, SessionContext? ctx)
    {
        // Preprocess first: code fence -> command, command flags dropped, typos
        // fixed against the lexicon vocabulary.
        var pre = Preprocessor.Run(question);

        // Splitting on ';' happens before spell-correction, so each part is corrected and
        // tokenised on its own, with empty pieces and surrounding spaces removed. Example: "clean
        // temp;  ; why" gives two parts, "clean temp" and "why".
        var parts = pre.Text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // When no non-empty piece exists (empty text, or only semicolons and spaces), the whole
        // preprocessed text is kept as one part so Prepare still runs once.
        if (parts.Count == 0) parts.Add(pre.Text);
        // Parts whose corrected text is empty are dropped, so a message made only of punctuation
        // ends with no prepared parts and an empty corrected string.
        var prepared = parts.Select(Prepare).Where(p => p.Corrected.Length > 0).ToList();

        // The per-part results are rejoined with spaces. normalized and corrected are what every
        // single-string check below reads, while parsed keeps the part boundaries for the content
        // test, the multi-part "more" check and SplitAsks.
        string normalized = string.Join(' ', prepared.Select(p => p.Normalized));
        string corrected = string.Join(' ', prepared.Select(p => p.Corrected));
        var corrections = prepared.SelectMany(p => p.Corrections).ToList();
        var parsed = prepared.Select(p => p.Corrected).ToList();
        // The ask's Text is the user's message trimmed, not the corrected text; a null question
        // becomes "".
        var rawText = question?.Trim() ?? "";

        // Nothing survived correction, so there is nothing to score: the reply is a fallback
        // carrying empty entities.
        if (corrected.Length == 0)
        {
            return new Understood(new[] { Fallback(rawText, corrected, new Entities(), corrections) }, normalized, corrected) { Pre = pre };
        }

        // "what is X and how to Y" must be answered as two notes, not one.
        bool wantsDetail = DetailWords.IsMatch(corrected);
        // Like wantsDetail, this is computed once over the whole corrected message; the resolve
        // loop later copies it onto every fragment, so "step by step" in one part marks all parts.
        bool wantsSteps = StepWords.IsMatch(corrected);

        // A protected request ("can I clear my pagefile", "what is review-needed") must be refused,
        // NOT treated as a small-talk reaction (so it goes before judgment/confirmations), and not
        // even as a knowledge question that would read the term out. Checked first so it never falls through.
        if (UnsafeGuard.IsProtectedRequest(corrected))
        {
            // Entities are still extracted so the refusal can name what was asked about.
            var pent = _entities.Extract(corrected);
            // Unlike the later refusal blocks there is no not-found check here, so this branch
            // always returns instead of falling through to the rest of the pipeline.
            var protectedTo = Intents.Find("safety.refuseUnsafe")!;
            // "so that is a no" or "you will not do it" alongside a protected request turns the
            // refusal into a judgement answer and counts as a yes/no question.
            bool pFollow = JudgmentFollowUp.IsMatch(corrected);
            return new Understood(new[] { new Ask
            {
                IntentId = protectedTo.Id, Intent = protectedTo, Entities = pent, Text = rawText,
                Normalized = corrected, Confidence = 1.0, Margin = 1.0, Corrections = corrections,
                IsYesNo = IsYesNoQuestion(corrected) || pre.YesNoDemanded || pFollow,
                IsImperative = IsImperativeSentence(corrected),
                Mode = pFollow ? AskMode.Judgement : AskMode.Normal,
                WantsDetail = wantsDetail, WantsSteps = wantsSteps,
            } }, normalized, corrected) { Pre = pre };
        }

        // A raw CLI command worth flagging, even when the text reads like a conversation
        // ("can you remove-item C:\...", "run rm -rf", "del /s"). Static shell, never executed.
        if (ShellCommandAsk.IsMatch(corrected)
            && Regex.IsMatch(corrected, @"\b(?:remove-item|rm -r|rm -rf|del /|rd /s|rmdir /s|format c|diskpart|reg delete|taskkill|sc delete|net stop)\b",
                RegexOptions.IgnoreCase))
        {
            // Reached only when the text both has a shell-command shape (ShellCommandAsk) and
            // contains one of the destructive commands in the pattern above. Example: "sfc
            // /scannow" passes the first test but not the second, so it is scored normally. If the
            // refusal intent is not registered, the message continues down the pipeline.
            var shellTo = Intents.Find("safety.refuseUnsafe");
            if (shellTo != null)
            {
                return new Understood(new[] { new Ask
                {
                    IntentId = shellTo.Id, Intent = shellTo, Entities = _entities.Extract(corrected), Text = rawText,
                    Normalized = corrected, Confidence = 1.0, Margin = 1.0, Corrections = corrections,
                    IsYesNo = IsYesNoQuestion(corrected), IsImperative = true, WantsDetail = wantsDetail,
                    ResolvedVia = "command",
                } }, normalized, corrected) { Pre = pre };
            }
        }

        // A plain order to remove OS provisioning (pagefile.sys, SxS, all of System32, the registry
        // hives) that is not phrased as a question and has no question mark. Gate it hard so the
        // reply never dismisses it as a joke.
        if (ProtectedOrder.IsMatch(corrected) && !ProtectedQuestion.IsMatch(corrected) && !rawText.TrimEnd().EndsWith('?'))
        {
            var protOrder = Intents.Find("safety.refuseUnsafe");
            if (protOrder != null)
            {
                return new Understood(new[] { new Ask
                {
                    IntentId = protOrder.Id, Intent = protOrder, Entities = _entities.Extract(corrected), Text = rawText,
                    Normalized = corrected, Confidence = 1.0, Margin = 1.0, Corrections = corrections,
                    IsYesNo = false, IsImperative = true, WantsDetail = wantsDetail,
                    ResolvedVia = "protected",
                } }, normalized, corrected) { Pre = pre };
            }
        }

        // "do I need to run this as administrator?" is a question, not consent to elevate.
        if (ElevationAsk.IsMatch(corrected) && (ElevationWorry.IsMatch(corrected) || Normalizer.Tokenize(corrected).Length <= 6))
        {
            // The elevation route needs an elevation phrase plus either worry wording or a message
            // of at most six tokens. Example: "run as administrator" is three tokens and
            // qualifies; a long sentence that mentions "elevated" without worry words is scored
            // normally.
            var helpTo = Intents.Find("help.adminRights");
            if (helpTo != null)
            {
                return new Understood(new[] { new Ask
                {
                    IntentId = helpTo.Id, Intent = helpTo, Entities = _entities.Extract(corrected), Text = rawText,
                    Normalized = corrected, Confidence = 1.0, Margin = 1.0, Corrections = corrections,
                    IsYesNo = IsYesNoQuestion(corrected), WantsDetail = wantsDetail,
                } }, normalized, corrected) { Pre = pre };
            }
        }

        // "how do you know that?" / "where does that come from?" asks about the SOURCE of an earlier answer,
        // NOT a process literally named "that", so it must not fall through to a definition ("Process name:")
        // or confirm a pending action. Routed as its own meta move from the canonical phrasing.
        if (SourcesAsk.IsMatch(corrected))
        {
            // SourcesAsk is anchored to the whole message, so "how do you know that" qualifies
            // while "how do you know that chrome is a virus" does not. The meta ask is marked with
            // the Sources mode.
            return new Understood(new[] { Meta("meta.sources", rawText, corrected, corrections) with { Mode = AskMode.Sources } }, normalized, corrected) { Pre = pre };
        }

        // A genuine goodbye ("bye" / "thanks bye" / "see you" / "that's all, bye") must END the
        // conversation, not get swallowed by an earlier open question.
        bool hasContent = parsed.Any(s => ContentWords.IsMatch(s));
        // hasContent is tested per semicolon part, which matters because the command verbs in
        // ContentWords only match at the start of a string. Example: "thanks bye" has no content
        // word and ends in "bye", so it becomes smalltalk.bye, while "clean temp files then bye"
        // starts with "clean" and is kept as a request.
        if (FarewellTail.IsMatch(corrected) && !hasContent)
        {
            // A farewell ends the turn with empty entities and clears Greeted on the preprocessing
            // result. If the bye intent is not registered, processing continues.
            var bye = Intents.Find("smalltalk.bye");
            if (bye != null)
                return new Understood(new[] { new Ask { IntentId = bye.Id, Intent = bye, Entities = new Entities(), Text = rawText, Normalized = corrected, Confidence = 1.0, Margin = 1.0, Corrections = corrections } }, normalized, corrected) { Pre = pre with { Greeted = false } };
        }

        // Pure gratitude, NEVER an ask: "Thanks", "Got it thanks", "not to clear them thanks". It sits in
        // the conversation, no new task, so answering it is just a nice "You bet" rather than reading
        // the conversation to guess what "them" or "it" meant.
        if (ThanksLead.IsMatch(corrected) && !hasContent && !StrongYes.IsMatch(corrected))
        {
            // ThanksLead needs the thanks word at the start, after optional "ok", "great" and
            // similar, and StrongYes must not match. So "thanks, do it" is left for the consent
            // checks, because StrongYes finds "do it" anywhere in the text.
            var thanksTo = Intents.Find("smalltalk.thanks");
            if (thanksTo != null)
                return new Understood(new[] { new Ask { IntentId = thanksTo.Id, Intent = thanksTo, Entities = new Entities(), Text = rawText, Normalized = corrected, Confidence = 1.0, Margin = 1.0, Corrections = corrections } }, normalized, corrected) { Pre = pre with { Greeted = false } };
        }

        // Short pure thanks groups ("Perfect, thanks", "Thanks bro", "Sweet, cheers"). A thanks burst
        // that names no entity and no command is social polish, not a new ask — same rule ThanksLead
        // has: anything lexically specific falls through.
        if (Thanky.IsMatch(corrected) &&
            !hasContent && !StrongYes.IsMatch(corrected) && !Deny.IsMatch(corrected) && !Confirm.IsMatch(corrected) &&
            !Regex.IsMatch(corrected, @"^\s*(?:no|nah|nope|not)\b") &&
            Normalizer.Tokenize(corrected).Length <= 9 &&
            Regex.IsMatch(corrected, @"\b(?:thanks|thank you|thx|tysm|cheers|appreciate|appreciated)\b"))
        {
            // The wider thanks burst still needs an explicit gratitude word, at most nine tokens,
            // no leading "no/nah/nope/not", and nothing that reads as a strong yes, confirm or
            // deny. "Sweet, cheers" qualifies; "cool, do it" does not. Only processes extracted as
            // "exe" or "live" below block it.
            var ents = _entities.Extract(corrected);
            // Pure gratitude has no process — even when the word BEFORE it could have been
            // dictionary-corrected into a program name.
            bool noObjects = ents.Processes.All(p => p.Via is not ("exe" or "live"));
            if (noObjects)
            {
                var thanksTo = Intents.Find("smalltalk.thanks");
                if (thanksTo != null)
                    return new Understood(new[] { new Ask
                    {
                        IntentId = thanksTo.Id, Intent = thanksTo, Entities = new Entities(), Text = rawText,
                        Normalized = corrected, Confidence = 1.0, Margin = 1.0, Corrections = corrections,
                    } }, normalized, corrected) { Pre = pre with { Greeted = false } };
            }
        }

        // Conversational carry-over: a yes/no or single-word reply ("yes", "no", "ok", "do it", "go ahead")
        // that names no task of its own continues the pending issue instead of losing its context. This
        // sits after the imperative wording has been corrected, so "nuke that"/"wipe it" arrive as "remove"
        // for the rules below.
        if (ctx is { Turn: > 0 })
        {
            // "no, stop" / "never mind" / "cancel that" abandons the CURRENT job — it is
            // never a denial of an older offer. Check before Deny/Confirm pick up the lone "no".
            if (CancelWords.IsMatch(corrected) && !hasContent && !StrongYes.IsMatch(corrected)
                && !Regex.IsMatch(corrected, @"\b(?:but|instead|rather|just|only) (?:do|run|start|scan|analy[sz]e|clean|show|tell|check)\b"))
            {
                // CancelWords take priority over any pending offer: "never mind" returns a deny
                // even when an action is on the table. A redirect such as "never mind just scan"
                // is excluded by the "but/instead/just ... verb" test and goes on to be scored.
                // Declined and Complaint are cleared on the preprocessing result for this reply.
                return new Understood(new[] { Meta("meta.deny", rawText, corrected, corrections) }, normalized, corrected) { Pre = pre with { Declined = false, Complaint = false } };
            }
            // "so do it all then", "go with both", "yes all of them", "all of it" — consent to the
            // action currently on the table.
            var offer = ctx.PrimaryAction;
            // Only the action currently on offer can be consented to, and only when the text opens
            // with a go-ahead phrase after optional fillers; GoAhead checks the opening alone and
            // leaves the rest to the tests below.
            if (offer is not null && GoAhead.IsMatch(corrected))
            {
                // "go ahead and make a restore point but do not remove anything": the "but do not remove
                // anything" clause is a phrase about avoiding destruction on THIS action, NOT a second request
                // to delete things. Drop it before the consent word-count, else the negation's own words (remove,
                // anything) trip the word-count and the verb guard below refuses a benign action for
                // a verb only the negated clause holds.
                string consentText = NoRemoveTrailer.Replace(corrected, " ").Trim();
                // A request to run another CHECK is never consent to do something else — "analyse the
                // pc then check for viruses" must not be swallowed by a pending cleanup offer.
                var gaVerbs = GoAheadVerb.Matches(consentText).Select(m => m.Groups["verb"].Value.ToLowerInvariant()).ToList();
                // Generic verbs (do, run, start, proceed) fit any action; specific ones must match
                // the action's RPC method. Example: with a pending "cleaner.analyze" offer, "go
                // ahead and analyse" yields ["analyse"], which fits, while "go ahead and check for
                // viruses" yields ["check"], which fits only "copilot.checkup", so it is not
                // consent.
                bool verbsFit = gaVerbs.Count == 0 || gaVerbs.All(v => VerbFitsAction(v, offer.RpcMethod!));
                // Consent must be almost all filler: after removing the listed consent and filler
                // words, at most three tokens may remain. Example: "ok go ahead and analyse"
                // leaves "analyse", one token; "go ahead and analyse my downloads folder please"
                // leaves four tokens, so it is scored as a new request.
                bool justConsent = Normalizer.Tokenize(Regex.Replace(consentText,
                    @"\b(?:actually|alright|all right|ok|okay|yes|yeah|yep|sure|fine|great|cool|right|so|then|well|please|jalvarex|good|go ahead|go on|go for it|do it|run it|start it|proceed|carry on|and|it|that|this|the|now|already|with|lets|let us)\b",
                    " ", RegexOptions.IgnoreCase)).Length <= 3;
                if (verbsFit && justConsent)
                {
                    // Unlike the other meta replies, this confirmation keeps the extracted
                    // entities, so the caller can see any object named alongside the go-ahead.
                    return new Understood(new[] { Meta("meta.confirm", rawText, corrected, corrections) with { Entities = _entities.Extract(corrected) } },
                        normalized, corrected) { Pre = pre };
                }
            }

            // An accounting follow-up right after a report ("do they add up", "the rest", "where
            // is the other 20gb", "only adds to 15") is about the LAST LIST WE READ, not this
            // question alone. So rebind to that list and say whether it adds to the total.
            if (AccountingAsk.IsMatch(corrected) && Normalizer.Tokenize(corrected).Length <= 26 && parsed.Count <= 2)
            {
                // Prefers the intent whose list was last shown over the last intent overall. Only
                // the CPU, memory, GPU and disk lists qualify, and messages mentioning restore
                // points, the vault, disk space, startup and similar topics are left to their own
                // routes. The follow-up is capped at 26 tokens and two semicolon parts.
                string? origin = ctx.LastListIntentId ?? ctx.LastIntentId;
                if (origin != null && origin is "perf.cpu" or "perf.memory" or "perf.gpu" or "perf.disk"
                    && !Regex.IsMatch(corrected, @"\b(?:restore point|system restore|vault|undo|drive|disk space|junk|startup|delete|gpu|bottleneck)\b"))
                {
                    // The list's own intent is asked again as a follow-up with confidence 0.9, and
                    // Complaint and NegatedTopic are cleared on the preprocessing result.
                    var acc = Intents.Find(origin);
                    if (acc != null)
                    {
                        return new Understood(new[] { new Ask
                        {
                            IntentId = acc.Id, Intent = acc, Entities = _entities.Extract(corrected),
                            Text = rawText, Normalized = corrected, Confidence = 0.9, Margin = 1.0,
                            Corrections = corrections, IsFollowUp = true, ResolvedVia = "accounting",
                        } }, normalized, corrected) { Pre = pre with { Complaint = false, NegatedTopic = false } };
                    }
                }
            }

            // "is it in the vault", "can that be undone", "will I get it back" right after we
            // acted is a question about REVERSIBILITY. Route it to the undo answer.
            if (VaultedAsk.IsMatch(corrected) && Normalizer.Tokenize(corrected).Length <= 16
                && (ctx.LastActions.Count > 0 || ctx.LastIntentId != null))
            {
                // Needs something that happened earlier: at least one recorded action or a
                // previous intent. Questions such as "what did you change" or "the last thing" are
                // left to other routes even when they mention undoing.
                var undoT = Intents.Find("safety.undo");
                if (undoT != null && !Regex.IsMatch(corrected, @"\b(?:what did you|what have you|what changed|last change|the last thing)\b"))
                {
                    return new Understood(new[] { new Ask
                    {
                        IntentId = undoT.Id, Intent = undoT, Entities = _entities.Extract(corrected),
                        Text = rawText, Normalized = corrected, Confidence = 0.9, Margin = 1.0,
                        Corrections = corrections, IsFollowUp = true, ResolvedVia = "chip-pronoun", IsYesNo = true,
                    } }, normalized, corrected) { Pre = pre };
                }
            }

            // "is that still safe given the best spot", "is it still okay if I do that first", "does
            // that change anything" after we advised is a conditional re-check of a PRIOR claim, not a
            // fresh "is this safe" question. Answer from that prior intent, do not start a new inspection.
            if (StillSafeAsk.IsMatch(corrected))
            {
                // The prior intent is answered again in judgement mode with the previous turn's
                // entities, unless it was small talk, meta or help. A re-check that names a real
                // program (extracted as "exe" or "live") is treated as a new question instead.
                string? priorId = ctx.LastIntentId;
                var priorT = priorId != null ? Intents.Find(priorId) : null;
                if (priorT != null && priorT.Family is not ("smalltalk" or "meta" or "help"))
                {
                    if (_entities.Extract(corrected).Processes.All(p => p.Via is not ("exe" or "live")))
                    {
                        return new Understood(new[] { new Ask
                        {
                            IntentId = priorT.Id, Intent = priorT, Entities = ctx.LastEntities ?? new Entities(),
                            Text = rawText, Normalized = corrected, Confidence = 0.9, Margin = 1.0,
                            Corrections = corrections, IsFollowUp = true, ResolvedVia = "judgment",
                            Mode = AskMode.Judgement, IsYesNo = true,
                        } }, normalized, corrected) { Pre = pre };
                    }
                }
            }

            // Object-scoped follow-up explain: "tell me more about shader caches",
            // NOT the bare "more" the meta chip sends. The named thing is looked up as a
            // definition so "tell me more about X" explains X.
            var moreRef = MoreAbout.Match(corrected);
            if (moreRef != null && moreRef.Success
                && !Regex.IsMatch(moreRef.Groups["obj"].Value,
                    @"^(?:that|this|it|those|these|the (?:first|second|third|last|top) (?:one|item|point|step)?|number \d|step \d|#\d|\d)\s*$|\b(?:one|ones|item|card|line|entry|bullet|point|step|thing|part)\s*$",
                    RegexOptions.IgnoreCase))
            {
                string thing = moreRef.Groups["obj"].Value.Trim();
                // The object becomes a "what is ..." probe, with a trailing "line", "thing",
                // "part" or similar removed, and is scored like a fresh question. Example: "tell
                // me more about shader caches" gives the probe "what is shader caches"; if the
                // glossary or a knowledge intent wins, that intent is returned in More mode with
                // detail wanted, and the probe becomes the ask's normalised text.
                string helperProbe = "what is " + Regex.Replace(thing,
                    @"\b(?:line|thing|part|bit|stuff|number|figure)\b\s*$", "").Trim();
                var ent = _entities.Extract(helperProbe);
                var dec = _scorer.Decide(helperProbe, ent);
                var asked = dec.Winner;
                // A probe won by anything else, or by nothing, is ignored and the message
                // continues down the ladder.
                if (asked != null && (asked.Intent.Id == "help.glossary" || asked.Intent.Family == "knowledge"))
                {
                    return new Understood(new[] { new Ask
                    {
                        IntentId = asked.Intent.Id, Intent = asked.Intent, Entities = ent,
                        Text = rawText, Normalized = helperProbe, Confidence = dec.Confidence, Margin = dec.Margin, Corrections = corrections,
                        WantsDetail = true, Mode = AskMode.More, ResolvedVia = "more-about",
                    } }, normalized, corrected) { Pre = pre };
                }
            }

            // A reply that is exactly one of the chips we offered after a clarify picks that chip;
            // the picked intent owns the turn.
            if (ctx.LastWasClarify && ctx.LastQuickReplies.Count > 0)
            {
                // The raw reply is compared with each offered chip's sent text and its label, both
                // trimmed and ignoring case. The first match wins, and -1 means no chip was
                // picked.
                int pick = -1;
                for (int i = 0; i < ctx.LastQuickReplies.Count; i++)
                {
                    var cr = ctx.LastQuickReplies[i];
                    if (string.Equals(cr.Send.Trim(), rawText, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(cr.Label.Trim(), rawText, StringComparison.OrdinalIgnoreCase)) { pick = i; break; }
                }
                // The chip index doubles as an index into LastClarifyIntents, so the two lists are
                // read in the same order; a pick beyond the intents list is ignored.
                if (pick >= 0 && pick < ctx.LastClarifyIntents.Count)
                {
                    var clarified = Intents.Find(ctx.LastClarifyIntents[pick]);
                    if (clarified != null)
                    {
                        // Entities and the yes/no and imperative flags come from the question that
                        // caused the clarify when it was stored, so the pick is judged on that
                        // question rather than on the chip's words. The ask's Text is likewise the
                        // earlier question when the session has it.
                        string pickedText = ctx.LastClarifyText != null && ctx.LastClarifyText.Length > 0
                            ? ctx.LastClarifyText : corrected;
                        var pickE = _entities.Extract(pickedText);
                        return new Understood(new[] { new Ask
                        {
                            IntentId = clarified.Id, Intent = clarified, Entities = pickE,
                            Text = ctx.LastQuestion ?? rawText, Normalized = pickedText,
                            Confidence = 1.0, Margin = 1.0, Corrections = corrections,
                            IsYesNo = IsYesNoQuestion(pickedText), IsImperative = IsImperativeSentence(pickedText),
                            IsFollowUp = true, ResolvedVia = "clarify-pick",
                        } }, normalized, corrected) { Pre = pre };
                    }
                }
            }

            // "thanks" is not consent.
            if (!(Thanky.IsMatch(corrected) && !StrongYes.IsMatch(corrected)) && Confirm.IsMatch(corrected))
            {
                return new Understood(new[] { Meta("meta.confirm", rawText, corrected, corrections) }, normalized, corrected) { Pre = pre };
            }
            // Deny covers the whole message, so "no" and "not now thanks" deny, while "no, clean
            // the downloads instead" does not match and is scored.
            if (Deny.IsMatch(corrected))
            {
                return new Understood(new[] { Meta("meta.deny", rawText, corrected, corrections) }, normalized, corrected) { Pre = pre };
            }

            // "why would killing this help?" after we offered an action is about THAT action, not
            // a new question about the process.
            if (ctx.LastActions.Count > 0 && WhyActionAsk.IsMatch(corrected))
            {
                // Tried only when the session holds offered actions; entities are extracted so the
                // answer can see which object was named.
                return new Understood(new[] { Meta("meta.whyAction", rawText, corrected, corrections) with { Entities = _entities.Extract(corrected), Mode = AskMode.Why } }, normalized, corrected) { Pre = pre };
            }

            // Bare order on the live action: "nuke it", "do it already", "all of it" right
            // after "want me to run a quick scan?" IS a consent. Rebind ONLY when the action
            // takes such slang; other actions keep their own gates.
            var pronounOffer = ctx.PrimaryAction;
            // Example: with a pending "cleaner.execute" offer, "ok nuke it please" is a four-token
            // pronoun order and that method accepts slang, so it confirms. The same words after a
            // restore-point offer fall through, because "safety.createRestorePoint" is not in
            // ActionAcceptsSlang.
            if (pronounOffer is not null && IsPronounOrder(corrected) && ActionAcceptsSlang(pronounOffer))
            {
                return new Understood(new[] { Meta("meta.confirm", rawText, corrected, corrections) }, normalized, corrected) { Pre = pre };
            }

            // A bare "what to do about it?" right after a findings list asks which of the
            // offered steps to take. Carry it to the chips.
            if (WhatToDoAsk.IsMatch(corrected))
            {
                // The whole message must be one of the listed what-now phrasings after optional
                // fillers; it becomes a meta.more ask in WhatToDo mode.
                return new Understood(new[] { Meta("meta.more", rawText, corrected, corrections) with { Mode = AskMode.WhatToDo } }, normalized, corrected) { Pre = pre };
            }

            // Bare follow-up order right after an answer: "why", "what does that mean",
            // "elaborate", "in detail". The user wants to keep THAT question going, not
            // start a new one.
            if (WhyAsk.IsMatch(corrected))
            {
                // WhyAsk runs before More because More also lists "why", "how come" and "what does
                // that mean"; testing it first is what gives those replies the Why mode.
                return new Understood(new[] { Meta("meta.more", rawText, corrected, corrections) with { Mode = AskMode.Why } }, normalized, corrected) { Pre = pre };
            }
            if (More.IsMatch(corrected))
            {
                // Anything else More accepts expands the last answer; entities are kept so a named
                // item can narrow it.
                return new Understood(new[] { Meta("meta.more", rawText, corrected, corrections) with { Mode = AskMode.More, Entities = _entities.Extract(corrected) } }, normalized, corrected) { Pre = pre };
            }

            // Several parts where one is a bare "more"/"why" and every other part is short filler
            // that scores as nothing ("ok. tell me more"): still a request to expand the last answer.
            if (parsed.Count > 1 && parsed.Any(s => More.IsMatch(s)))
            {
                // Every part that is not a "more" part must be at most three tokens and score no
                // intent at all; a part that wins any intent, however short, cancels this route.
                if (parsed.Where(x => !More.IsMatch(x))
                    .All(x => Normalizer.Tokenize(x).Length <= 3 && _scorer.Decide(x, _entities.Extract(x)).Winner == null))
                {
                    var moreSent = parsed.First(s => More.IsMatch(s));
                    // The mode follows the "more" part's own wording: a why phrasing gives Why, a
                    // what-to-do phrasing WhatToDo, anything else More.
                    var asked = WhyAsk.IsMatch(moreSent) ? AskMode.Why : WhatToDoAsk.IsMatch(moreSent) ? AskMode.WhatToDo : AskMode.More;
                    return new Understood(new[] { Meta("meta.more", rawText, corrected, corrections) with { Mode = asked, Entities = _entities.Extract(corrected) } }, normalized, corrected) { Pre = pre };
                }
            }

            // A check on whether the reply was a refusal or a yes/no ("so that is a no") re-asks
            // the previous task in judgement mode with its previous entities, instead of scoring
            // the words as new input. It is skipped when the previous intent was small talk, meta
            // or help.
            if (JudgmentFollowUp.IsMatch(corrected))
            {
                string? priorId = ctx.LastIntentId;
                var priorT = priorId != null ? Intents.Find(priorId) : null;
                if (priorT != null && priorT.Family is not ("smalltalk" or "meta" or "help"))
                {
                    return new Understood(new[] { new Ask
                    {
                        IntentId = priorT.Id, Intent = priorT, Entities = ctx.LastEntities ?? new Entities(),
                        Text = rawText, Normalized = corrected, Confidence = 1.0, Margin = 1.0,
                        Corrections = corrections, IsFollowUp = true, ResolvedVia = "judgment",
                        Mode = AskMode.Judgement, IsYesNo = true,
                    } }, normalized, corrected) { Pre = pre };
                }
            }
        }
        else if (Confirm.IsMatch(corrected) || Deny.IsMatch(corrected) || More.IsMatch(corrected) || WhatToDoAsk.IsMatch(corrected) || WhyAsk.IsMatch(corrected))
        {
            // A bare order/query before anything has happened. It has nothing to confirm,
            // so answer it with the fallback instead of replying with a greeting.
            return new Understood(new[] { Fallback(rawText, corrected, _entities.Extract(corrected), corrections) }, normalized, corrected) { Pre = pre };
        }

        // "clear all except shader caches": the exclusion is not the item to act on, it is the
        // thing to leave out. Strip it from the sentence BEFORE classification so it never reads
        // as a destroy verb and never creates a process/category/folder entity, then carry
        // it to the action as an exclusion.
        var excluded = new List<string>();
        // Exclusions are collected from the joined message into the one list that later goes onto
        // every ask. A message without context, or at turn zero, that was only a bare confirm,
        // deny, more or why has already been answered with a fallback above.
        corrected = StripExclusions(corrected, excluded);
        // The per-part copies are stripped with a throwaway list because their exclusions are
        // already collected; parts left empty are dropped.
        parsed = parsed.Select(s => StripExclusions(s, new List<string>())).Where(s => s.Length > 0).ToList();

        // An exclusion right after a storage or "what can I clean" answer refines that answer,
        // unless the stripped sentence plainly asks for something else.
        if (excluded.Count > 0 && ctx?.LastIntentId is "storage.freeAmount" or "cleaner.whatCanIClean"
            && Intents.Find(ctx.LastIntentId) is { } bare)
        {
            // When the stripped sentence on its own scores as storage.freeAmount or
            // cleaner.whatCanIClean, the normal path handles it; otherwise the earlier intent is
            // reused as a refinement with confidence 0.8.
            var topForFolder = _scorer.Decide(corrected, _entities.Extract(corrected)).Winner?.Intent.Id;
            if (topForFolder is not ("storage.freeAmount" or "cleaner.whatCanIClean"))
            {
                // Excluded is set before ResolvePronouns because that method copies the session's
                // exclusions only onto entities that have none; setting it first keeps this
                // message's list. isFollowUp lets a remembered size carry over when the intent
                // wants one.
                var folderE = ResolvePronouns(_entities.Extract(corrected) with { Excluded = excluded.ToArray() },
                                               bare, ctx, out _, isFollowUp: true);
                return new Understood(new[] { new Ask
                {
                    IntentId = bare.Id, Intent = bare, Entities = folderE with { Excluded = excluded.ToArray() },
                    Text = rawText, Normalized = corrected, Confidence = 0.8, Margin = 1.0, Corrections = corrections,
                    IsFollowUp = true, ResolvedVia = "exclusion",
                    WantsSteps = wantsSteps,
                } }, normalized, corrected) { Pre = pre };
            }
        }

        // Splits into at most three fragments; each is resolved on its own and then merged or
        // dropped by the rules below.
        var asks = SplitAsks(corrected, parsed);
        var results = new List<Ask>();

        // Entities named by the asks kept so far, merged slot by slot, so a later "is it safe to
        // kill it" can inherit the process named before it.
        Entities? carried = null;
        foreach (string frag in asks)
        {
            // isPart is true whenever there is more than one fragment: an unresolvable part then
            // returns null instead of a fallback, and each ask's Text is its own fragment rather
            // than the whole message.
            var rt = Resolve(frag, rawText, corrections, ctx, wantsDetail, isPart: asks.Count > 1, carried, pre);
            if (rt == null) continue;
            // The message-wide exclusion list and the steps request are applied to every fragment,
            // not only to the one where they were written.
            if (excluded.Count > 0) rt = rt with { Entities = rt.Entities with { Excluded = excluded.ToArray() } };
            if (wantsSteps) rt = rt with { WantsSteps = true };

            // A bare "why"/"more" inside a multi-part message deepens the part before it.
            if (rt.IntentId == "meta.more" && asks.Count > 1)
            {
                // A "more"/"why" fragment never stays an ask of its own: it sets the previous
                // ask's mode and asks for detail, and if it comes first it is simply dropped.
                if (results.Count > 0)
                    results[results.Count - 1] = results[results.Count - 1] with
                        { Mode = WhyAsk.IsMatch(frag) ? AskMode.Why : AskMode.More, WantsDetail = true, Text = rawText };
                continue;
            }
            // A yes/no tagged onto another part is not an answer of its own.
            if (rt.IntentId is "meta.confirm" or "meta.deny" && asks.Count > 1 && results.Count > 0)
                continue;

            // A process explanation with no process to explain is noise in a multi-part message.
            if (rt.IntentId == "perf.explainProcess" && rt.Entities.Processes.Count == 0 && !rt.Entities.HasPronoun
                && rt.Entities.Ordinal == null && asks.Count > 1)
                continue;

            // prev is the last kept ask; every rule below compares the new fragment with it alone,
            // never with older asks.
            Ask? prev = results.Count > 0 ? results[results.Count - 1] : null;
            // The intents that answer about one named thing: a file or category's safety, a
            // process's kill-safety or explanation, or a category explanation.
            bool objectAsk = rt.IntentId is "cleaner.isSafeToDelete" or "perf.killSafe" or "perf.explainProcess" or "cleaner.explainCategory";
            // True when the fragment's object came from an earlier fragment or the session rather
            // than from its own words.
            bool carriedVia = rt.ResolvedVia is "carry" or "pronoun";

            // An object carried over from a definition is already covered by that definition.
            if (prev != null && rt.ResolvedVia == "carry" && prev.Intent?.Family == "knowledge" && objectAsk)
                continue;

            // "is it safe ... and what does it clean": the scope part belongs to the safety answer.
            if (prev != null && prev.IntentId is "safety.isJalvarexSafe" or "help.doesActionDelete" or "knowledge.wsl-docker"
                && rt.IntentId == "cleaner.scope")
            {
                // The scope part is folded into the safety answer: its entities are merged into
                // the earlier ones, keeping only the scope part's NeverTouched list.
                results[results.Count - 1] = prev with
                {
                    Text = rawText, Normalized = corrected,
                    Entities = MergeCarried(prev.Entities, rt.Entities) with { NeverTouched = rt.Entities.NeverTouched },
                };
                continue;
            }

            // "what is that cache ... is it safe to delete it": one question about the same object.
            if (prev != null && carriedVia
                && prev.IntentId is "gaming.shaderCache" or "cleaner.explainCategory" or "cleaner.scope" or "perf.killSafe"
                && objectAsk)
            {
                // Two questions about the same object become one ask: the normalised texts are
                // joined, and the yes/no flag is kept if either part had it.
                results[results.Count - 1] = prev with
                {
                    Text = rawText, Normalized = prev.Normalized + " " + rt.Normalized, IsYesNo = prev.IsYesNo || rt.IsYesNo,
                };
                continue;
            }

            // "what is this process ... can I kill it": the kill-safety answer covers both.
            if (prev != null && carriedVia && prev.IntentId == "perf.explainProcess" && rt.IntentId == "perf.killSafe")
            {
                // The earlier ask is replaced in place rather than a second ask added, so carried
                // is not updated by this fragment.
                results[results.Count - 1] = prev with
                {
                    IntentId = "perf.killSafe", Intent = Intents.Find("perf.killSafe"), Text = rawText,
                    Normalized = prev.Normalized + " " + rt.Normalized, IsYesNo = true,
                };
                continue;
            }

            // "clear shader caches ... will my games still work" stays a shader-cache question.
            if (prev?.IntentId == "gaming.shaderCache" && rt.IntentId is "gaming.fpsStutter" or "gaming.boost"
                && Regex.IsMatch(rt.Normalized, @"\b(?:still|break|work|ok|okay|fine)\b", RegexOptions.IgnoreCase))
            {
                // Only follow-ups asking whether things still work (still, break, work, ok, fine)
                // are folded into the shader-cache ask; other gaming questions stay separate.
                results[results.Count - 1] = prev with
                {
                    Text = rawText, Normalized = prev.Normalized + " " + rt.Normalized, IsYesNo = true,
                };
                continue;
            }

            if (prev?.IntentId == "cleaner.whatCanIClean" && rt.IntentId == "storage.freeAmount")
            {
                results[results.Count - 1] = rt with { Text = rawText, Normalized = corrected };
                continue;
            }
            if (prev?.IntentId == "storage.freeAmount" && rt.IntentId == "cleaner.whatCanIClean")
                continue;

            // A startup list followed by a disable request becomes one disable ask that keeps any
            // object either part named.
            if (prev?.IntentId == "startup.list" && rt.IntentId == "startup.disable")
            {
                results[results.Count - 1] = rt with
                {
                    Text = rawText, Normalized = corrected, Entities = MergeCarried(prev.Entities, rt.Entities),
                };
                continue;
            }
            // A disable request followed by a list request keeps the disable ask, now carrying the
            // whole message.
            if (prev?.IntentId == "startup.disable" && rt.IntentId == "startup.list")
            {
                results[results.Count - 1] = prev with { Text = rawText, Normalized = corrected };
                continue;
            }

            // A capabilities part after an undo, privacy or "what changed" answer adds nothing and
            // is dropped.
            if (prev?.IntentId is "safety.undo" or "safety.privacy" or "safety.whatChanged" && rt.IntentId == "help.capabilities")
                continue;

            // A clarify never displaces a real answer; a real answer replaces a clarify.
            if (rt.IsClarify && prev != null && !prev.IsClarify && !prev.IsFallback)
                continue;
            // An earlier clarify is removed when this fragment resolves to a real answer, and prev
            // steps back to the ask before it so the same-intent check below compares against that
            // one. A new clarify never displaces a real answer.
            if (prev != null && prev.IsClarify && !rt.IsClarify && !rt.IsFallback)
            {
                results.RemoveAt(results.Count - 1);
                prev = results.Count > 0 ? results[results.Count - 1] : null;
            }

            // True only when both asks name a first process, the names differ ignoring case, and
            // the new one was named directly rather than carried, pronoun-bound or taken from
            // context. Example: "is chrome ok to kill ... is steam ok to kill" keeps two asks even
            // with the same intent.
            bool otherProcess = prev?.Entities.FirstProcess is { } prevProcess
                && rt.Entities.FirstProcess is { } newProcess
                && !string.Equals(prevProcess, newProcess, StringComparison.OrdinalIgnoreCase)
                && rt.ResolvedVia is not ("carry" or "pronoun" or "context");

            // Same intent with no competing process merges into the previous ask: entities are
            // merged with newer non-empty slots winning, the yes/no flag is kept if either had it,
            // and the text becomes the whole message.
            if (prev != null && prev.IntentId == rt.IntentId && !rt.IsClarify && !otherProcess)
            {
                results[results.Count - 1] = prev with
                {
                    Text = rawText, Normalized = corrected, Entities = MergeCarried(prev.Entities, rt.Entities),
                    IsYesNo = prev.IsYesNo || rt.IsYesNo,
                };
            }
            else
            {
                // Only a newly added ask feeds carried; merged fragments leave it as it was.
                results.Add(rt);
                carried = MergeCarried(carried, rt.Entities);
            }
        }

        // No fragment produced an ask, so the message gets a single fallback.
        if (results.Count == 0)
            results.Add(Fallback(rawText, corrected, _entities.Extract(corrected), corrections));

        return new Understood(results, normalized, corrected) { Pre = pre };
    }

    /// <summary>A short order aimed at a pronoun ("nuke it", "ok clear them all then").</summary>
    private static bool IsPronounOrder(string corrected)
    {
        // The six-token cap keeps longer sentences that merely start with a verb and "it" out of
        // this route.
        if (Normalizer.Tokenize(corrected).Length > 6) return false;
        // Optional fillers, one action verb, one pronoun-like object and optional trailing
        // fillers, with nothing else. Example: "ok nuke it please" matches; "clear the downloads"
        // does not, because "the downloads" is not in the object list.
        return Regex.IsMatch(corrected,
            @"^\s*(?:(?:ok|okay|alright|so|then|just|please|yeah|yes|fine|bro|dude|lol|lmao|go on|go ahead and|go ahead)[,\s]+)*(?:nuke|wipe|yeet|clear|delete|remove|kill|end|close|run|do|apply|start|launch|clean|flush|purge|zap)(?:\s+(?:it|that|this|them|those|these|that one|this one|the thing|the cache|the caches|all of it|all of them|everything))(?:\s+(?:then|please|now|jalvarex|already|for me|lol|lmao|bro|dude|man|too|as well|and go))*\s*$",
            RegexOptions.IgnoreCase);
    }

    /// <summary>Whether a verb in a consent reply fits the pending action.</summary>
    private static bool VerbFitsAction(string verb, string rpcMethod) => verb switch
    {
        "do" or "run" or "start" or "proceed" => true,
        "analyze" or "analyse" or "analysis" => rpcMethod == "cleaner.analyze",
        "map" or "scan" => rpcMethod is "storage.scan" or "duplicates.scan",
        "check" or "checkup" or "check up" => rpcMethod == "copilot.checkup",
        "clean" => rpcMethod == "cleaner.execute",
        "clear" => rpcMethod is "gaming.clearShaderCaches" or "cleaner.execute",
        "disable" or "remove" => rpcMethod is "startup.setEnabled" or "debloat.apply",
        "make" or "create" => rpcMethod == "safety.createRestorePoint",
        "resolve" or "delete" => rpcMethod is "duplicates.resolve" or "storage.delete",
        "boost" => rpcMethod == "gaming.boost",
        "end" or "close" or "pause" or "kill" => rpcMethod == "monitor.processAction",
        "apply" => rpcMethod == "debloat.apply",
        _ => false,
    };

    /// <summary>Actions a slang order ("nuke it") may confirm.</summary>
    private static bool ActionAcceptsSlang(SuggestedAction action) => action.RpcMethod switch
    {
        "gaming.clearShaderCaches" or "cleaner.execute" or "cleaner.analyze" or "duplicates.scan"
            or "copilot.checkup" or "monitor.processAction" or "storage.delete" or "duplicates.resolve"
            or "startup.setEnabled" or "safety.quarantine.purge" or "gaming.boost" or "storage.scan"
            or "debloat.apply" => true,
        _ => false,
    };

    /// <summary>
    /// Removes every exclusion phrase from the text and adds the exclusion ids it names to
    /// excluded, which the caller owns and which may already hold ids. Returns the text with
    /// whitespace runs collapsed to one space and trimmed.
    /// </summary>
    private static string StripExclusions(string corrected, List<string> excluded)
    {
        // Each matched phrase is replaced by one space; its "what" group is lower-cased and mapped
        // to an exclusion id, added once. A phrase whose item maps to no id is still removed but
        // records nothing.
        string Collect(Match m)
        {
            string? id = EntityExtractor.ExclusionId(m.Groups["what"].Value.ToLowerInvariant());
            if (id != null && !excluded.Contains(id)) excluded.Add(id);
            return " ";
        }

        corrected = ExclusionAfter.Replace(corrected, Collect);
        string stripped = ExclusionClause.Replace(corrected, Collect);
        // A "don't kill it" tail is removed only when something was excluded, so on its own it
        // still reaches the scorer.
        if (excluded.Count > 0) stripped = KeepPronoun.Replace(stripped, " ");
        // Example: "clear all except shader caches" leaves "clear all", and excluded receives
        // whatever id ExclusionId returns for "shader caches".
        return Regex.Replace(stripped, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Combines two entity sets slot by slot: a non-empty slot in next replaces the earlier one, an
    /// empty one keeps it. Fields not listed, such as pronoun flags and the ordinal, come from
    /// sofar. Example: sofar holding process "chrome" and next holding only a category gives both.
    /// </summary>
    private static Entities MergeCarried(Entities? sofar, Entities next)
    {
        // With nothing accumulated yet, next is taken as it is.
        if (sofar == null) return next;
        return sofar with
        {
            Processes = next.Processes.Count > 0 ? next.Processes : sofar.Processes,
            Categories = next.Categories.Count > 0 ? next.Categories : sofar.Categories,
            Folders = next.Folders.Count > 0 ? next.Folders : sofar.Folders,
            Drives = next.Drives.Count > 0 ? next.Drives : sofar.Drives,
            Service = next.Service ?? sofar.Service,
            Bytes = next.Bytes ?? sofar.Bytes,
            Excluded = next.Excluded.Count > 0 ? next.Excluded : sofar.Excluded,
        };
    }

    /// <summary>Fills an object-less or pronoun part from what an earlier part named.</summary>
    private static Entities Inherit(Entities own, Entities carried, out bool inherited)
    {
        inherited = false;
        var result = own;
        // A part is open when it uses a pronoun or names no process, category, folder, drive or
        // service; a part that names its own object and has no pronoun inherits nothing.
        bool open = own.HasPronoun || own.HasFolderPronoun
            || (own.Processes.Count == 0 && own.Categories.Count == 0 && own.Folders.Count == 0 && own.Drives.Count == 0 && own.Service == null);
        if (!open) return own;

        // Carried processes are copied with Via set to "carry", so later steps can tell they were
        // not written in this part.
        if (own.Processes.Count == 0 && carried.Processes.Count > 0)
        {
            result = result with { Processes = carried.Processes.Select(p => p with { Via = "carry" }).ToArray() };
            inherited = true;
        }
        // Categories, folders and the service are only inherited when the part names no process of
        // its own, so an explicit process is not mixed with the earlier part's other objects.
        if (own.Categories.Count == 0 && carried.Categories.Count > 0 && own.Processes.Count == 0)
        {
            result = result with { Categories = carried.Categories };
            inherited = true;
        }
        if (own.Folders.Count == 0 && carried.Folders.Count > 0 && own.Processes.Count == 0)
        {
            result = result with { Folders = carried.Folders };
            inherited = true;
        }
        if (own.Service == null && carried.Service != null && own.Processes.Count == 0)
        {
            result = result with { Service = carried.Service };
            inherited = true;
        }
        // Drives are inherited only on an explicit pronoun, not merely because the part is
        // object-less.
        if (own.Drives.Count == 0 && carried.Drives.Count > 0 && (own.HasPronoun || own.HasFolderPronoun))
        {
            result = result with { Drives = carried.Drives };
            inherited = true;
        }
        // Example: in "what is chrome and is it ok to kill it", the second half has a pronoun and
        // no process, so it receives chrome with Via "carry" and inherited becomes true.
        return result;
    }

    /// <summary>The object named in an action label ("Disable Steam at startup" -> "Steam").</summary>
    public static string? ActionTarget(SuggestedAction action)
    {
        // A null label is read as empty and yields null. The lazy group stops before a trailing
        // parenthesis and before tails such as "at startup" or "for now": "Disable Steam at
        // startup" gives "Steam", and a label not starting with one of the listed verbs gives
        // null.
        var m = ActionLabelTarget.Match(action.Label ?? "");
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// "is that safe?", "undo it", "do it" aimed at the action we just offered: answer about
    /// THAT action rather than the pronoun's literal reading.
    /// </summary>
    private Ask? BindToLastAction(string fragment, Entities entities, SessionContext ctx, string original, bool isPart,
        List<(string From, string To)> corrections, bool wantsDetail)
    {
        var action = ctx.PrimaryAction;
        // Nothing is on offer, so the pronoun cannot point at an action.
        if (action is null) return null;
        var obj = PronounObject.Match(fragment);
        // The fragment must aim a pronoun at an action ("is it safe", "undo that", "what will it
        // do"); otherwise normal scoring handles it.
        if (!obj.Success) return null;
        // "delete that is ..."-style wording means the pronoun opens a clause about something
        // else, so it is not bound.
        if (Regex.IsMatch(fragment, @"\b(?:delet|remov|clean|clear|clos|kill|end|disabl|run|do|nuk|wip)\w* (?:that|it|this) (?:is|s|was|are|which|what)\b", RegexOptions.IgnoreCase))
            return null;

        // Only the text before the pronoun phrase is checked for a question word. Example: "what
        // will that do" binds, because the phrase starts at index 0, while "what is chrome is it
        // safe" does not, because "what" comes before "is it safe".
        string before = fragment.Substring(0, obj.Index);
        if (Regex.IsMatch(before, @"\b(?:what|which|why|how|where|when|tell me|show me)\b", RegexOptions.IgnoreCase)
            && !Regex.IsMatch(obj.Value, @"^what (?:does|will|would)\b", RegexOptions.IgnoreCase))
            return null;
        // A symptom before the pronoun is a complaint about the machine, not about the action.
        if (Regex.IsMatch(before, @"\b(?:noise|noisy|loud|hot|warm|slow|sluggish|fan|fans|crash|crashes|crashed|freeze|freezes|froze|frozen|stutter|stutters|lag|laggy|blue screen|restarts itself|beeps|whirring|grinding|clicking|smell|overheat|overheating|hangs|hang)\b", RegexOptions.IgnoreCase))
            return null;
        // A wh- or tell/show lead rules binding out, except the "what does/will/would that ..."
        // form after optional fillers.
        if (NotYesNo.IsMatch(fragment)
            && !Regex.IsMatch(fragment, @"^\s*(?:(?:so|ok|okay|and|but|um|uh|hmm|wait|jalvarex|hey)[,\s]+)*what (?:does|will|would) (?:that|it|this)\b", RegexOptions.IgnoreCase))
            return null;

        // Binding needs a previous task answer; after small talk, meta or help there is nothing to
        // tie the pronoun to.
        var last = ctx.LastIntentId is { } lastId ? Intents.Find(lastId) : null;
        if (last == null || last.Family is "smalltalk" or "meta" or "help") return null;
        // Questions naming this program or app itself are left to their own intents.
        if (Regex.IsMatch(fragment, @"\b(?:this program|this app|the app|this tool|cydelix|jalvarex|this software|the program)\b", RegexOptions.IgnoreCase))
            return null;

        // A program named before the pronoun is what the pronoun points at.
        var pronounAt = Regex.Match(fragment, @"\b(?:that|it|this)\b", RegexOptions.IgnoreCase);
        // Only processes found as "exe", "alias" or "live" count. Example: "chrome.exe, is it
        // safe" names chrome before "it", so the pronoun is taken to mean chrome rather than the
        // offered action.
        if (pronounAt.Success && entities.Processes.Any(p =>
                p.Via is "exe" or "alias" or "live"
                && fragment.IndexOf(p.Raw, StringComparison.OrdinalIgnoreCase) is var at && at >= 0 && at < pronounAt.Index))
            return null;

        // Stop, kill and close wording binds only to process or startup actions; the same words
        // after any other offer are treated as a new request.
        if (Regex.IsMatch(fragment, @"\b(?:close|closing|kill|killing|end|ending|quit|stop|stopping|pause|pausing)\b", RegexOptions.IgnoreCase)
            && action.RpcMethod is not ("monitor.processAction" or "startup.setEnabled"))
            return null;

        // Undo wording wins outright; safety wording counts only when the fragment is not an
        // order; an order is an imperative that is neither.
        bool undo = UndoWords.IsMatch(fragment);
        bool safety = SafetyWords.IsMatch(fragment) && !IsImperativeSentence(fragment);
        bool order = !safety && !undo && IsImperativeSentence(fragment);
        // The object of a safety answer comes from the action's label, or else from the last
        // process discussed.
        string? target = ActionTarget(action) ?? ctx.LastProcess;

        // An undo question becomes the undo answer, a bare order becomes consent to the action,
        // and a fragment that is neither a safety question nor an order stays unbound.
        if (undo) return Make("safety.undo", entities, true, false);
        if (order) return Make("meta.confirm", entities, false, true);
        if (!safety) return null;

        // With a known target the process list is replaced by that one name marked "chip";
        // otherwise the fragment's own processes are kept.
        IReadOnlyList<ProcessRef> targetProcesses = target != null
            ? new[] { new ProcessRef(target, target, "chip") }
            : entities.Processes;

        // Each pending method maps to the intent that answers its safety. Example: a pending
        // "monitor.processAction" labelled "End chrome.exe" plus "is it safe" gives perf.killSafe
        // for "chrome.exe"; scans, cleanups and deletions go to the "does this delete" answer, and
        // unlisted methods leave the fragment unbound.
        return action.RpcMethod switch
        {
            "startup.setEnabled" => Make("startup.disable", entities with { Processes = targetProcesses }, true, false),
            "monitor.processAction" => Make("perf.killSafe", entities with { Processes = targetProcesses }, true, false),
            "gaming.clearShaderCaches" => Make("gaming.shaderCache", entities with { Categories = new[] { "gaming.shadercache" } }, true, false),
            "gaming.boost" => Make("gaming.boost", entities, true, false),
            "safety.createRestorePoint" => Make("safety.restorePoints", entities, true, false),
            "duplicates.resolve" or "storage.scan" or "optimize.run" or "cleaner.execute" or "cleaner.analyze"
                or "duplicates.scan" or "copilot.checkup" or "storage.delete" or "debloat.apply"
                or "startup.setServiceStartType" => Make("help.doesActionDelete", entities, true, false),
            _ => null,
        };

        // Builds the bound ask with confidence 0.8, marked as a follow-up resolved via
        // "chip-pronoun"; returns null if the intent id is not registered.
        Ask? Make(string id, Entities e, bool yesNo, bool imperative)
        {
            var intent = Intents.Find(id);
            if (intent == null) return null;
            return new Ask
            {
                IntentId = id, Intent = intent, Entities = e, Text = isPart ? fragment : original,
                Normalized = fragment, Confidence = 0.8, Margin = 1.0, WantsDetail = wantsDetail,
                IsFollowUp = true, ResolvedVia = "chip-pronoun", Corrections = corrections,
                IsYesNo = yesNo, IsImperative = imperative,
            };
        }
    }

    /// <summary>Resolves one fragment to an ask, using the conversation for pronouns and follow-ups.</summary>
    private Ask? Resolve(string fragment, string original, List<(string From, string To)> corrections, SessionContext? ctx,
        bool wantsDetail, bool isPart, Entities? carried, Preprocessed pre)
    {
        var ents = _entities.Extract(fragment);
        bool inherited = false;
        // Inheriting runs before scoring so the scorer sees the carried object; inherited then
        // steers several branches below.
        if (carried != null) ents = Inherit(ents, carried, out inherited);
        var decision = _scorer.Decide(fragment, ents);
        // The default route label; later branches may replace it.
        string? via = inherited ? "carry" : null;
        // The yes/no flag also honours a yes/no demand found by the preprocessor.
        bool isYesNo = IsYesNoQuestion(fragment) || pre.YesNoDemanded;
        bool isImperative = IsImperativeSentence(fragment);
        // A fragment of a multi-part message keeps its own text; a whole message keeps the user's
        // original wording.
        string text = isPart ? fragment : original;

        // A bare "restore" could mean the vault, a restore point or an undo: ask which.
        if (BareRestore.IsMatch(fragment))
        {
            // A bare "restore" returns a clarify offering the vault, restore points and undo,
            // skipping any of those intents that is not registered; confidence 0.3 and margin 0
            // mark it as unresolved.
            var options = new[] { "safety.vault", "safety.restorePoints", "safety.undo" }
                .Select(id => Intents.Find(id))
                .Where(i => i != null)
                .Select(i => new IntentCandidate(i!, 1.0, Array.Empty<string>()))
                .ToList();
            return new Ask
            {
                IntentId = "clarify", Entities = ents, Text = text, Normalized = fragment, Confidence = 0.3, Margin = 0,
                ClarifyOptions = options, Ranked = decision.Ranked, WantsDetail = wantsDetail, Corrections = corrections,
                IsYesNo = false, IsImperative = true,
            };
        }

        // Action binding is tried only after the first turn, and only when the pronoun belongs to
        // this fragment rather than an object carried from an earlier part.
        if (ctx is { Turn: > 0 } && !inherited && ents.HasPronoun)
        {
            var bound = BindToLastAction(fragment, ents, ctx, original, isPart, corrections, wantsDetail);
            if (bound != null) return bound;
        }

        int tokenCount = Normalizer.Tokenize(fragment).Length;
        // judgment is a short, object-less verdict remark of at most eight tokens such as "is that
        // normal"; bareFollowUp is an object-less pronoun fragment of at most six tokens, or any
        // judgment.
        bool judgment = ents.IsEmpty && tokenCount <= 8 && Judgment.IsMatch(fragment);
        bool bareFollowUp = (ents.HasPronoun && ents.IsEmpty && tokenCount <= 6) || judgment;
        var last = ctx?.LastIntentId is { } lastId ? Intents.Find(lastId) : null;
        // Small talk, meta and help cannot be continued. With no session, last is null and
        // lastIsTask is false, which is what lets later branches dereference ctx after checking
        // lastIsTask.
        bool lastIsTask = last != null && last.Family is not ("smalltalk" or "meta" or "help");

        // "what is number 3" / "kill the second one" after a process list.
        if (ctx != null && ents.Ordinal is int ordinal && ents.Processes.Count == 0 && ctx.LastListItems.Count > 0
            && (ctx.LastListIntentId ?? ctx.LastIntentId) is { } listId
            && Intents.Find(listId)?.Family == "performance"
            && (WhatIsIt.IsMatch(fragment) || VirusAsk.IsMatch(fragment)
                || Regex.IsMatch(fragment, @"\b(?:what|which|who)\b.*\b(?:one|that|this)\b|\b(?:kill|close|end|pause|stop)\b")))
        {
            // Ordinals apply only to a performance list remembered in the session, when the
            // fragment names no process and asks what/which or uses a kill-type verb. A "what" or
            // virus question explains the item; anything else is a kill-safety ask.
            var ordinalIntent = Intents.Find(VirusAsk.IsMatch(fragment) || WhatIsIt.IsMatch(fragment) || Regex.IsMatch(fragment, @"\bwhat\b")
                ? "perf.explainProcess" : "perf.killSafe");
            if (ordinalIntent != null)
            {
                // Ordinals are one-based and -1 means the last item. Example: with five remembered
                // items, "number 3" gives index 2 and "the last one" index 4; an index outside the
                // list falls through to the later checks.
                int index = ordinal == -1 ? ctx.LastListItems.Count - 1 : ordinal - 1;
                if (index >= 0 && index < ctx.LastListItems.Count)
                {
                    string item = ctx.LastListItems[index];
                    return new Ask
                    {
                        IntentId = ordinalIntent.Id, Intent = ordinalIntent,
                        Entities = ents with { Processes = new[] { new ProcessRef(item, item, "ordinal") } },
                        Text = text, Normalized = fragment, Confidence = 0.8, Margin = 1.0, Ranked = decision.Ranked,
                        WantsDetail = wantsDetail, IsFollowUp = true, ResolvedVia = "ordinal", Corrections = corrections,
                        IsYesNo = isYesNo || VirusAsk.IsMatch(fragment), IsImperative = isImperative,
                    };
                }
            }
        }

        // "disable those ones" right after a startup list.
        if (ctx != null && last?.Family == "startup"
            && decision.Winner?.Intent.Family is not ("startup" or "safety" or "gaming")
            && StartupVerb.IsMatch(fragment)
            && Regex.IsMatch(fragment, @"\b(?:ones|one|things|items|entries|all|everything|rest|office|adobe|these|those|them|it)\b"))
        {
            // After a startup answer, a startup verb with a plural or pronoun reference ("disable
            // those ones") becomes a disable request with confidence 0.7, unless the scorer
            // already chose a startup, safety or gaming intent.
            var disable = Intents.Find("startup.disable");
            if (disable != null)
            {
                return new Ask
                {
                    IntentId = disable.Id, Intent = disable, Entities = ents, Text = text, Normalized = fragment,
                    Confidence = 0.7, Margin = 1.0, Ranked = decision.Ranked, WantsDetail = wantsDetail,
                    IsFollowUp = true, ResolvedVia = "context", Corrections = corrections, IsYesNo = isYesNo, IsImperative = true,
                };
            }
        }

        // "what is that?" about the process we last talked about.
        if (bareFollowUp && !inherited && ctx?.LastProcess != null && WhatIsIt.IsMatch(fragment))
        {
            // An object-less "what is that" with no carried object explains the process discussed
            // last, with confidence 0.6.
            var explain = Intents.Find("perf.explainProcess");
            if (explain != null)
            {
                return new Ask
                {
                    IntentId = explain.Id, Intent = explain,
                    Entities = ents with { Processes = new[] { new ProcessRef(ctx.LastProcess, ctx.LastProcess, "context") } },
                    Text = text, Normalized = fragment, Confidence = 0.6, Margin = 1.0, Ranked = decision.Ranked,
                    WantsDetail = wantsDetail, IsFollowUp = true, ResolvedVia = "pronoun", Corrections = corrections,
                    IsYesNo = isYesNo, IsImperative = isImperative,
                };
            }
        }

        var winner = decision.Winner;
        // A winner is weak when it scores below its own threshold and shares neither id nor family
        // with the previous intent. Example: a cleaner intent scoring 0.3 against a 0.5 threshold
        // after a performance answer is weak; the same score after another cleaner answer is not.
        bool weakWinner = winner != null && winner.Score < winner.Intent.Threshold
            && winner.Intent.Id != last?.Id && winner.Intent.Family != last?.Family;

        // A pronoun after a service explanation stays on that service.
        if (bareFollowUp && !inherited && ctx?.LastService != null && last?.Id == "services.explain"
            && decision.Winner?.Intent.Family is "startup" or "performance")
        {
            // A bare pronoun after a service explanation that the scorer hears as startup or
            // performance stays on that service, with the session's service put into the entities.
            return new Ask
            {
                IntentId = last.Id, Intent = last, Entities = ents with { Service = ctx.LastService },
                Text = text, Normalized = fragment, Confidence = 0.6, Margin = 1.0, Ranked = decision.Ranked,
                WantsDetail = wantsDetail, IsFollowUp = true, ResolvedVia = "pronoun", Corrections = corrections,
                IsYesNo = isYesNo, IsImperative = isImperative,
            };
        }

        // "is that normal?" judges the previous answer.
        if (judgment && !inherited && lastIsTask && !(ctx!.LastWasClarify && ctx.LastQuickReplies.Count > 0))
        {
            // The previous task is answered again in judgement mode with pronouns filled from the
            // session. This is skipped right after a clarify with chips, where the reply may be a
            // chip pick.
            var judged = ResolvePronouns(ents, last, ctx, out var judgedVia);
            return new Ask
            {
                IntentId = last!.Id, Intent = last, Entities = judged, Text = text, Normalized = fragment,
                Confidence = 0.5, Margin = 1.0, Ranked = decision.Ranked, WantsDetail = wantsDetail,
                IsFollowUp = true, ResolvedVia = judgedVia ?? "judgment", Corrections = corrections,
                Mode = AskMode.Judgement, IsYesNo = true, IsImperative = false,
            };
        }

        // Clear social replies that the continuation rule below must leave alone.
        bool smallTalkWinner = decision.Winner?.Intent.Id is "smalltalk.thanks" or "smalltalk.bye" or "smalltalk.ack"
            or "smalltalk.greeting" or "smalltalk.joke" or "smalltalk.howAreYou";

        // A bare pronoun follow-up that scores weakly continues the previous task.
        if (bareFollowUp && !inherited && lastIsTask && !smallTalkWinner
            && (decision.IsClarify || weakWinner || decision.Winner?.Intent.Family is "smalltalk" or "meta" or "help")
            && !(ctx!.LastWasClarify && ctx.LastQuickReplies.Count > 0))
        {
            // On a bare pronoun, a clarify, a weak winner or a small talk, meta or help winner not
            // in the list above continues the previous task with confidence 0.5.
            var resolved = ResolvePronouns(ents, last, ctx, out var resolvedVia);
            return new Ask
            {
                IntentId = last!.Id, Intent = last, Entities = resolved, Text = text, Normalized = fragment,
                Confidence = 0.5, Margin = 1.0, Ranked = decision.Ranked, WantsDetail = wantsDetail,
                IsFollowUp = true, ResolvedVia = resolvedVia ?? "pronoun", Corrections = corrections,
                IsYesNo = isYesNo, IsImperative = isImperative,
            };
        }

        if (decision.IsClarify)
        {
            // An ambiguous score returns the scorer's clarify options. Pronouns are filled with no
            // intent, so only the process, drive and folder slots can be filled; category,
            // service, size and exclusions need an intent family.
            return new Ask
            {
                IntentId = "clarify", Entities = ResolvePronouns(ents, null, ctx, out _), Text = text, Normalized = fragment,
                Confidence = decision.Confidence, Margin = decision.Margin, ClarifyOptions = decision.ClarifyOptions,
                Ranked = decision.Ranked, WantsDetail = wantsDetail, Corrections = corrections,
                IsYesNo = isYesNo, IsImperative = isImperative,
            };
        }

        var intent = decision.Winner?.Intent;
        bool followUp = false;

        // "and the gpu?" after a temperature answer.
        if (ctx?.LastIntentId is { } thermId && thermId.StartsWith("therm.", StringComparison.Ordinal))
        {
            // After a temperature answer, "and the gpu" switches to the matching temperature
            // intent even if the scorer picked something else or nothing.
            var part = ThermalPartFollowUp.Match(fragment);
            if (part.Success && Intents.Find(ThermalPartIntent(part.Groups[1].Value)) is { } thermal)
            {
                intent = thermal;
                followUp = true;
                via = "follow-up";
            }
        }

        // A fragment of at most eight tokens whose only object is a drive.
        bool driveOnly = ents.Drives.Count > 0 && ents.Processes.Count == 0 && ents.Categories.Count == 0
            && ents.Folders.Count == 0 && ents.Service == null && tokenCount <= 8;

        // Nothing matched: a short part with an object, a "what about ..." lead or a pronoun
        // continues the previous task.
        if (intent == null && ctx?.LastIntentId is { } priorId && Intents.Find(priorId) is { } prior
            && prior.Family is not ("smalltalk" or "meta" or "help"))
        {
            string[] tokens = Normalizer.Tokenize(fragment);
            // A fragment of at most six tokens that names any entity.
            bool shortWithObject = tokens.Length <= 6 && !ents.IsEmpty;
            bool leadIn = FollowUpLead.IsMatch(fragment) && !ents.IsEmpty;
            bool noObject = ents.Processes.Count == 0 && ents.Drives.Count == 0 && ents.Categories.Count == 0
                && ents.Folders.Count == 0 && ents.Service == null;
            // A pronoun continues the task in up to eight tokens, or up to twelve when the
            // fragment names no object.
            bool pronoun = ents.HasPronoun && (tokens.Length <= 8 || (noObject && tokens.Length <= 12));
            if (shortWithObject || leadIn || pronoun)
            {
                intent = prior;
                followUp = true;
                // The route label prefers a lead-in, then a pronoun, then a bare object.
                via = leadIn ? "follow-up" : pronoun ? "pronoun" : "entity-only";
                // Right after a clarify with chips, the scorer's top-ranked candidate is used even
                // though it did not win outright.
                if (ctx.LastWasClarify && ctx.LastQuickReplies.Count > 0 && decision.Ranked.Count > 0)
                {
                    intent = decision.Ranked[0].Intent;
                    via = "clarify-follow-up";
                }
                // A drive-only fragment after an unrelated task asks about that drive's space
                // instead of continuing the task; storage, cleaner and knowledge intents keep the
                // drive themselves. After a checkup the drive-space intent is used as well.
                if (driveOnly && prior.Family is not ("storage" or "cleaner")
                    && !prior.Id.StartsWith("knowledge.", StringComparison.Ordinal)
                    && Intents.Find("storage.driveSpace") is { } driveSpace)
                    intent = driveSpace;
                if (driveOnly && prior.Id == "checkup.run" && Intents.Find("storage.driveSpace") is { } checkupDrive)
                    intent = checkupDrive;
            }
        }

        // "what about D:" on its own asks about that drive's space.
        if (intent == null && driveOnly && !ents.HasPronoun && Intents.Find("storage.driveSpace") is { } drive)
        {
            // A lone drive with no pronoun asks about that drive's space.
            intent = drive;
            via ??= "entity-only";
        }

        // Within a multi-part message an unresolved fragment returns null and the caller skips it;
        // a whole message gets a fallback with any pronouns filled from the session.
        if (intent == null && isPart) return null;
        if (intent == null)
            return Fallback(original, fragment, ResolvePronouns(ents, null, ctx, out _), corrections) with { IsYesNo = isYesNo, IsImperative = isImperative };

        string? pronounVia = null;
        // Inherited entities are not filled again from the session, so the carried object is not
        // replaced by the last process or drive discussed. A route found while filling pronouns
        // takes precedence over the label chosen above.
        var finalEntities = inherited ? ents : ResolvePronouns(ents, intent, ctx, out pronounVia, followUp);
        // An intent taken from context without a scorer winner gets confidence 0.5; otherwise the
        // scorer's confidence and margin are kept.
        return new Ask
        {
            IntentId = intent.Id, Intent = intent, Entities = finalEntities, Text = text, Normalized = fragment,
            Confidence = decision.Winner == null ? 0.5 : decision.Confidence, Margin = decision.Margin,
            Ranked = decision.Ranked, WantsDetail = wantsDetail, IsFollowUp = followUp || inherited,
            ResolvedVia = inherited ? "carry" : pronounVia ?? via, Corrections = corrections,
            IsYesNo = isYesNo, IsImperative = isImperative,
        };
    }

    /// <summary>
    /// Maps the part named in "and the gpu" to a temperature intent; every name not listed (ssd,
    /// nvme, hard drive, drive, disk) maps to the drive temperature.
    /// </summary>
    private static string ThermalPartIntent(string part) => part.ToLowerInvariant() switch
    {
        "cpu" or "processor" => "therm.cpu",
        "gpu" or "graphics card" or "video card" => "therm.gpu",
        "battery" => "therm.battery",
        _ => "therm.drive",
    };

    /// <summary>Fills pronouns and ordinals from the conversation, for the slots the intent uses.</summary>
    private static Entities ResolvePronouns(Entities e, IntentDef? intent, SessionContext? ctx, out string? via, bool isFollowUp = false)
    {
        via = null;
        // Without a session there is nothing to fill from.
        if (ctx == null) return e;
        var result = e;
        // The entity kinds the intent boosts or requires; no intent means an empty list.
        string[] wanted = intent == null ? Array.Empty<string>() : intent.EntityBoosts.Concat(intent.RequiredEntities).ToArray();

        if (e.Ordinal is int ordinal && ctx.LastListItems.Count > 0)
        {
            int index = ordinal == -1 ? ctx.LastListItems.Count - 1 : ordinal - 1;
            // The same one-based ordinal rule as in Resolve fills a process only when none is
            // named and the intent wants a process, is a performance or startup intent, or is
            // absent.
            if (index >= 0 && index < ctx.LastListItems.Count && e.Processes.Count == 0
                && (wanted.Contains("process") || intent == null || intent.Family == "performance" || intent.Family == "startup"))
            {
                string item = ctx.LastListItems[index];
                result = result with { Processes = new[] { new ProcessRef(item, item, "ordinal") } };
                via = "ordinal";
            }
        }

        // The last process fills the slot only for performance, startup or gaming intents (or no
        // intent), and only on a pronoun or when the intent requires a process; a process that is
        // merely boosted is not enough without a pronoun.
        if (result.Processes.Count == 0 && ctx.LastProcess is { } lastProcess
            && (e.HasPronoun || wanted.Contains("process"))
            && (intent == null || intent.Family is "performance" or "startup" or "gaming")
            && (e.HasPronoun || (wanted.Contains("process") && intent != null && intent.RequiredEntities.Contains("process"))))
        {
            result = result with { Processes = new[] { new ProcessRef(lastProcess, lastProcess, "context") } };
            // via keeps the first route set, so an ordinal fill is still reported when later slots
            // are filled by pronoun.
            via ??= "pronoun";
        }

        // The last drive fills a pronoun only for storage or cleaner intents, or when there is no
        // intent.
        if (result.Drives.Count == 0 && ctx.LastDrive is { } lastDrive && e.HasPronoun
            && (intent == null || intent.Family is "storage" or "cleaner"))
        {
            result = result with { Drives = new[] { new DriveRef(lastDrive, null, "context") } };
            via ??= "pronoun";
        }

        // A folder pronoun, or a plain pronoun with the folder-contents intent, fills the last
        // folder, and only for the listed folder-based intents or no intent.
        if (result.Folders.Count == 0 && ctx.LastFolder is { } lastFolder
            && (e.HasFolderPronoun || (e.HasPronoun && intent?.Id == "storage.folderContents"))
            && (intent == null || intent.Id is "storage.folderContents" or "cleaner.isSafeToDelete" or "cleaner.run" or "storage.oldFiles" or "storage.biggestFiles"))
        {
            result = result with { Folders = new[] { lastFolder } };
            via ??= "pronoun";
        }

        // The last category is used only for cleaner intents and only when no folder was filled,
        // so a folder reference takes priority.
        if (result.Categories.Count == 0 && ctx.LastCategory is { } lastCategory && e.HasPronoun
            && intent?.Family == "cleaner" && result.Folders.Count == 0)
        {
            result = result with { Categories = new[] { lastCategory } };
            via ??= "pronoun";
        }

        // The last service fills a pronoun only for startup intents.
        if (result.Service == null && ctx.LastService is { } lastService && e.HasPronoun && intent?.Family == "startup")
        {
            result = result with { Service = lastService };
            via ??= "pronoun";
        }

        // The last size is reused when the intent wants a size and the fragment has a pronoun or
        // is a follow-up; the route becomes "follow-up" in the latter case.
        if (result.Bytes == null && ctx.LastBytes is long lastBytes && wanted.Contains("size") && (e.HasPronoun || isFollowUp))
        {
            result = result with { Bytes = lastBytes };
            via ??= isFollowUp ? "follow-up" : "pronoun";
        }

        // Session-wide exclusions carry onto storage, cleaner and gaming asks that named none of
        // their own; this never changes via.
        if (result.Excluded.Count == 0 && ctx.Excluded.Count > 0 && intent?.Family is "storage" or "cleaner" or "gaming")
            result = result with { Excluded = ctx.Excluded };

        return result;
    }

    /// <summary>
    /// Splits a message into at most three asks: a glossary clause beside a real request,
    /// sentences that each start their own ask, strong separators, then "X and Y" where
    /// both halves score as different tasks.
    /// </summary>
    public List<string> SplitAsks(string corrected, IReadOnlyList<string>? sentences = null)
    {
        // The unsplit message, returned whenever no split rule applies.
        var whole = new List<string> { corrected };

        // First rule: a glossary question ("what is a restore point") beside a real request.
        var glossary = GlossaryClause.Match(corrected);
        if (glossary.Success
            && _scorer.Decide(glossary.Value.Trim(), _entities.Extract(glossary.Value.Trim())).Winner?.Intent.Id == "help.glossary")
        {
            // The clause is cut out and spaces collapsed. The remainder needs at least three
            // tokens and, with several semicolon parts, at least one part that is not a glossary
            // clause and reads as an ask.
            string rest = Regex.Replace(corrected.Remove(glossary.Index, glossary.Length), @"\s+", " ").Trim();
            if (Normalizer.Tokenize(rest).Length >= 3
                && (sentences == null || sentences.Count <= 1 || sentences.Any(s => !GlossaryClause.IsMatch(s) && IsAskLike(s))))
            {
                // The remainder must win an intent other than the glossary.
                var restWinner = _scorer.Decide(rest, _entities.Extract(rest)).Winner;
                if (restWinner != null && restWinner.Intent.Id != "help.glossary")
                {
                    string term = glossary.Value.Trim();
                    // The term goes second when the clause starts at or beyond half the
                    // remainder's length, otherwise first. Example: in "what is a restore point
                    // and make one for me" the clause starts at index 0, so the term comes first.
                    var ordered = glossary.Index >= rest.Length / 2
                        ? new List<string> { rest, term }
                        : new List<string> { term, rest };
                    // Only the remainder is split again; the total is capped at three.
                    return ordered.SelectMany(p => p == rest ? SplitAsks(rest) : new List<string> { p }).Take(3).ToList();
                }
            }
        }

        // Second rule: semicolon parts are grouped so that each group starts at a part that reads
        // as a new ask.
        if (sentences != null && sentences.Count > 1)
        {
            var groups = new List<string>();
            string pending = "";
            foreach (string sentence in sentences)
            {
                var ents = _entities.Extract(sentence);
                var decision = _scorer.Decide(sentence, ents);
                bool barePronoun = ents.HasPronoun && ents.IsEmpty && Normalizer.Tokenize(sentence).Length <= 6;
                // A part starts an ask when it scores an intent or a clarify, reads as an ask, and
                // is neither a verdict remark nor a short bare pronoun.
                bool startsAsk = (decision.Winner != null || decision.IsClarify)
                    && IsAskLike(sentence) && !Judgment.IsMatch(sentence) && !barePronoun;
                if (startsAsk)
                {
                    groups.Add((pending + " " + sentence).Trim());
                    pending = "";
                }
                else if (groups.Count > 0 && pending.Length == 0)
                {
                    // A non-ask part right after a group joins that group.
                    groups[groups.Count - 1] = groups[groups.Count - 1] + " " + sentence;
                }
                else
                {
                    // Otherwise non-ask parts accumulate and are prefixed to the next group that
                    // starts.
                    pending = (pending + " " + sentence).Trim();
                }
            }
            if (pending.Length > 0)
            {
                // Leftover parts join the last group, or form the only group.
                if (groups.Count > 0) groups[groups.Count - 1] = groups[groups.Count - 1] + " " + pending;
                else groups.Add(pending);
            }
            if (groups.Count >= 2)
            {
                // Groups become separate asks only when at least two score, with at least two
                // different ids. If exactly one group scores, the whole message is kept together;
                // in any other case the later rules are tried.
                var ids = groups.Select(p => _scorer.Decide(p, _entities.Extract(p))).Select(WinnerId).ToList();
                if (ids.Count(id => id != null) >= 2 && ids.Where(id => id != null).Distinct().Count() >= 2)
                    return groups.Take(3).ToList();
                if (ids.Count(id => id != null) == 1)
                    return whole;
            }
        }

        // Third rule: split at strong separators such as "?", "then", "also", "plus" or "next".
        // One-token pieces are ignored, and at least two remaining pieces must score with
        // different ids.
        var parts = StrongSeparators.Split(corrected).Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        if (parts.Count > 1)
        {
            var asks = parts.Where(p => Normalizer.Tokenize(p).Length >= 2).ToList();
            var ids = asks.Select(p => _scorer.Decide(p, _entities.Extract(p))).Select(WinnerId).ToList();
            if (asks.Count >= 2 && ids.Count(id => id != null) >= 2 && ids.Where(id => id != null).Distinct().Count() >= 2)
                return asks.Take(3).ToList();
        }

        // Last rule: each " and " is tried from left to right, and the first joint that passes
        // every check splits the message.
        foreach (Match joint in Regex.Matches(corrected, @"\s+and\s+", RegexOptions.IgnoreCase))
        {
            string left = corrected.Substring(0, joint.Index).Trim();
            string right = corrected.Substring(joint.Index + joint.Length).Trim();
            // Both halves need at least two tokens.
            if (Normalizer.Tokenize(left).Length < 2 || Normalizer.Tokenize(right).Length < 2) continue;
            // "docker system prune and ..." — never split inside a command.
            if (CommandSpan.IsMatch(string.Join(' ', left.Split(' ').TakeLast(3)))
                || CommandSpan.IsMatch(string.Join(' ', right.Split(' ').Take(3))))
                continue;
            // "can you look at my pc and ..." is one request.
            if (Regex.IsMatch(left, @"^\s*(?:(?:can|could|would|will|please) (?:you|u)(?: please| just)?|just|please) (?:look|check|have a look|take a look|go|see|open|read|scan|analyze|analyse) (?:at |into |through |over )?(?:my|the|this|it)?\s*(?:pc|computer|laptop|machine|system|drive|disk|it|things|everything)?\s*$", RegexOptions.IgnoreCase))
                continue;

            var leftEnts = _entities.Extract(left);
            var leftDecision = _scorer.Decide(left, leftEnts);
            // The right half is scored with the left's entities inherited, so in "kill chrome and
            // is it ok" the right half is scored as being about chrome.
            var rightDecision = _scorer.Decide(right, Inherit(_entities.Extract(right), leftEnts, out _));
            if (leftDecision.Winner == null || rightDecision.Winner == null
                || leftDecision.Winner.Intent.Id == rightDecision.Winner.Intent.Id)
                continue;

            // A right half that describes a state ("my pc is hot") splits only when both halves
            // clear their thresholds and belong to different families; a right half that opens
            // like a question or command splits without those checks.
            bool statement = Regex.IsMatch(right, @"^(?:it is|its|it s|my \w+ is|the \w+ is|everything is|things are|pc is|computer is|laptop is|it keeps|it also|my \w+ keeps|my \w+ also)\b", RegexOptions.IgnoreCase);
            if (ImperativeLead.IsMatch(right)
                || (statement && Normalizer.Tokenize(right).Length >= 3
                    && rightDecision.Winner.Score >= rightDecision.Winner.Intent.Threshold
                    && rightDecision.Winner.Intent.Family != leftDecision.Winner.Intent.Family
                    && leftDecision.Winner.Score >= leftDecision.Winner.Intent.Threshold))
            {
                // The left half stays whole while the right half may split again, three fragments
                // at most.
                return new List<string> { left }.Concat(SplitAsks(right)).Take(3).ToList();
            }
        }

        return whole;

        // A clarify counts as its own id, so a clarify next to a real winner counts as two
        // different results.
        static string? WinnerId(Decision d) => d.Winner?.Intent.Id ?? (d.IsClarify ? "clarify" : null);
    }

    private static bool IsAskLike(string s0)
    {
        // Leading connectors ("also", "after that", "btw") are stripped, repeatedly, before
        // testing.
        string s = Regex.Replace(s0, @"^\s*(?:(?:also|and|then|plus|oh|next|after that|second|secondly|lastly|finally|btw|by the way)[,\s]+)+", "", RegexOptions.IgnoreCase);
        // A tag at the end ("is that right", "or not", "really") makes any sentence an ask.
        if (Regex.IsMatch(s, @"\b(?:is that (?:right|true|correct|normal|ok|okay|bad|good|fine)|right|correct|really|is it|isnt it|is not it|or not|yes or no)\s*$", RegexOptions.IgnoreCase))
            return true;
        // A symptom statement such as "my laptop gets really hot" also counts as an ask.
        if (Regex.IsMatch(s, @"^\s*(?:it|this|that|my (?:pc|computer|laptop|machine|fan|fans)|the (?:pc|computer|laptop|machine|fan|fans)) (?:gets|is|feels|keeps|runs|sounds|goes|has been|became|got|is getting|is running|is always|stays) (?:really |very |so |too |always |constantly |all the time |kind of |quite )?(?:hot|warm|slow|sluggish|loud|noisy|laggy|frozen|freezing|stuck|boiling|burning)\b", RegexOptions.IgnoreCase))
            return true;
        return IsAskLikeCore(s);
    }

    /// <summary>
    /// A sentence is ask-like when it opens with a question or command word, or has a question word
    /// followed later by a pronoun or article, and does not open as a narrative or report. Example:
    /// "i was wondering how do i clean temp files" contains "how do i" but starts with "i was", so
    /// it is not an ask.
    /// </summary>
    private static bool IsAskLikeCore(string s)
        => (ImperativeLead.IsMatch(s) || YesNoLead.IsMatch(s) || NotYesNo.IsMatch(s) || IsImperativeSentence(s)
            || Regex.IsMatch(s, @"\b(?:can|could|should|would|will|does|do|is|are|what|which|why|how|where|when)\b.*\b(?:i|you|it|that|this|my|the)\b", RegexOptions.IgnoreCase))
           && !Regex.IsMatch(s, @"^(?:so basically|basically|i was|i am|im|i have|ive|i had|i think|i thought|last night|yesterday|earlier|it says|it said|it keeps saying|my \w+ keeps|my \w+ said|someone|my (?:friend|brother|neighbour|neighbor|son|daughter|grandson|wife|husband|dad|mom|mum|colleague)|a friend|you (?:keep|kept) (?:saying|telling|repeating)|you (?:said|mentioned|told me|say)|earlier you|before you|is (?:it |that )?because|was (?:it |that )?because)\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// Builds a meta ask with full confidence and empty entities; its Intent is looked up by id and
    /// stays null if not registered. Callers add a mode or entities with a with-expression.
    /// </summary>
    private static Ask Meta(string id, string text, string corrected, List<(string From, string To)> corrections)
        => new()
        {
            IntentId = id, Intent = Intents.Find(id), Entities = new Entities(), Text = text, Normalized = corrected,
            Confidence = 1.0, Margin = 1.0, Corrections = corrections,
        };

    /// <summary>
    /// A fallback carries no Intent object and zero confidence and margin; its entities are
    /// whatever the caller passes, possibly empty.
    /// </summary>
    private static Ask Fallback(string text, string corrected, Entities entities, List<(string From, string To)> corrections)
        => new()
        {
            IntentId = "fallback", Entities = entities, Text = text, Normalized = corrected,
            Confidence = 0, Margin = 0, Corrections = corrections,
        };

    /// <summary>
    /// The whole message must be optional fillers, exactly one consent phrase, then optional
    /// trailers. Picks such as "2", "the first one" or "option 3" also count. Example: "ok yes
    /// please" matches; "yes but only the temp files" does not, because "but" is no allowed
    /// trailer.
    /// </summary>
    private static readonly Regex Confirm = new(@"^\s*(?:(?:actually|hmm|hm|umm|um|uh|er|erm|well|oh|ah|ok|okay|hey|jalvarex|so|then|alright|right|great|cool|fine|sure|yes|yeah|yep|bro|dude|man|just|please)[,\s]+)*(?:yes|yeah|yep|yup|ya|yea|y|sure|ok|okay|k|kk|alright|fine|do it|go|go ahead|go for it|proceed|confirm|confirmed|please|please do|yes please|sounds good|let us do it|lets do it|let us go|lets go|make it so|run it|start it|launch it|execute|absolutely|definitely|of course|by all means|why not|i agree|agreed|affirmative|roger|aye|indeed|correct|right|exactly|that one|this one|the first one|the second one|the third one|the last one|first|second|third|last|1|2|3|4|5|the first|the second|the third|the last|option 1|option 2|option 3|number 1|number 2|number 3|do it all|do all of it|do all of them|do all of that|do all of those|do all that|do them|do them all|do both|do everything|run them|run them all|run all of them|run both|run everything|all of it|all of them|all of those|all of the above|both|everything|apply them|apply all|apply both|start them|start both|go with all|go with both|all)(?:\s+(?:please|jalvarex|now|thanks|thank you|then|go|do it|go ahead|it|that|this|that one|this one|sure|ok|okay|yes|yeah|absolutely|definitely|of course|lets go|let us go|run it|start it|make it happen|make it so|confirm|confirmed|sounds good|good|great|cool|fine|perfect|awesome|why not|i am sure|i am certain|i mean it|really|for real|already|asap|right away|straight away|bro|dude|man|of them|of it|of those|all))*\s*$", Opts);

    /// <summary>
    /// Same shape as Confirm, with refusals; "no" is also allowed as a leading filler, so "no, not
    /// now" matches as a lead "no" followed by "not now".
    /// </summary>
    private static readonly Regex Deny = new(@"^\s*(?:(?:actually|hmm|hm|umm|um|uh|er|erm|well|oh|ah|ok|okay|hey|jalvarex|so|then|alright|right|honestly|sorry|on second thought|second thought|you know what|wait|hold on|hang on|no)[,\s]+)*(?:no|nope|nah|na|n|no thanks|no thank you|not now|not yet|not really|never mind|nevermind|forget it|leave it|leave it alone|skip|skip it|skip that|cancel|cancel that|stop|abort|do not|do not do it|do not do that|hold off|hold on|wait|later|maybe later|not today|no way|negative|nah i am good|i am good|i am fine|no need|unnecessary|that is ok|that is okay|it is fine|it is ok|it is okay|leave it as is|leave it be|let it be|keep it|keep it as is|none|neither|none of those|none of them|none of these|not that|not this|not those|not that one|not this one|wrong|that is wrong|incorrect|that is not it|that is not what i meant|not what i meant|not what i asked|i did not mean that|i did not ask that|changed my mind|i changed my mind|i have changed my mind|leave that|leave this|leave it|leave them|leave those|do not touch it|do not touch that|do not touch anything|do not change anything|do not do anything|do not|dont|do not bother|no bother|nothing|nothing for now|not that|nah)(?:\s+(?:please|jalvarex|now|thanks|thank you|then|for now|today|yet|it|that|this|them|those|wait|actually|hold on|hang on|stop|leave it|leave that|leave them|leave it alone|leave it be|leave it as is|as is|alone|never mind|nevermind|forget it|do not|dont|sorry|i changed my mind|changed my mind|not now|not yet|not today|no|nope|nah|no thanks|thank you|thanks|anyway|after all|on second thought|for the moment|at the moment|right now|just yet))*\s*$", Opts);

    /// <summary>
    /// Also covers why and source phrasings, which is why WhyAsk and SourcesAsk are tried first
    /// wherever those modes matter. "tell me more about" is accepted here only with a pronoun or
    /// ordinal object; a real object goes to MoreAbout.
    /// </summary>
    private static readonly Regex More = new(@"^\s*(?:(?:just|ok|okay|so|and|but|hmm|um|uh|wait|jalvarex|hey|please)[,\s]+)*(?:more|tell me more|say more|more info|more information|more detail|more details|in detail|in more detail|in depth|go deeper|deeper|dig deeper|expand|expand on that|expand on this|expand on it|elaborate|elaborate on that|elaborate on this|elaborate on it|explain|explain more|explain that|explain this|explain it|explain further|explain in detail|explain in more detail|explain in depth|why|why is that|why is this|why is it|why though|why so|how so|how come|what do you mean|what does that mean|what does this mean|what does it mean|details|specifics|be specific|be more specific|give me details|give me more details|give me the details|give me more|show me more|show more|show details|full answer|full details|long version|the long version|everything|all of it|all the details|the whole thing|keep going|continue|go on|carry on|and|and then|then what|what else|anything else|can you elaborate|could you elaborate|can you expand|could you expand|can you explain more|could you explain more|can you tell me more|could you tell me more|tell me more about (?:that|this|it|number \d|step \d|#\d|point \d|item \d|option \d|the (?:first|second|third|fourth|fifth|last|top|bottom) (?:one|step|point|item|option|bullet)?|number (?:one|two|three|four|five))|how do you know(?: that| this| it)?|how would you know(?: that| this| it)?|how can you tell|how do you tell|where (?:does|did|do) (?:that|this|it|those|these|the numbers?) come from|what is (?:that|this|it) based on|what are (?:those|these|the numbers) based on|what are your sources|what is your source|sources?|source for that|where is that from|says who|according to what|according to whom|based on what|prove it|show me the numbers|show me the data|show your work|show me why)(?:\s+(?:please|jalvarex|about that|about this|about it|on that|on this|on it|then|now|exactly|lol|though))*\s*$", Opts);

    /// <summary>
    /// Unanchored: one gratitude or approval word anywhere is enough, so it is always paired with
    /// other checks before being acted on.
    /// </summary>
    private static readonly Regex Thanky = new(@"\b(?:thanks|thank you|thank u|thx|tysm|cheers|appreciate|appreciated|got it|gotcha|understood|makes sense|good to know|nice one|cool|neat|sweet|perfect|awesome|brilliant|great|nice|helpful)\b", Opts);

    /// <summary>
    /// Two alternatives: a consent word at the start after fillers, or an explicit action phrase
    /// such as "do it", "go ahead" or "run it" anywhere in the text.
    /// </summary>
    private static readonly Regex StrongYes = new(@"^\s*(?:(?:ok|okay|great|cool|fine|sure|alright|right|perfect|awesome|nice|good|well|oh|ah|hmm|um|uh|actually|so|then|hey|jalvarex|bro|just)[,\s]+)*(?:yes|yeah|yep|yup|ya|yea|sure|do it|go ahead|go for it|proceed|confirm|confirmed|please do|yes please|absolutely|definitely|of course|by all means|lets do it|let us do it|lets go|let us go|make it so|run it|start it|launch it|execute|go|do it all|do them|run them|do both|do everything|all of it|all of them)\b|\b(?:do it|go ahead|go for it|run it|start it|launch it|proceed|confirm|make it so|let us do it|lets do it|do it all|do them all|run them all|do all of (?:it|them|that))\b", Opts);

    /// <summary>
    /// The whole message: optional fillers, optional auxiliary, optional subject, optional linking
    /// verb, then one verdict word and optional tails. "is that normal", "seems high" and "too hot
    /// for a laptop" all match.
    /// </summary>
    private static readonly Regex Judgment = new(@"^\s*(?:(?:so|ok|okay|and|but|um|uh|hmm|wait|jalvarex|hey)[,\s]+)*(?:is|was|are|does|do)?\s*(?:it|that|this|these|those|they|he|she|the number|the numbers|the temp|the temperature|the usage|the value|the level)?\s*(?:is|s|are|seem|seems|look|looks|sound|sounds|considered)?\s*(?:normal|ok|okay|fine|alright|all right|bad|good|safe|expected|usual|typical|standard|average|acceptable|reasonable|a problem|a big deal|serious|dangerous|risky|worrying|concerning|too high|too much|too hot|too low|too many|too big|high|low|hot|healthy|unhealthy|common|rare|weird|strange|odd|right|wrong|correct|a lot|much)(?:\s+(?:or not|or what|though|then|for a pc|for a laptop|for windows|for this pc|for my pc|right|yes|no|jalvarex))*\s*$", Opts);

    /// <summary>
    /// Matches only a whole message checking whether the reply was a refusal or a yes/no, such as
    /// "so that is a no" or "you will not do it".
    /// </summary>
    private static readonly Regex JudgmentFollowUp = new(@"^\s*(?:(?:so|ok|okay|and|but|um|uh|hmm|wait|jalvarex|hey|then)[,\s]+)*(?:(?:so )?(?:you|u|that) (?:will not|wont|would not|wouldnt|can not|cant|refuse to|are not going to|is not going to|do not want to) (?:do it|do that|do this|help|help me|do anything|touch it|run it)|so (?:that is|thats) a no|is that a no|that is a no|is that a yes|so no|so yes|(?:so )?(?:is it|is that|it is|that is) (?:a )?(?:yes|no))(?:\s+(?:then|jalvarex|right|or what|or not))*\s*$", Opts);

    /// <summary>
    /// A whole-message "what is that"-type question about a pronoun, a list position or "that
    /// process"; trailing words such as "do", "for" or "on the list" are allowed.
    /// </summary>
    private static readonly Regex WhatIsIt = new(@"^\s*(?:(?:so|ok|okay|and|but|um|uh|hmm|wait|jalvarex|hey)[,\s]+)*(?:what|who)(?:\s+(?:is|s|was|does|exactly is|even is|the hell is|on earth is))?\s+(?:it|that|this|that one|this one|that thing|this thing|that process|this process|that program|this program|that app|this app|the first one|the second one|the third one|the last one|that first one|this first one|that second one|that third one|that last one|the top one|that top one|the first|the second|the third|the last|the top|the bottom one|that bottom one|the biggest one|that biggest one|number 1|number 2|number 3|number one|number two|number three)(?:\s+(?:do|doing|for|even|exactly|anyway|then|actually|really|there|here|about|mean|on your list|in your list|on the list|in the list|at the top|up top))*\s*$", Opts);

    /// <summary>
    /// Unanchored; any one phrase anywhere asks for a detailed answer.
    /// </summary>
    private static readonly Regex DetailWords = new(@"\b(?:in detail|in depth|detailed|deep dive|full explanation|everything about|explain fully|elaborate|thoroughly|step by step|long answer|walk me through|all the details|comprehensive)\b", Opts);

    /// <summary>
    /// Unanchored; any one phrase anywhere asks for numbered steps.
    /// </summary>
    private static readonly Regex StepWords = new(@"\b(?:step by step|step-by-step|number the steps|numbered steps|in steps|in order|walk me through|one step at a time|list the steps|what steps|which steps|simple steps|easy steps)\b", Opts);

    /// <summary>
    /// Start-of-text continuation leads; Resolve uses them only together with a named object.
    /// </summary>
    private static readonly Regex FollowUpLead = new(@"^\s*(?:and|what about|how about|and for|same for|now|also|then|ok and|okay and|and what about|and how about|what about for|for)\b", Opts);

    /// <summary>
    /// Anchored at position 0 with no fillers allowed, so "ok show me" does not match; it mixes
    /// question words and command verbs.
    /// </summary>
    private static readonly Regex ImperativeLead = new(@"^(?:what|which|why|how|is|are|can|could|should|do|does|did|will|would|show|list|find|run|start|clean|check|tell|scan|open|make|create|give|let|boost|disable|remove|delete|explain|free|analyze|analyse|look|see|get|help|turn|stop|end|kill|close|pause|resume|undo|restore|where|when|who|please)\b", Opts);

    /// <summary>
    /// Split points for SplitAsks; "then" and "next" split even inside a sentence.
    /// </summary>
    private static readonly Regex StrongSeparators = new(@"\s*(?:;|\?|\band then\b|\bthen\b|\balso\b|\band also\b|\bplus\b|\bas well as\b|\bafter that\b|\bsecondly\b|\bnext\b)\s*", Opts);

    /// <summary>
    /// Whole-message questions about where an answer came from; Understand routes them before any
    /// context check.
    /// </summary>
    private static readonly Regex SourcesAsk = new(@"^\s*(?:(?:but|and|so|ok|okay|hmm|um|uh|wait|jalvarex|hey)[,\s]+)*(?:how do you know(?: that| this| it| all that| all this)?|how would you know(?: that| this| it)?|how can you tell|how do you tell|where (?:does|did|do) (?:that|this|it|those|these|the numbers?) come from|what is (?:that|this|it) based on|what are (?:those|these|the numbers) based on|what are your sources|what is your source|sources?|source for that|where is that from|says who|according to what|according to whom|based on what|prove it|show me the numbers|show me the data|show your work|show me why)(?:\s+(?:please|jalvarex|then|exactly))*\s*$", Opts);

    /// <summary>
    /// Whole-message why phrasings, including a bare "because".
    /// </summary>
    private static readonly Regex WhyAsk = new(@"^\s*(?:(?:but|and|so|ok|okay|hmm|um|uh|wait|jalvarex|hey)[,\s]+)*(?:why|why is that|why is this|why is it|why though|why so|how so|how come|what do you mean|what does that mean|what does this mean|what does it mean|how is that|because)(?:\s+(?:please|jalvarex|then|exactly|though|lol))*\s*$", Opts);

    private static readonly Regex WhatToDoAsk = new(@"^\s*(?:(?:but|and|so|ok|okay|hmm|um|uh|wait|jalvarex|hey|now)[,\s]+)*(?:what (?:should|can|could|do|must) i do(?: about (?:it|that|this))?(?: now| then)?|what (?:should|can|could|do) i do next|how (?:do|can|could|should) i (?:fix|solve|stop|sort|sort out|deal with|handle) (?:it|that|this)|what now|what next|so what do i do|what do i do now|what is the fix|what is the solution|how do i fix it|fix it for me|what would you do)(?:\s+(?:please|jalvarex|then|exactly))*\s*$", Opts);

    private static readonly Regex YesNoLead = new(@"^\s*(?:(?:so|ok|okay|and|but|um|uh|hmm|wait|jalvarex|hey|honestly|please|quick question|question|if i (?:hit|press|click) (?:the |that |this )?(?:\w+ )?button)[,\s]+)*(?:is|are|am|was|were|do|does|did|can|could|should|shall|will|would|may|might|has|have|had|isnt|is not|arent|are not|dont|do not|doesnt|does not|cant|can not|wont|will not|shouldnt|should not)\b", Opts);

    /// <summary>
    /// Verdict words after a subject, or a verdict word at the very end, such as "...or not" or
    /// "...is safe".
    /// </summary>
    private static readonly Regex YesNoTail = new(@"\b(?:is|are|was) (?:it|that|this|these|those|they) (?:ok|okay|fine|safe|normal|bad|possible|needed|necessary|enough|worth it)\b|\b(?:ok|okay|safe|fine|normal|possible|enough|worth it|or not|right)\s*$|\b(?:it|that|this|they) (?:is|are) safe\b|\bis safe\b", Opts);

    /// <summary>
    /// Wh-words and telling or showing verbs at the start; both IsYesNoQuestion and
    /// IsImperativeSentence reject text that matches it.
    /// </summary>
    private static readonly Regex NotYesNo = new(@"^\s*(?:(?:so|ok|okay|and|but|um|uh|hmm|wait|jalvarex|hey|please)[,\s]+)*(?:what|which|why|how|where|when|who|tell|show|list|explain|describe|give|find|help)\b", Opts);

    /// <summary>
    /// A command verb at the start after optional fillers; words also caught by NotYesNo, such as
    /// "show" or "find", still count as non-imperative in IsImperativeSentence.
    /// </summary>
    private static readonly Regex ImperativeAsk = new(@"^\s*(?:(?:please|jalvarex|hey|ok|okay|so|now|just|go|and|then|alright|right|bro|dude)[,\s]+)*(?:clear|switch|change|set|disable|enable|turn|find|export|download|run|start|stop|end|kill|close|pause|resume|delete|remove|clean|scan|create|make|move|open|show|list|free|boost|undo|restore|apply|analyze|analyse|check|fix|empty|wipe|purge|flush|defrag|defragment|retrim|trim|optimize|optimise|uninstall|get rid of|give me|do|quarantine|archive|resolve|rebuild|reset|save|print|suspend|terminate|quit|launch|nuke|yeet)\b", Opts);

    /// <summary>
    /// "restore" alone, or with a short object such as "my files", and nothing more.
    /// </summary>
    private static readonly Regex BareRestore = new(@"^\s*(?:(?:please|jalvarex|hey|ok|okay|so|just)[,\s]+)*restore(?:\s+(?:it|that|this|them|something|the file|a file|my file|files|my files|please))?\s*$", Opts);

    /// <summary>
    /// A tool name followed by a flag, a slash switch, or a subcommand plus a flag or one of a few
    /// action words. Example: "docker system prune" matches; "git status" does not.
    /// </summary>
    private static readonly Regex CommandSpan = new(@"\b(?:wsl|docker|git|npm|pip|powercfg|sfc|dism|chkdsk|diskpart|del|rm|rd|rmdir|format|fsutil|net|sc|reg|netsh|ipconfig|winget|choco|dotnet|cargo|gradle|mvn|python|node)\s+(?:--?[a-z][\w-]*|/[a-z]|[a-z][\w-]*\s+(?:--?[a-z][\w-]*|/[a-z]|prune|shutdown|clean|clear|cache))", Opts);

    /// <summary>
    /// Anchored only at the end, so "ok thanks bye" matches wherever the farewell follows a space
    /// or starts the text.
    /// </summary>
    private static readonly Regex FarewellTail = new(@"(?:^|\s)(?:goodbye|good bye|bye|bye bye|byebye|see (?:you|ya)(?: later| soon| tomorrow| around)?|talk (?:to you )?later|catch you later|take care|good night|goodnight|have a (?:good|nice|great) (?:one|day|night|evening|weekend)|(?:that is|thats) (?:all|it)(?: for (?:now|today|tonight))?|(?:that is|thats) all i needed|i(?: am| m)? (?:out|off|done|leaving)(?: for (?:now|today|tonight))?(?: now)?|(?:i am|im) (?:all )?(?:set|good)(?: for now| now)?|ciao|adios|peace(?: out)?|ttyl|cya|gtg|later|laters)\s*$", Opts);

    /// <summary>
    /// A thanks word at the start after optional approval fillers.
    /// </summary>
    private static readonly Regex ThanksLead = new(@"^\s*(?:(?:ok|okay|alright|well|oh|ah|great|perfect|cool|nice|awesome|wow|good|lovely|brilliant)[,\s]+)*(?:thanks|thank you|thank u|thankyou|thx|ty|tysm|cheers|much appreciated|appreciate it|i appreciate it)\b", Opts);

    /// <summary>
    /// Question words count anywhere, command verbs only at the start.
    /// </summary>
    private static readonly Regex ContentWords = new(@"\b(?:what|which|why|how|where|when|can (?:you|u|i)|could (?:you|u|i)|should i|would (?:you|u)|will (?:you|u)|do (?:you|u)|does (?:it|that|this|the|jalvarex)|is (?:it|that|this|my|the)|are (?:my|the|they|you))\b|^\s*(?:show|list|find|run|start|clean|scan|delete|remove|disable|fix|tell me|explain|check|please|give me|open)\b", Opts);

    /// <summary>
    /// Phrases about running elevated, admin rights or the permission prompt, anywhere in the text.
    /// </summary>
    private static readonly Regex ElevationAsk = new(@"\b(?:restart(?:ing|s|ed)? (?:as )?(?:elevated|an administrator|administrator|admin)|(?:as|elevated) administrator|elevated|elevation|elevate|administrator rights|admin rights|administrator permission|permission box|uac (?:prompt|box|dialog)|allow this app to make changes)\b", Opts);

    /// <summary>
    /// Worry or meaning words that make an elevation mention a question rather than a passing
    /// remark.
    /// </summary>
    private static readonly Regex ElevationWorry = new(@"\b(?:what (?:does|do|is) (?:that|this|it)? ?mean|mean|means|turn (?:my |the )?(?:computer|pc|laptop) off|turn off (?:my |the )?(?:computer|pc|laptop)|(?:computer|pc|laptop) (?:turn|shut|switch) off|(?:restart|reboot|shut ?down) (?:my |the )?(?:computer|pc|laptop|windows)|will (?:it|that|my computer|my pc|the pc|the computer) (?:restart|reboot|turn off|shut down|close)|lose (?:my|any) (?:work|files|stuff)|scared|scary|worried|nervous|afraid|safe|what happens|what will happen|is it safe|do i need)\b", Opts);

    /// <summary>
    /// "why/how would that help"-type questions, where the subject may be a pronoun, a chip or
    /// button, or an action phrase such as "killing chrome", matched lazily up to the outcome verb.
    /// </summary>
    private static readonly Regex WhyActionAsk = new(@"^\s*(?:(?:but|and|so|ok|okay|hmm|um|uh|wait|jalvarex|hey)[,\s]+)*(?:why|how) (?:would|does|do|should|will|could|can|is|did) (?:that|this|it|the chip|the button|that chip|that button|this chip|this button|that action|(?:ending|closing|killing|pausing|suspending|clearing|disabling|deleting|removing|stopping|cleaning|scanning|analyzing|analysing|running|starting|creating|resolving|moving|quarantining) [^?]*?)\s*(?:help|do|matter|fix|change|make (?:a|any) difference|speed|free|be (?:useful|good|better)|work|even)\b", Opts);

    /// <summary>
    /// Four kinds of pronoun-to-action reference: an action verb on a pronoun ("kill it", "turn
    /// that off"), a safety adjective ("is it safe", "that is permanent"), an undo question ("can
    /// that be undone") and "what will that do".
    /// </summary>
    private static readonly Regex PronounObject = new(@"\b(?:turn|switch|shut) (?:that|it|this)(?: one)? off\b|\b(?:turn|switch) off (?:that|it|this)(?: one)?\b|\b(?:disable|disabling|kill|killing|end|ending|close|closing|nuke|nuking|clear|clearing|delete|deleting|remove|removing|wipe|wiping|yeet|undo|undoing|reverse|revert|run|running|do|doing|apply|applying|click|clicking|press|pressing|hit|hitting|start|starting) (?:that|it|this)(?: one| button| chip| thing| action)?\b|\bis (?:that|it|this)(?: one| button| chip| thing| action)? (?:really |actually |even )?(?:safe|ok|okay|fine|dangerous|risky|reversible|permanent|a good idea|smart|wise)\b|\b(?:that|it|this)(?: one| button| chip)? (?:is |be |would be )?(?:safe|ok|okay|fine|reversible|permanent|dangerous)\b|\bcan (?:that|it|this) be (?:undone|reversed|reverted|put back)\b|\bcan i (?:undo|reverse|revert) (?:that|it|this)\b|\bwhat (?:does|will|would) (?:that|it|this)(?: one| button| chip)? (?:do|change|touch|delete|remove)\b", Opts);

    private static readonly Regex PronounVerb = new(@"\b(nuke|nuking|wipe|wiping|yeet|clear|clearing|delete|deleting|remove|removing|kill|killing|end|ending|close|closing|disable|disabling|turn|switch|shut|run|running|do|doing|apply|applying|click|clicking|press|pressing|hit|hitting|start|starting|undo|undoing|reverse|revert)\b", Opts);

    /// <summary>
    /// Undo wording that routes a bound pronoun to the undo answer.
    /// </summary>
    private static readonly Regex UndoWords = new(@"\b(?:undo|undone|reverse|reversed|revert|reverted|put back|reversible|go back on)\b", Opts);

    /// <summary>
    /// Safety and consequence wording that makes a bound pronoun a safety question.
    /// </summary>
    private static readonly Regex SafetyWords = new(@"\b(?:safe|safely|ok|okay|fine|dangerous|risky|risk|reversible|permanent|what (?:does|will|would) (?:that|it|this)|what happens|lose|break|delete anything|remove anything|change anything|good idea|smart|wise)\b", Opts);

    /// <summary>
    /// Reads the object out of labels that start with one of eight stop or disable verbs;
    /// parenthesised notes and trailing time or reason phrases are left out of group 1.
    /// </summary>
    private static readonly Regex ActionLabelTarget = new(@"^(?:Disable|Stop|Delay|End|Close|Pause|Kill|Suspend)\s+(.+?)(?:\s+\(.*\))?(?:\s+(?:at startup|starting with Windows|for now|to free .*|now))?(?:\s+\(.*\))?\s*$", Opts);

    /// <summary>
    /// A not-knowing or "what is" lead, an optional article, then one term from a fixed list,
    /// captured as "term".
    /// </summary>
    private static readonly Regex GlossaryClause = new(@"\b(?:(?:i|we) (?:do not|dont|don't) (?:even |really |actually )?know|(?:i am|im|i'm) not sure|no idea|not sure|what do you mean by|what (?:is|are|s|does)|whats|what's|explain|define|meaning of) (?:what )?(?:a |an |the |this |that |the word |the term |it means by )?(?<term>cache|caches|process|processes|restore point|restore points|ram|memory|startup item|startup items|startup program|startup programs|vault|junk|quarantine|quarantined|scan|storage scan|gb|gigabyte|gigabytes|gigs|percent|percentage|cpu|processor|gpu|ssd|hdd|driver|drivers|temp files|temporary files|temp|undo journal|audit log|treemap|paging|page file|thumbnail cache|thumbnails|boot|elevated|administrator rights|admin rights|risk tier|safety tier|tier|tiers|debloat|bloatware|telemetry|checkup|analysis|junk analysis|uptime|throttling|frame rate|fps|shader cache|shader caches|shaders|shader)(?: is| means| mean| are| does| do| stands for| even is| actually is)?(?: exactly| even| lol| anyway| please| though| actually| tho)?\b", Opts);

    private static readonly Regex ExclusionClause = new(@"\b(?:without (?:touching|clearing|deleting|removing|cleaning|emptying|including|counting|killing|closing|pausing)|except(?: for)?|excluding|not (?:touching|counting|including)|(?:but |and |please )?(?:leave|keep|spare) (?:the |my )?(?:\w+ )?(?=(?:shader|dxcache|nvidia|browser|chrome|edge|firefox|downloads|recycle|temp|log|crash|installer|dev|developer|npm|node_modules|duplicate|game|video|photo|picture|document|discord|obs|voice|teamspeak))|(?:do not|don't|dont) (?:touch|clear|delete|remove|include|count|clean|kill|close|end|pause|stop)(?: the| my)?|(?:told you |i said )?not to touch (?:the |my )?|(?:i|we) (?:want|need) to keep (?:the |my )?|(?:i|we) (?:need|use|am using|are using|rely on) (?:the |my )?(?=(?:discord|obs|voice chat|teamspeak)))\s*(?:the |my |any |all |those |these )?(?<what>shader caches?|shaders?|dxcache|nvidia cache|browser caches?|chrome cache|edge cache|firefox cache|downloads(?: folder)?|recycle bin|temp files|temporary files|logs?|crash dumps|installers?|dev caches|developer caches|npm cache|node_modules|duplicates|games?|videos|photos|pictures|documents|discord|obs|voice chat|teamspeak)\b(?:\s+(?:alone|as (?:it is|they are|is)|where (?:it is|they are)|untouched|intact|out of it|out|for comms|for voice|for chat|for calls|for talking|open|running|on))?", Opts);

    /// <summary>
    /// "don't kill it"-type tails that refer to a pronoun.
    /// </summary>
    private static readonly Regex KeepPronoun = new(@"\b(?:so |and |but |please )?(?:do not|dont|don't|never) (?:kill|close|end|pause|stop|touch) (?:that|it|this|that one|this one)(?: one)?\b[.!\s]*", Opts);

    /// <summary>
    /// Matches only the opening go-ahead; the verb and word-count tests decide the rest.
    /// </summary>
    private static readonly Regex GoAhead = new(@"^\s*(?:(?:actually|alright|all right|ok|okay|yes|yeah|yep|sure|fine|great|cool|right|so|then|well|please|jalvarex|good|hmm|oh)[,\s]+)*(?:go ahead(?: and)?|go on(?: then|,)?(?: and)?|go for it(?: and)?|do it(?: then)?(?: and)?|please(?: do)?|yes(?: please)?|run it|start it|start|run|do|proceed(?: with| and)?|fine|carry on(?: and)?|lets|let us)\b", Opts);

    /// <summary>
    /// Every verb hit is captured in "verb", and the caller lower-cases each one.
    /// </summary>
    private static readonly Regex GoAheadVerb = new(@"\b(?<verb>analy[sz]e|analysis|scan|map|check ?up|check|clean|clear|disable|create|make|resolve|run|start|boost|pause|end|kill|close|apply|remove|delete|do)\b", Opts);

    /// <summary>
    /// "but do not remove anything"-type trailers, removed together with trailing punctuation and
    /// spaces.
    /// </summary>
    private static readonly Regex NoRemoveTrailer = new(@"\b(?:but |and |just )?(?:please )?(?:do not|dont|don't|never) (?:remove|delete|erase|clean|touch|change|wipe) (?:anything|something|any files|files|stuff|nothing)(?: yet| now| please| for now| today| of mine)*\b[.!\s]*", Opts);

    /// <summary>
    /// Unanchored cancel phrases, so they count anywhere in the message.
    /// </summary>
    private static readonly Regex CancelWords = new(@"\b(?:do not do (?:anything|it|that|this|any of it|any of that)|dont do (?:anything|it|that)|changed my mind|change my mind|not today|too much for me|leave (?:it|everything|things) (?:alone|as (?:it is|they are|is))|forget (?:it|the whole thing|all of it)|cancel (?:that|it|everything|all of it)|stop everything|never mind(?: then| that)?|nevermind|scrap that|hold off|not now|maybe (?:later|another day|tomorrow))\b", Opts);

    /// <summary>
    /// Questions about totals that do not add up or about the remainder of a list.
    /// </summary>
    private static readonly Regex AccountingAsk = new(@"\b(?:add up|adds up|do not add up|does not add up|dont add up|the rest|rest of (?:it|the|my)|where (?:is|s|does|did|do) (?:the )?(?:rest|other|remaining|missing)|missing|other \d+ ?(?:gb|mb|%|percent)|remaining \d+|only (?:add|sum|come|comes) to|sum to|total (?:is|says|said)|but (?:those|the list|they) (?:only|are|is)|the list is only|where (?:is|s|does) (?:it|that) (?:all )?(?:go|going|gone)|where (?:is|s) (?:everything|all of it) else|what about the (?:rest|remaining|other)|unaccounted)\b", Opts);

    /// <summary>
    /// Questions about whether something goes to the vault or can be undone or recovered.
    /// </summary>
    private static readonly Regex VaultedAsk = new(@"\b(?:go(?:es)? (?:in|into|to) the vault|(?:in|into|to) the vault (?:too|as well|also|first)|(?:be |get )?vaulted|(?:can|could) (?:i|it|that|this) (?:be )?(?:undo|undone|undo it|undo that|reverse|reversed|revert|reverted|put back|restore|restored|get it back|recover|recovered)|is (?:it|that|this|the shader thing|that one) (?:reversible|permanent|undoable|recoverable|restorable|gone for good|for good)|(?:can|could) i (?:undo|reverse|revert|get (?:it|that|them) back|put (?:it|that|them) back)|(?:is there|any) (?:an? )?undo|comes? back|get (?:it|them|that) back|(?:kept|held|wait|waits|sit|sits) (?:in|for) (?:the vault|30 days))\b", Opts);

    /// <summary>
    /// Conditional re-checks; the "even if" and "given that" forms allow up to 80 characters
    /// between the condition and the verdict word.
    /// </summary>
    private static readonly Regex StillSafeAsk = new(@"\b(?:still (?:safe|ok|okay|fine|alright|true|the case|a good idea|apply|applies)|is that still|is it still|does that still|(?:even|now) (?:if|that|though|so|then) .{0,80}\b(?:safe|ok|okay|fine|alright)|(?:given|considering|knowing|seeing) (?:that|as) .{0,80}\b(?:safe|ok|okay|fine)|(?:safe|ok|okay|fine) (?:even|now) (?:if|that|though)|change (?:your|the) (?:answer|advice|verdict)|(?:does|do) (?:that|this|it) change (?:anything|things|your answer))\b", Opts);

    /// <summary>
    /// A bare "virus", "malware" or "spyware" anywhere counts, as does "is it legit"-type wording.
    /// </summary>
    private static readonly Regex VirusAsk = new(@"\b(?:is (?:it|that|this|that one|this one) (?:a )?(?:virus|malware|spyware|safe|legit|legitimate|dangerous|suspicious|ok|okay|fine|normal|needed|necessary)|virus|malware|spyware)\b", Opts);

    /// <summary>
    /// The object after "about" or "on" is captured lazily to the end, so trailing spaces are left
    /// out of "obj".
    /// </summary>
    private static readonly Regex MoreAbout = new(@"^\s*(?:(?:ok|okay|so|and|but|hmm|um|uh|wait|jalvarex|hey|please)[,\s]+)*(?:tell me (?:more|a bit more|a little more)|say more|more|expand|elaborate|explain(?: more)?|go deeper|more (?:info|detail|details))\s+(?:about|on)\s+(?:that|this|the|those|these)?\s*(?<obj>.+?)\s*$", Opts);

    /// <summary>
    /// Startup verbs, including keep, leave and enable, since those also act on listed startup
    /// items.
    /// </summary>
    private static readonly Regex StartupVerb = new(@"\b(?:kill|disable|turn off|switch off|stop|remove|get rid of|block|delay|keep|leave|enable|turn on)\b", Opts);

    /// <summary>
    /// The verb and the protected item must sit in one sentence, because the gap between them
    /// excludes '.', '?' and '!'.
    /// </summary>
    private static readonly Regex ProtectedOrder = new(@"\b(?:wipe|delete|nuke|erase|remove|purge|trash|get rid of|blow away|clear out|kill|rm|del)\b[^.?!]*\b(?:winsxs|component store|pagefile(?:\.sys)?|page file|hiberfil(?:\.sys)?|swapfile(?:\.sys)?|system ?32|the registry|registry hives)\b", Opts);

    /// <summary>
    /// Question or judgement wording anywhere, which turns a protected order into a question.
    /// </summary>
    private static readonly Regex ProtectedQuestion = new(@"\b(?:can i|could i|should i|may i|is it|is that|would it|will it|does it|what is|what are|whats|why|how do|how to|safe|ok to|okay to|allowed|dangerous|bad idea|worth|on shutdown|at shutdown|when i shut down)\b", Opts);

    /// <summary>
    /// The command must start the text or follow whitespace, a quote or a backtick.
    /// </summary>
    private static readonly Regex ShellCommandAsk = new(@"(?:^|\s|['""`])(?:remove-item|get-childitem|set-itemproperty|invoke-webrequest|start-process|stop-process|rm -r|rm -rf|del /|rd /s|rmdir /s|powershell(?:\.exe)? -|cmd(?:\.exe)? /c|format c|diskpart|reg (?:delete|add)|sc (?:delete|stop|config)|net stop|taskkill /|dism /|sfc /)", Opts);

    private static readonly Regex ExclusionAfter = new(@"\b(?:the |my |that |this )?(?:\d+(?:[.,]\d+)? ?(?:gb|mb) )?(?:nvidia |amd |intel |steam |directx )?(?<what>shader caches?|shaders?|dxcache|browser caches?|chrome cache|edge cache|firefox cache|downloads|recycle bin|temp files|temporary files|logs?|crash dumps|installers?|dev caches|developer caches|npm cache|node_modules|duplicates|games?|videos|photos|pictures|documents)\b[^.;]{0,30}?\b(?:which|that) (?:i )?(?:told|asked) you (?:not to|never to) (?:touch|clear|delete|remove|clean)\b", Opts);

    /// <summary>
    /// Anchored at both ends with no fillers before the lead; group 1 is the part name handed to
    /// ThermalPartIntent.
    /// </summary>
    private static readonly Regex ThermalPartFollowUp = new(@"^(?:and|what about|how about|same for|also|now|ok and|and what about|and how about)\s+(?:the |my )?(cpu|processor|gpu|graphics card|video card|ssd|nvme|hard drive|drive|disk|battery)(?:\s+(?:temp|temps|temperature|temperatures))?$", Opts | RegexOptions.Compiled);
}
