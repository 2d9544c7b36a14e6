/*
 * Immutable result of a composed reply, holding its text, actions, sources, follow-ups, chips,
 * diagnostic cards, list items, resolved targets and clarify flag.
 */
namespace CydeLix.Engines.Tuning.Copilot;

using System.Collections.Generic;

public sealed record Composed(
    string Content,
    IReadOnlyList<SuggestedAction> Actions,
    IReadOnlyList<string> Sources,
    IReadOnlyList<string> FollowUps,
    IReadOnlyList<QuickReply> QuickReplies,
    IReadOnlyList<DiagnosticCard> Diagnostics,
    IReadOnlyList<string> ListItems,
    string? ResolvedDrive,
    string? ResolvedProcess,
    bool IsClarify);
