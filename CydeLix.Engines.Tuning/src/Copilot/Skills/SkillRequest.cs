/*
 * Bundles one ask with the machine facts, session context, current page and elevation flag, and
 * adds shortcuts to its clock, entities and page name.
 */
using System;
using CydeLix.Engines.Tuning.Copilot;
using CydeLix.Engines.Tuning.Copilot.Understanding;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

/// <summary>Everything a skill knows about one ask.</summary>
public sealed record SkillRequest(Ask Ask, CopilotFacts Facts, CydeLix.Engines.Tuning.Copilot.Understanding.SessionContext Context,
    CopilotContext Page, bool IsElevated)
{
    public DateTime Now => Facts.NowUtc;
    public Entities E => Ask.Entities;
    /// <summary>
    /// Yields null instead of throwing when no page context was supplied.
    /// </summary>
    public string? PageName => Page?.Page;
}
