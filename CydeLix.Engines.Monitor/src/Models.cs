using System;
using System.Collections.Generic;

namespace CydeLix.Engines.Monitor;

// ── Process actions ──────────────────────────────────────────────────────────

/// <summary>
/// Request to act on a process.
/// <para>
/// <see cref="ExpectedName"/> and <see cref="ExpectedStartedUtc"/> identify the process
/// the request was made for, guarding against PID reuse.
/// </para>
/// </summary>
public sealed record ProcessActionRequest
{
    public int Pid { get; init; }
    public ProcessAction Action { get; init; }
    /// <summary>
    /// Only meaningful when Action is SetPriority; null for the other actions.
    /// </summary>
    public ProcessPriority? Priority { get; init; }
    public string? ExpectedName { get; init; }
    /// <summary>
    /// Compared against the live process's start time so a PID reused by a different process is not
    /// acted on; null skips that check, as does a null ExpectedName for the name.
    /// </summary>
    public DateTime? ExpectedStartedUtc { get; init; }
}

/// <summary>Outcome of a <see cref="ProcessActionRequest"/>; <see cref="Message"/> explains failures.</summary>
public sealed record ProcessActionResult(bool Ok, string? Message = null);

// ── Alerts ───────────────────────────────────────────────────────────────────

/// <summary>Alert rule: a threshold on a metric that must hold for a sustained period.</summary>
public sealed record AlertRule
{
    public string Id { get; init; } = "";
    public AlertMetric Metric { get; init; }
    /// <summary>One of <c>&gt;</c>, <c>&gt;=</c>, <c>&lt;</c>, <c>&lt;=</c>.</summary>
    public string Op { get; init; } = ">";
    public double Threshold { get; init; }
    /// <summary>
    /// The metric must satisfy Op and Threshold for this many seconds before the rule fires; zero
    /// means no hold period.
    /// </summary>
    public int SustainedSeconds { get; init; }
    public bool Enabled { get; init; } = true;
    /// <summary>Optional drive letter filter for <see cref="AlertMetric.FreeSpace"/>.</summary>
    public string? Drive { get; init; }
    public bool NotifySystem { get; init; }
}

/// <summary>Replace-all request for the alert rule set.</summary>
public sealed record AlertsSetRequest
{
    /// <summary>
    /// Defaults to an empty list, so a request that omits Rules replaces the rule set with no
    /// rules.
    /// </summary>
    public IReadOnlyList<AlertRule> Rules { get; init; } = Array.Empty<AlertRule>();
}

/// <summary>A fired alert.</summary>
public sealed record AlertEvent
{
    /// <summary>
    /// Holds the Id of the AlertRule that fired; Value is the metric reading that met its
    /// threshold.
    /// </summary>
    public string RuleId { get; init; } = "";
    public AlertMetric Metric { get; init; }
    public double Value { get; init; }
    public string Message { get; init; } = "";
    public DateTime Utc { get; init; }
    public AlertSeverity Severity { get; init; }
}

// ── Hardware ─────────────────────────────────────────────────────────────────

/// <summary>Identity and clocks of the system CPU.</summary>
public sealed record HardwareCpu
{
    public string Name { get; init; } = "";
    public int Cores { get; init; }
    public int Logical { get; init; }
    public int? BaseMhz { get; init; }
    public int? MaxMhz { get; init; }
    /// <summary>
    /// Cache sizes are in kilobytes; null means the size is not known.
    /// </summary>
    public int? L2Kb { get; init; }
    public int? L3Kb { get; init; }
    public string? Socket { get; init; }
}
