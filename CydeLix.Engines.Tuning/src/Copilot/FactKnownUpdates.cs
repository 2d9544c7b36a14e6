using System;

namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>A fact: the known releases from the update feed.</summary>
public sealed record FactKnownUpdates(
    bool Available = false,
    string? Reason = null,
    DateTime? CheckedUtc = null,
    FactKnownUpdate[]? Updates = null);
