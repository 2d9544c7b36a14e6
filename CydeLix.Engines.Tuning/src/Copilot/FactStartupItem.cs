/*
 * An immutable record describes one startup entry. By default it is enabled, user-scoped and
 * cannot be toggled, with an unknown impact and an impact score of zero.
 */
using System.Runtime.Versioning;

namespace CydeLix.Engines.Tuning.Copilot;

public sealed record FactStartupItem(
    string Id = "",
    string Name = "",
    bool Enabled = true,
    string Impact = "unknown",
    int ImpactScore = 0,
    string? Publisher = null,
    bool CanToggle = false,
    FactStartupSuggestion? Suggestion = null,
    string Location = "",
    string? Command = null,
    string Scope = "user");
