namespace CydeLix.Engines.Tuning.Copilot.Understanding;

/// <summary>
/// How a turn is being asked.
/// </summary>
public enum AskMode
{
    /// <summary>A first read of this kind, or a plain command.</summary>
    Normal,
    /// <summary>"Tell me more about this", "explain more", "go deeper".</summary>
    More,
    /// <summary>"Why is this important".</summary>
    Why,
    /// <summary>"What should I do now".</summary>
    WhatToDo,
    /// <summary>"What do you think", "does this seem healthy" — the user wants a judgement.</summary>
    Judgement,
    /// <summary>"Where did you get that" — explain what the numbers mean and where they come from.</summary>
    Sources,
    /// <summary>"What is it" about the thing just discussed.</summary>
    What,
    /// <summary>"What about it", "and that one".</summary>
    WhatAboutIt,
    /// <summary>"Explain that".</summary>
    Explain,
    /// <summary>"Check it", "is it ok".</summary>
    Check,
    /// <summary>"How do I fix it".</summary>
    HowDoIFix,
    /// <summary>"How do I stop it".</summary>
    HowDoIStop,
    /// <summary>"Say that again".</summary>
    Repeat,
    /// <summary>The question rests on something that is not so ("why is C: full" when it is not).</summary>
    WrongPremise,
    /// <summary>The user says the last answer contradicts what they see.</summary>
    Contradiction,
}
