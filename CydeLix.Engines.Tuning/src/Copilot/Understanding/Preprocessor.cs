using System.Text.RegularExpressions;

namespace CydeLix.Engines.Tuning.Copilot.Understanding;

/// <summary>
/// Cleans a raw message before intent matching without destroying meaning: strips greetings and filler
/// ("hey jalvarex, can you show my processes?"), drops complaint and decline wrappers around a real question,
/// trims trailing tweaks ("yes or no", "or not", "can you help me"), and records whether the user asked
/// for reassurance ("without breaking anything", "I don't know what I'm doing").
/// </summary>
public static class Preprocessor
{
    /// <summary>
    /// Every pattern is case-insensitive and culture-invariant, so an upper-case message matches
    /// the same as a lower-case one and no user locale changes the result.
    /// </summary>
    private static Regex Rx(string p) => new(p, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Curly / back-tick apostrophes ("hmm? how’s it going?", "I’m scared") fold to a plain ' so every
    // downstream pattern and the sentiment detector see one apostrophe shape.
    private static readonly Regex Apostrophes = Rx(@"[‘’‚‛`´]");

    // Greeting followed by a question or statement of its own ("hi, why is my pc slow?"). Only the
    // salutation is stripped; the rest is handled as the question it is.
    private static readonly Regex Greeting = Rx(@"^\s*(?:hi|hello|hey|hiya|heya|howdy|yo|sup|good (?:morning|afternoon|evening))(?: there)?(?:,? ?(?:jalvarex|again|you))?[\s,.!;:-]+(?=\S)");

    // "leave it alone", "don't touch that" in front of a further request.
    private static readonly Regex Decline = Rx(@"^\s*(?:(?:nah|no|nope|ok|okay|alright|well|so|hmm|um|uh|actually|anyway|anyways|wait|hold on|lol|lmao|wtf|bro|dude|man|yo|jalvarex|please)[\s,.!;:-]+)*(?:leave (?:it|that|them|him|her)(?: alone| be| as is)?|i(?:'ll| will)? leave (?:it|that|them) alone|i(?:'ll| will)? leave (?:it|that|them)|do not touch (?:it|that)|don'?t touch (?:it|that))[\s,.!;:-]+(?=\S)");

    // Laughter and chat filler ("lol", "tbh", "bruh") never changes meaning.
    private static readonly Regex Fillers = Rx(@"(?<=^|\s)(?:lol|lmao|lmfao|rofl|haha|hahaha|hehe|bruh|tbh|ngl|smh|af|fr|frfr|xd)(?=[\s,.!?;:]|$)");

    // "I don't want to read a list" is a tweak with no question, so it is lifted out and the rest stands alone.
    private static readonly Regex NoList = Rx(@"(?:^|(?<=[.!?;,]\s*))(?:i|we) (?:do not|don't|dont) (?:wanna|want to) (?:read|hear) (?:a|the|that|this|your) (?:list|lecture|guide|essay|wall of text)[\s,.!?;:-]*");

    // Reassurance the user asked for, stated or implied ("without breaking anything", "I know nothing").
    private static readonly Regex ReassureAsk = Rx(@"\b(?:without (?:breaking|messing up|ruining|losing|destroying) (?:anything|something|my (?:pc|computer|laptop|files|stuff)|it|things)|not (?:break|ruin|lose) anything|(?:do not|don't|dont) (?:really )?know what i(?: am|'m| m)? doing|(?:don't|dont|do not) want to break (?:anything|it|something)|(?:scared|afraid|nervous|worried) (?:of|about|to) (?:breaking|pressing|clicking|touching|changing))\b");

    // Acknowledgement that belongs to a preceding button press ("Ok. I pressed it already.",
    // "it's running", "did that"). The ack is stripped so 'running it already' cannot be understood
    // as a request to run it again.
    private static readonly Regex PressedChip = Rx(@"(?:^|(?<=[.!?;,]\s*))(?:(?:ok|okay|alright|so|yes|yeah|done|right|good|great|fine)[\s,.!;:-]+)*(?:i (?:just )?(?:pressed|clicked|hit|tapped|ran|started|did|used|launched) (?:it|that|the button|the chip|the analyze button|the scan button|analy[sz]e|the analysis|the scan|scan|it already|it now|that button|that chip|the checkup|the thing)|(?:pressed|clicked|hit|tapped|ran|started) it|it is running|its running|it's running|(?:the )?analysis is running|(?:the )?scan is running|done that|did that|already (?:pressed|clicked|did|ran|started) (?:it|that))(?: already| now| just now)?(?=\s*(?:[.!?;,:-]|$))[\s,.!?;:-]*");

    // Emotional certainty: "I'm scared/afraid that I may break something" is a CAUTION, not a refusal.
    private static readonly Regex Scared = Rx(@"\b(?:i(?:'m| am)?|im) (?:a bit |a little |kind of |kinda |really |very |so |too )?(?:scared|afraid|nervous|worried|terrified|frightened|anxious)\b|\bthat scares me\b|\bscary\b");

    // The user complaining that a previous turn missed — "wait, that was not what I asked",
    // "you didn't answer my question", "read my question again". These wrap around a question, so the
    // wrapper is stripped and the question is answered.
    private static readonly Regex Complaint = Rx(@"(?:^|(?<=[.!?;,]\s*))(?:(?:wait|but|ok|okay|bruh|bro|dude|man|lol|no|nah|nope|um|uh|hmm|hm|ugh),?\s+){0,2}(?:(?:that|thats|that's) (?:was|is|isn't|is not|wasn't|was not|not) (?:not )?what i (?:asked|meant|said|want|wanted)(?: you)?(?: at all)?(?: for)?|thats not it|that is not it|(?:not|nothing like) what i (?:asked|meant|said)|(?:you|u)(?: still)? (?:did not|didn't|didnt|have not|haven't|havent) (?:answer|answered|reply|replied)(?: me| that| my question| the question| it)?(?: at all)?|(?:that|this|it) (?:did not|didn't|didnt|does not|doesn't|doesnt|still (?:did not|didn't|didnt|does not|doesn't|doesnt)) answer (?:my|the) question|(?:that|this|it) (?:did not|didn't|didnt) answer (?:it|me|anything)|(?:you|u) (?:keep|kept) (?:dodging|ignoring|repeating)(?: (?:it|that|me|the question|yourself))?|(?:you|u) (?:did not|didn't|didnt) (?:read|listen)(?: to)?(?: me| that| it)?|answer (?:the|my) question(?: please)?|(?:just|please) answer(?: me| it| the question)?|read (?:the|my) question(?: again)?|i asked (?:you )?(?:something else|a different question)|wrong (?:answer|topic)|that (?:was|is) (?:the wrong|not the) (?:answer|topic|thing))[\s,.!?;:-]*");

    // The dialogue-escape and discourse openers ("never mind", "forget it", "scratch that", "nvm",
    // "no problem", "hmm", "oh", "lol") — even several stacked back to back — in front of a real request.
    private static readonly Regex Discourse = Rx(@"^\s*(?:(?:ok|okay|alright|all right|well|so|hmm|hm|um|uh|oh|ah|actually|anyway|anyways|wait|hold on|hang on|lol|lmao|wtf|bro|dude|man|yo|jalvarex|please|right|fine|sure|no|nah|nope|never ?mind(?: that)?(?: then)?|nvm|forget (?:it|that|this|about it|about that|the \w+(?: thing)?)(?: then)?|scratch that|i(?:'ve| have)? changed my mind|changed my mind|on second thought|second thought|that then|now|then|no problem|no worries|no prob|all good|fair enough|got it|i see|makes sense|understood|good to know|thanks for that|thank you for that|ok good)[\s,.!;:-]+)+(?=\S)");

    // The user saying they did NOT mean the previous topic ("I did not ask you anything about the memory",
    // "I never asked that", "I don't mean that"). The sentence is dropped so the follow-up is the fresh
    // question it is.
    private static readonly Regex NegatedTopic = Rx(@"\b(?:i|we) (?:did not|didn't|didnt|never|do not|don't|dont) (?:ask|say|mean|talk)(?: you)?(?: anything)?(?: about| for)?\b[^.!?;]*(?:[.!?;]|$)");

    // Negated desire clauses ("I don't need the full report") beside the actual request; wishes not to
    // lose, break or delete something are kept.
    private static readonly Regex NegatedDesire = Rx(@"(?:^|(?<=[.!?;,]\s*)|(?<=\band\s+)|(?<=\bbut\s+))(?:actually,?\s+)?(?:i|we) (?:do not|don't|dont|no longer|really do not|really don't) (?:want|need|wish|care|feel like) (?:to |that |any )?(?!(?:to )?(?:lose|loose|break|delete|remove|wipe|touch|damage|risk|mess|screw|ruin|destroy|erase|kill|end|close|change|nuke|format)\b)[^.!?;,]*?(?:today|now|anymore|any more|after all|right now)?(?:\s*[.!?;,]|\s*$)");

    // A complaint that still carries a real question after it ("you still didn't tell me which one is
    // slowest") answers that question — only the complaint wrapper goes.
    private static readonly Regex ComplaintKeepsQuestion = Rx(@"\b(?:you|u) (?:still )?(?:did not|didn't|didnt|never|have not|haven't|havent) (?:tell|told|answer|answered|say|said|explain|explained)(?: me)?(?: yet)?\s+(?=(?:what|which|how|why|where|whether|if)\b)");

    /// <summary>Trailing tweaks that never carry a question: "yes or no", "one word answer".</summary>
    private static readonly Regex YesNoTail = Rx(@"[\s,.!?;:-]*(?:(?:just|please|simply)\s+)?(?:(?:tell me|give me|answer)\s+)?(?:yes or no|y ?/ ?n|one word answer)(?:\s+(?:please|pls|only|answer|question))?[\s,.!?;:-]*$");

    // A trailing "or not" ("should I disable it or not?").
    private static readonly Regex OrNotTail = Rx(@"\s+or not[\s,.!?;:-]*$");

    // Courtesy at the end of a request ("can you help me with that?", "any ideas", "thanks in advance").
    private static readonly Regex CourtesyTail = Rx(@"[\s,.!?;:-]*(?:(?:can|could|would|will|pls|please) (?:you|u|ya)(?: please| pls)? (?:help|assist)(?: me)?(?: out)?(?: (?:with|on) (?:that|this|it|those|these))?(?: without (?:breaking|touching|deleting|removing|messing up|ruining|losing) (?:anything|something|stuff|things|my files|it|the pc|my pc|my computer|my stuff|my photos))?(?: please| pls)?|(?:please|pls) help(?: me)?(?: out)?|help me(?: please| pls| out)?|i need help(?: with (?:that|this|it))?|any (?:ideas|advice|help)|what (?:should|can|do) i do(?: about (?:it|that|this))?|thanks in advance|thank you in advance)[\s,.!?;:-]*$");

    // A sentence boundary inside the message.
    private static readonly Regex SentenceBreak = Rx(@"(?<=[a-z0-9)%])\s*[.?!]+\s+(?=[a-z])");

    /// <summary>
    /// Collapses any run of whitespace, including the gaps left where patterns were replaced by a
    /// single space, into one space.
    /// </summary>
    private static readonly Regex Spaces = Rx(@"\s+");

    /// <summary>
    /// Steps run in a fixed order: apostrophes and fillers first so later patterns see plain text,
    /// then openers and wrappers, then tails, then the discourse loop. Most stripping steps keep
    /// their result only when enough tokens remain, so a message made only of a wrapper is never
    /// emptied.
    /// </summary>
    public static Preprocessed Run(string raw)
    {
        // Null, empty or whitespace-only input yields empty text with every flag false and no
        // salutation.
        if (string.IsNullOrWhiteSpace(raw)) return new Preprocessed("", false, false, false, false, false, false, false, false, null);

        // Curly / back-tick apostrophes fold to a plain ' BEFORE anything else runs.
        string t = Apostrophes.Replace(raw.Trim(), "'");

        // Filler words ("lol", "bruh") never change meaning — drop them.
        t = Fillers.Replace(t, "").Trim();
        // The list prohibition is a tweak with no question, so it is lifted out and the rest stands alone.
        t = NoList.Replace(t, " ");

        bool greeted = false;
        bool decline = false;
        bool negated = false;
        bool complaint = false;
        bool tailStripped = false;
        bool pressed = false;
        // Scared and ReassureAsk are tested on the text before anything is stripped, so the flags
        // hold even when their phrase is later removed.
        bool scared = Scared.IsMatch(t);
        bool reassure = ReassureAsk.IsMatch(t);
        string? salutation = null;

        // An acknowledgement that belongs to a pressed button ("Ok. I pressed it already.") is flagged and
        // stripped when a request remains behind it.
        string pressStripped = PressedChip.Replace(t, " ");
        // Any difference from the replacement means an acknowledgement was present; the flag is
        // set even if the text is kept as is.
        if (pressStripped != t)
        {
            pressed = true;
            if (Tokens(pressStripped) >= 2) t = pressStripped;
        }

        // Greeting + its own question ("hi, what's up with the performance") — keep the question.
        // A following welfare question ("Hi, how is it going?") keeps the greeting as it is.
        Match g = Greeting.Match(t);
        // A greeting is considered only when at least 2 tokens follow it and they are not a
        // welfare question, which keeps "Hi, how is it going?" intact.
        if (g.Success && Tokens(t[g.Length..]) >= 2
            && !Regex.IsMatch(t[g.Length..], @"^\s*(?:how are you|how is it going|how'?s it going|what'?s up|what is up|nice to meet you)\b", RegexOptions.IgnoreCase))
        {
            // "good morning" is remembered as a salutation to answer in kind.
            Match timeOfDay = Regex.Match(g.Value, "good (?:morning|afternoon|evening)", RegexOptions.IgnoreCase);
            // Title-cases the match: "GOOD MORNING" becomes "Good morning.". The salutation is set
            // here even when the greeting is kept below.
            salutation = timeOfDay.Success
                ? char.ToUpperInvariant(timeOfDay.Value[0]) + timeOfDay.Value[1..].ToLowerInvariant() + "."
                : null;

            string rest = t[g.Length..];
            // "are you there" style questions shorter than 4 tokens are about the assistant, so
            // the greeting stays with them.
            bool aboutMe = Tokens(rest) < 4 && Regex.IsMatch(rest, @"^\s*(?:are you (?:there|ok|okay|alive|awake|listening|real|a bot|human|online)|who are you|what are you)\b", RegexOptions.IgnoreCase);
            // Strips when 4 or more tokens follow, or when the rest is not about the assistant and
            // either a time-of-day greeting was seen or at least 2 tokens follow. Since the outer
            // check already needs 2 tokens, only a short "are you ..." question keeps its
            // greeting.
            if (Tokens(rest) >= 4 || (salutation is not null && !aboutMe || Tokens(rest) >= 2 && !aboutMe))
            {
                t = rest;
                greeted = true;
            }
        }

        // "leave it alone, ..." in front of a further request: the request is what gets answered.
        Match d = Decline.Match(t);
        // "leave it alone" with fewer than 2 tokens after it is the whole message and is left in
        // place.
        if (d.Success && Tokens(t[d.Length..]) >= 2)
        {
            t = t[d.Length..];
            decline = true;
        }

        // A complaint followed by the question it is about drops the complaint, never the question.
        t = ComplaintKeepsQuestion.Replace(t, "");

        // Complaint phrases are replaced by a space, not removed, so the words on either side do
        // not run together.
        string afterComplaint = Complaint.Replace(t, " ");
        // Both conditions must hold: a bare "you didn't answer my question" stays as text instead
        // of becoming empty.
        if (afterComplaint != t && Tokens(afterComplaint) >= 2) { t = afterComplaint; complaint = true; }

        // "I did not ask about the memory" — the sentence is dropped so the rest reads as a fresh question.
        string afterTopic = NegatedTopic.Replace(t, " ");
        // The match runs to the end of its sentence; the drop is kept only if 2 tokens survive
        // elsewhere.
        if (afterTopic != t && Tokens(afterTopic) >= 2) { t = afterTopic; negated = true; }

        // Negated desire clauses ("I don't need the full report") are dropped when at least
        // 3 tokens of request remain.
        string afterDesire = NegatedDesire.Replace(t, " ");
        if (afterDesire != t && Tokens(afterDesire) >= 3) t = afterDesire;

        // A trailing "yes or no" only narrows the reply.
        string afterYesNo = YesNoTail.Replace(t, "");
        // "yes or no?" on its own is kept; only a tail behind a 2-token question is trimmed.
        if (afterYesNo != t && Tokens(afterYesNo) >= 2) { t = afterYesNo; tailStripped = true; }

        string afterOrNot = OrNotTail.Replace(t, "");
        if (afterOrNot != t && Tokens(afterOrNot) >= 2) { t = afterOrNot; tailStripped = true; }

        // A compact courtesy tail must not outvote the actual request, while a bare courtesy stays.
        string afterCourtesy = CourtesyTail.Replace(t, "");
        // A 3-token minimum keeps short requests such as "please help me" whole.
        if (afterCourtesy != t && Tokens(afterCourtesy) >= 3) t = afterCourtesy;

        // Discourse openers front-loaded onto a real request drop, at most four rounds.
        for (int i = 0; i++ < 4;)
        {
            Match disc = Discourse.Match(t);
            // A zero-length match would loop without progress.
            if (!disc.Success || disc.Length == 0) break;
            string after = t[disc.Length..];
            // An opener chain with nothing behind it is the whole answer — stop stripping.
            if (Tokens(after) < 2) break;
            t = after;
        }

        // Sentence boundaries become a semicolon and spaces collapse so the text joins cleanly.
        t = SentenceBreak.Replace(t, " ; ");
        t = Spaces.Replace(t, " ").Trim();

        // If stripping left nothing, the apostrophe-folded original is returned so the caller
        // never gets empty text for non-blank input.
        if (t.Length == 0) t = Apostrophes.Replace(raw.Trim(), "'");
        return new Preprocessed(t, greeted, decline, negated, complaint, scared, tailStripped, reassure, pressed, salutation);
    }

    /// <summary>
    /// Counts only pieces holding a letter or digit, so stray punctuation such as "?" or "-" never
    /// counts as a token.
    /// </summary>
    private static int Tokens(string s) => s.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries).Count(t => t.Any(char.IsLetterOrDigit));
}
