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
    Sources
}
